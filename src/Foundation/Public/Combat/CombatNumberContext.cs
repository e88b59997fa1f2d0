/*
 * Records, per thread, which kind of combat number is being processed. Enter sets the
 * thread-static kind and returns the previous one, and Restore puts that value back, so nested
 * calls unwind in order. A kind set through TagHit wins; otherwise Enter infers the kind from the
 * hit's damage. BeginNative and EndNative save and restore a per-thread snapshot of an actor and
 * its backstab timer in the same way, and Enter compares against that snapshot to detect a
 * backstab.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace PRIRONOR.Foundation.Public.Combat
{
    /// <summary>
    /// Clasificacion del numero de combate que se esta procesando en el hilo actual.
    /// </summary>
    public static class CombatNumberContext
    {
        [ThreadStatic] private static CombatNumberKind _current;
        internal static CombatNumberKind Current { get { return _current; } }

        /// <summary>
        /// Reemplaza la clasificación asociada a un mismo argumento de daño.
        /// </summary>
        public static void TagHit(HitData hit, CombatNumberKind kind)
        {
            Tag tag;
            // An existing tag is changed in place, because adding a second entry for the same hit
            // would throw. The latest call wins.
            if (Tags.TryGetValue(hit, out tag)) tag.Kind = kind;
            else Tags.Add(hit, new Tag { Kind = kind });
        }

        internal static CombatNumberKind Enter(Character actor, HitData hit)
        {
            CombatNumberKind previous = _current;
            Tag tag;
            // An explicit tag overrides inference, even when the damage would point to another
            // kind.
            if (hit != null && Tags.TryGetValue(hit, out tag)) { _current = tag.Kind; return previous; }
            if (hit == null) { _current = CombatNumberKind.Normal; return previous; }
            if (hit.m_damage.GetTotalPhysicalDamage() > 0f)
            {
                // With physical damage the result is Critical if a non-player victim is
                // staggering, or if the actor is the one captured by BeginNative and its
                // m_backstabTime has changed since then (snapshot 10, now 12 gives Critical).
                // Otherwise it is Normal, even when elemental damage is also present.
                _current = (!actor.IsPlayer() && actor.IsStaggering())
                    || (actor == _native.Actor && BackstabTime(actor) != _native.Backstab)
                    ? CombatNumberKind.Critical
                    : CombatNumberKind.Normal;
                return previous;
            }
            // This is reached only with no physical damage. The checks run poison, then fire, then
            // frost, so a hit with both poison and fire counts as Poison.
            if (hit.m_damage.m_poison > 0f) { _current = CombatNumberKind.Poison; return previous; }
            if (hit.m_damage.m_fire > 0f) { _current = CombatNumberKind.Fire; return previous; }
            if (hit.m_damage.m_frost > 0f) { _current = CombatNumberKind.Frost; return previous; }
            _current = CombatNumberKind.Normal;
            return previous;
        }

        internal static void Restore(CombatNumberKind previous) { _current = previous; }

        /// <summary>
        /// Harmony field accessor that reads the private m_backstabTime field of a Character by
        /// name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> BackstabTime =
            AccessTools.FieldRefAccess<Character, float>("m_backstabTime");
        internal static NativeScope BeginNative(Character actor)
        {
            var previous = _native;
            // Stores the backstab time at the start of the native scope, so Enter can tell whether
            // it changed during the scope.
            _native = new NativeScope(actor, BackstabTime(actor));
            return previous;
        }

        internal static void EndNative(NativeScope previous) { _native = previous; }

        internal readonly struct NativeScope
        {
            internal readonly Character Actor;
            internal readonly float Backstab;
            internal NativeScope(Character actor, float backstab) { Actor = actor; Backstab = backstab; }
        }
        [ThreadStatic]
        private static NativeScope _native;

        private sealed class Tag { internal CombatNumberKind Kind; }
        private static readonly ConditionalWeakTable<HitData, Tag> Tags =
            new ConditionalWeakTable<HitData, Tag>();
    }
}
