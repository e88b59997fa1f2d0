/*
 * Shows NPC sword area markers and flying waves on every client; the client that owns the actor
 * also simulates the waves' damage. NpcSwordVfx draws locally, then broadcasts a routed RPC keyed
 * to the actor's network id. Receivers check that the sender owns that actor and that the packet
 * is well formed, then draw an area or spawn a visual-only NpcSwordRemoteWave. NpcSwordWave, on
 * the actor, keeps four reusable flights, picks enemies at launch, and moves and hits them each
 * physics step while this client owns the actor.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Public
{
    internal static class NpcSwordVfx
    {
        private const string Rpc = "MT_Sword_NpcPresentation_v2";
        /// <summary>
        /// Router the handler was bound to. Comparing it with the live instance lets Register bind
        /// again after the routed RPC system is replaced, but never twice to the same one.
        /// </summary>
        private static ZRoutedRpc _router;
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance)
            {
                return;
            }
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, ZPackage>(Rpc, Receive);
        }
        internal static void Send(Character actor, Vector3 center, float radius, int shape)
        {
            // The sender draws its own marker at once; Receive ignores packets from its own UID,
            // so nothing is drawn twice.
            NpcSwordApi.DrawArea(center, actor.transform.forward, radius, shape);
            Register();
            if (_router == null)
            {
                return;
            }
            ZPackage packet = new ZPackage();
            // Layout is int shape, center, forward and radius: 4 + 12 + 12 + 4 = 32 bytes. Receive
            // uses that size to tell this packet from a wave packet.
            packet.Write(shape);
            packet.Write(center);
            packet.Write(actor.transform.forward);
            packet.Write(radius);
            Runtime.SwordProfiler.CountRpc();
            _router.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, actor.GetZDOID(), packet);
        }
        internal static void SendWave(Character actor, Vector3 center, Vector3 direction, float range, float speed, float width, bool crescent, bool supersonic = false)
        {
            // The shape slot carries a sound id: 12 for supersonic, 11 for crescent, 10 for plain.
            // Supersonic wins if both flags are set.
            int sound = supersonic ? 12 : crescent ? 11 : 10;
            NpcSwordApi.WaveSound(center, sound);
            Register();
            if (_router == null)
            {
                return;
            }
            ZPackage packet = new ZPackage();
            packet.Write(sound);
            packet.Write(center);
            packet.Write(direction);
            // Range travels in the radius slot, so Receive's 0..40 radius check also limits remote
            // wave range. The two extra floats make the packet 40 bytes.
            packet.Write(range);
            packet.Write(speed);
            packet.Write(width);
            Runtime.SwordProfiler.CountRpc();
            _router.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, actor.GetZDOID(), packet);
        }
        private static void Receive(long sender, ZDOID id, ZPackage packet)
        {
            // Headless servers draw nothing, and the sender has already drawn locally.
            if (GUIManager.IsHeadless() || packet == null || ZNet.instance == null || sender == ZNet.GetUID())
            {
                return;
            }
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            // Only the client owning the actor's network object may trigger effects for it.
            if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender)
            {
                return;
            }
            if (packet.Size() != 32 && packet.Size() != 40)
            {
                return;
            }
            int shape = packet.ReadInt();
            Vector3 center = packet.ReadVector3();
            Vector3 direction = packet.ReadVector3();
            float radius = packet.ReadSingle();
            // Rejects non-finite values, a radius outside (0, 40], and a center more than 50 m
            // (2500 squared) from the actor.
            if (!Finite(center.x) || !Finite(center.y) || !Finite(center.z) || !Finite(direction.x) || !Finite(direction.y) || !Finite(direction.z) || !Finite(radius) || radius <= 0 || radius > 40 || (center - instance.transform.position).sqrMagnitude > 2500)
            {
                return;
            }
            // Shapes 0..3 are area markers and need the 32-byte layout; 10..12 are waves and need
            // the 40-byte layout. Anything else is dropped.
            if (shape >= 0 && shape <= 3 && packet.Size() == 32)
            {
                NpcSwordApi.DrawArea(center, direction, radius, shape);
            }
            else if ((shape == 10 || shape == 11 || shape == 12) && packet.Size() == 40)
            {
                float speed = packet.ReadSingle();
                float width = packet.ReadSingle();
                // Wave limits: speed in (0, 100], width in (0, 10], and a direction long enough to
                // normalize.
                if (!Finite(speed) || !Finite(width) || speed <= 0 || speed > 100 || width <= 0 || width > 10 || direction.sqrMagnitude < 0.001f)
                {
                    return;
                }
                NpcSwordApi.WaveSound(center, shape);
                GameObject go = new GameObject("MT_NpcSwordRemoteWave");
                NpcSwordRemoteWave wave = go.AddComponent<NpcSwordRemoteWave>();
                // The radius read above is the wave's range, and shape 11 selects the crescent
                // color.
                wave.Begin(instance.GetComponent<Character>(), center, direction.normalized, radius, speed, width, shape == 11);
            }
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Cosmetic copy of an NPC wave on receiving clients: it only moves and draws, and never deals
    /// damage.
    /// </summary>
    internal sealed class NpcSwordRemoteWave : MonoBehaviour
    {
        private static readonly int Obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private Character _actor;
        private AirSlashVisual _visual;
        private Vector3 _position;
        private Vector3 _direction;
        private float _remaining;
        private float _speed;
        private float _width;
        private Color _color;
        internal void Begin(Character actor, Vector3 position, Vector3 direction, float range, float speed, float width, bool crescent)
        {
            _actor = actor;
            _position = position;
            _direction = direction;
            _remaining = range;
            _speed = speed;
            _width = width;
            _color = crescent ? SwordTechniqueVfx.LunarBlue : new Color(0.4f, 0.85f, 1f, 0.9f);
            _visual = gameObject.AddComponent<AirSlashVisual>();
        }
        private void FixedUpdate()
        {
            // The step is capped by the remaining range; speed 30 at a 0.02 s physics step moves
            // 0.6 m.
            float step = Mathf.Min(_remaining, _speed * Time.fixedDeltaTime);
            // The wave ends when the actor is gone or dead, its range is spent, or an obstacle
            // lies within this step. It stops short of the obstacle rather than reaching it.
            if (_actor == null || _actor.IsDead() || step <= 0 || Physics.Raycast(_position, _direction, step, Obstacles, QueryTriggerInteraction.Ignore))
            {
                Destroy(gameObject);
                return;
            }
            _position += _direction * step;
            _remaining -= step;
            _visual.Show(_position, _direction, _width, _color, 0.08f);
        }
    }

    /// <summary>
    /// Binds the RPC as soon as a game starts, so incoming effects are handled before this client
    /// has sent any itself.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class NpcSwordVfxRegistration
    {
        private static void Postfix()
        {
            NpcSwordVfx.Register();
        }
    }

    /// <summary>
    /// Sword wave technique fired by an NPC. Awake caches the Character on the same GameObject, so
    /// this component must be added there.
    /// </summary>
    internal sealed class NpcSwordWave : MonoBehaviour
    {
        private static readonly int Obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private sealed class Flight
        {
            internal AirSlashVisual Visual;
            internal Vector3 Position;
            internal Vector3 Direction;
            internal float Remaining;
            internal Techniques.Definitions.SwordTechniqueDefinition Definition;
            /// <summary>
            /// Enemies gathered at launch; only these can be hit by this flight.
            /// </summary>
            internal readonly ReusableTargetBuffer<Character> Targets = new ReusableTargetBuffer<Character>(32);
            /// <summary>
            /// One HitData per flight, reused for every target, with point and direction
            /// overwritten on each hit.
            /// </summary>
            internal readonly HitData Hit = new HitData();
        }
        /// <summary>
        /// At most four waves per actor can be in flight; a slot is free when its Remaining is 0 or
        /// less.
        /// </summary>
        private readonly Flight[] _flights = new Flight[4];
        private Character _actor;

        private void Awake()
        {
            _actor = GetComponent<Character>();
            for (int i = 0; i < _flights.Length; i++)
            {
                Flight flight = new Flight();
                // Headless instances get no visual, so Visual stays null and is only used through
                // ?. below.
                if (!GUIManager.IsHeadless())
                {
                    GameObject go = new GameObject("MT_NpcSwordWave");
                    go.transform.SetParent(transform, false);
                    flight.Visual = go.AddComponent<AirSlashVisual>();
                }
                _flights[i] = flight;
            }
        }
        internal bool Launch(Techniques.Definitions.SwordTechniqueDefinition definition, ItemDrop.ItemData weapon, Vector3 direction, float power)
        {
            // Returns false without firing when all four slots are busy.
            Flight flight = null;
            for (int i = 0; i < _flights.Length; i++)
            {
                if (_flights[i].Remaining <= 0)
                {
                    flight = _flights[i];
                    break;
                }
            }
            if (flight == null)
            {
                return false;
            }
            flight.Definition = definition;
            // Starts 0.8 m ahead of the actor's center along its facing, while the travel
            // direction comes from the caller.
            flight.Position = _actor.GetCenterPoint() + transform.forward * 0.8f;
            flight.Direction = direction;
            flight.Remaining = definition.Range;
            flight.Hit.m_damage = weapon.GetDamage();
            // Weapon damage is scaled by the technique multiplier times power; 1.5 and 0.8 give
            // 1.2x.
            flight.Hit.m_damage.Modify(definition.DamageMultiplier * power);
            flight.Hit.m_skill = Skills.SkillType.Swords;
            flight.Hit.m_pushForce = definition.PushForce;
            flight.Hit.m_staggerMultiplier = definition.StaggerMultiplier;
            flight.Hit.m_toolTier = 0;
            flight.Hit.SetAttacker(_actor);
            flight.Targets.Clear();
            // Candidates are enemies within range plus 8 m of the start, compared squared: range
            // 20 checks against 28 * 28 = 784.
            IReadOnlyList<Character> characters = Runtime.SwordQuery.All;
            flight.Targets.EnsureCapacity(characters.Count);
            for (int i = 0; i < characters.Count; i++)
            {
                if (Enemy(characters[i]) && (characters[i].GetCenterPoint() - flight.Position).sqrMagnitude <= (definition.Range + 8f) * (definition.Range + 8f))
                {
                    flight.Targets.Add(characters[i]);
                }
            }
            NpcSwordVfx.SendWave(_actor, flight.Position, direction, definition.Range, definition.Speed, definition.Width, definition.Id == "crescent_moon", definition.Id == "supersonic");
            return true;
        }
        private bool Enemy(Character target)
        {
            return target != null && target != _actor && !target.IsDead() && BaseAI.IsEnemy(_actor, target);
        }
        private void FixedUpdate()
        {
            // Only the owner moves flights and applies damage. Losing ownership, or the actor
            // dying, ends every flight.
            if (_actor == null || _actor.IsDead() || !_actor.IsOwner())
            {
                Clear();
                return;
            }
            for (int i = 0; i < _flights.Length; i++)
            {
                Flight flight = _flights[i];
                if (flight.Remaining <= 0)
                {
                    continue;
                }
                float stepLength = Mathf.Min(flight.Remaining, flight.Definition.Speed * Time.fixedDeltaTime);
                // An obstacle shortens this step to the hit distance. Targets along the shortened
                // segment are still tested before the flight ends.
                bool obstacle = Physics.Raycast(flight.Position, flight.Direction, out RaycastHit hit, stepLength, Obstacles, QueryTriggerInteraction.Ignore);
                if (obstacle)
                {
                    stepLength = hit.distance;
                }
                for (int index = 0; index < flight.Targets.Count; index++)
                {
                    Character target = flight.Targets.Get(index);
                    if (!Enemy(target))
                    {
                        continue;
                    }
                    Vector3 point = target.GetCenterPoint();
                    Vector3 delta = point - flight.Position;
                    float radius = flight.Definition.Width * 0.5f + target.GetRadius();
                    // A target is hit when the step segment passes within half the wave width plus
                    // the target's radius of its center, with nothing solid in between.
                    if (Techniques.Rules.SwordWaveRules.Intersects(delta.x, delta.y, delta.z, flight.Direction.x, flight.Direction.y, flight.Direction.z, stepLength, radius) && !Physics.Linecast(flight.Position, point, Obstacles, QueryTriggerInteraction.Ignore))
                    {
                        flight.Targets.Take(index);
                        flight.Hit.m_point = point;
                        flight.Hit.m_dir = flight.Direction;
                        target.Damage(flight.Hit);
                    }
                }
                flight.Position += flight.Direction * stepLength;
                flight.Remaining = obstacle ? 0f : flight.Remaining - stepLength;
                if (flight.Remaining <= 0)
                {
                    flight.Targets.Clear();
                    flight.Visual?.Hide();
                }
                else
                {
                    flight.Visual?.Show(flight.Position, flight.Direction, flight.Definition.Width, flight.Definition.Id == "crescent_moon" ? SwordTechniqueVfx.LunarBlue : new Color(0.4f, 0.85f, 1f, 0.9f), 0.08f);
                }
            }
        }
        private void Clear()
        {
            for (int i = 0; i < _flights.Length; i++)
            {
                Flight flight = _flights[i];
                if (flight != null)
                {
                    flight.Remaining = 0f;
                    flight.Targets.Clear();
                    flight.Visual?.Hide();
                }
            }
        }
        /// <summary>
        /// Disabling or destroying the component ends all flights and hides their visuals.
        /// </summary>
        private void OnDisable()
        {
            Clear();
        }
        private void OnDestroy()
        {
            Clear();
        }
    }
}
