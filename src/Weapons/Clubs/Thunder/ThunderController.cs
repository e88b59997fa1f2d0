/*
 * Keeps one thunder controller per character in a static map and runs its thunder effects each
 * frame. Adding an effect first cancels and disposes any running effect, then calls Begin. Update
 * removes an effect once its cast is invalid or Tick returns false. Damage contacts reach the
 * effects only when the ThunderDamage context, which ThunderCast.Hit sets around each hit, allows
 * rod detonation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs.Thunder
{
    internal abstract class ThunderEffect : System.IDisposable
    {
        internal readonly ThunderCast Cast;
        internal abstract bool Tick();
        protected float Age { get { return Time.time - Cast.Started; } }
        internal virtual void Begin() { }
        internal virtual void Contact(Character target, HitData hit) { }
        public virtual void Dispose() { Cast.Visual(ThunderLook.Stop, Cast.Origin, Cast.Origin, 0.1f, 0f); }
        /// <summary>
        /// A scratch list that Collect clears and refills, so its contents belong to the latest
        /// call.
        /// </summary>
        protected readonly List<Character> Hits = new List<Character>(64);
        protected ThunderEffect(ThunderCast cast) { Cast = cast; }
    }
    internal sealed class ThunderController : MonoBehaviour
    {
        private static readonly Dictionary<Character, ThunderController> ByActor = new Dictionary<Character, ThunderController>();
        private static readonly List<ThunderController> Active = new List<ThunderController>();
        private readonly List<ThunderEffect> _effects = new List<ThunderEffect>(5);
        private Character _actor;
        internal static ThunderController For(Player actor)
        {
            ThunderController controller = Find(actor);
            // A disabled controller is being stopped, so a new component is added instead, and its
            // Awake registers it.
            return controller != null && controller.enabled ? controller : actor.gameObject.AddComponent<ThunderController>();
        }
        internal static ThunderController Find(Character actor)
        {
            ThunderController controller; return actor != null && ByActor.TryGetValue(actor, out controller) && controller != null ? controller : null;
        }
        /// <summary>
        /// Overwrites any earlier map entry for this character and stops the controller on death.
        /// </summary>
        private void Awake() { _actor = GetComponent<Character>(); Active.Add(this); ByActor[_actor] = this; _actor.m_onDeath += Stop; }
        /// <summary>
        /// Cancelling first means a controller runs at most one effect at a time.
        /// </summary>
        internal void Add(ThunderEffect effect) { CancelEffects(); _effects.Add(effect); effect.Begin(); }
        internal void Contact(Character target, HitData hit) { if (!ThunderDamage.DetonatesRod) return; for (int i = _effects.Count - 1; i >= 0; i--) _effects[i].Contact(target, hit); }
        private void Update()
        {
            // Walks backward so that removing index i doesn't shift entries still to visit. Valid
            // is checked before Tick.
            for (int i = _effects.Count - 1; i >= 0; i--) if (!_effects[i].Cast.Valid || !_effects[i].Tick()) Remove(i);
        }
        /// <summary>
        /// The effect leaves the list before Dispose runs.
        /// </summary>
        private void Remove(int index) { ThunderEffect effect = _effects[index]; _effects.RemoveAt(index); effect.Dispose(); }
        /// <summary>
        /// Disabling triggers OnDisable, which cancels and disposes the effects before the
        /// component is destroyed.
        /// </summary>
        private void Stop() { enabled = false; Destroy(this); }
        internal void CancelEffects() { for (int i = _effects.Count - 1; i >= 0; i--) Remove(i); }
        private void OnDisable() { CancelEffects(); }
        /// <summary>
        /// Removes the map entry only if it still points to this controller, so a newer controller
        /// for the same character stays registered. ReferenceEquals lets a destroyed character
        /// still serve as the key.
        /// </summary>
        private void OnDestroy() { if (_actor != null) _actor.m_onDeath -= Stop; ThunderController current; if (!ReferenceEquals(_actor, null) && ByActor.TryGetValue(_actor, out current) && ReferenceEquals(current, this)) ByActor.Remove(_actor); Active.Remove(this); }
        internal static void ClearAll() { for (int i = Active.Count - 1; i >= 0; i--) if (Active[i] != null) Active[i].Stop(); ThunderView.ClearAll(); }
    }
    internal static class ThunderDamage
    {
        internal struct Context { internal long Group; internal bool DetonatesRod; }
        /// <summary>
        /// Holds the current context per thread. The default has Group 0, meaning no cast is
        /// dealing damage.
        /// </summary>
        [System.ThreadStatic] private static Context _current;
        internal static long Group { get { return _current.Group; } }
        /// <summary>
        /// Outside any cast, detonation is allowed.
        /// </summary>
        internal static bool DetonatesRod { get { return _current.Group == 0 || _current.DetonatesRod; } }
        /// <summary>
        /// Returns the previous context for Exit to restore, so nested pairs unwind like a stack.
        /// For example, an inner non-detonating hit inside group 5 reads Group 5 and DetonatesRod
        /// false, and after Exit the outer values return.
        /// </summary>
        internal static Context Enter(long group, bool detonates) { Context before = _current; _current = new Context { Group = group, DetonatesRod = detonates }; return before; }
        internal static void Exit(Context before) { _current = before; }
    }
}
