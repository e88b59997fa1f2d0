/*
 * Carries crush visuals across the network and plays them locally. Broadcast gives each pulse a
 * new event id, shows it at once on the caster, then sends a routed RPC to everyone. OnVfx
 * validates the package, drops duplicates through a bounded recent-event set and skips events more
 * than 80 units from the local player. It hands the rest to ClubCrushVisual.Show, which draws the
 * earth tear and impact and shakes the camera. A Harmony postfix on Game.Start registers the
 * handler. Further helpers send gravity looks through the thunder visual RPC and play an impact
 * sound prefab found by name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>Payload: origin Vector3, direction Vector3, radius float,
    /// event id long, pulse int.</summary>
    internal static class ClubCrushVfxRpc
    {
        private const string RpcName = "MT_Sword_ClubCrushVfx_v3";
        /// <summary>
        /// Number of recent events remembered for duplicate checks. The oldest are evicted first
        /// in, first out.
        /// </summary>
        private const int RecentEventCapacity = 128;
        /// <summary>
        /// Seen answers membership, and SeenOrder holds the same keys in arrival order so the
        /// oldest can be removed.
        /// </summary>
        private static readonly HashSet<EventKey> Seen = new HashSet<EventKey>();
        private static readonly Queue<EventKey> SeenOrder = new Queue<EventKey>();
        /// <summary>
        /// Router the handler was last registered on. Repeated Game.Start calls skip the same
        /// instance, while a new router instance gets its own registration.
        /// </summary>
        private static ZRoutedRpc _registeredRouter;
        /// <summary>
        /// Incremented with Interlocked, and reset to 1 if it ever reaches a non-positive value.
        /// </summary>
        private static long _nextEventId;

        /// <summary>
        /// Duplicate key that pairs the sender id with the event id, because event ids from
        /// different peers can collide.
        /// </summary>
        private readonly struct EventKey : IEquatable<EventKey>
        {
            private readonly long _sender;
            private readonly long _eventId;

            internal EventKey(long sender, long eventId)
            {
                _sender = sender;
                _eventId = eventId;
            }

            public bool Equals(EventKey other)
            {
                return _sender == other._sender && _eventId == other._eventId;
            }

            public override bool Equals(object obj)
            {
                return obj is EventKey && Equals((EventKey)obj);
            }

            public override int GetHashCode()
            {
                return _sender.GetHashCode() * 397 ^ _eventId.GetHashCode();
            }
        }

        internal static void Register()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || router == _registeredRouter)
            {
                return;
            }
            router.Register<ZPackage>(RpcName, OnVfx);
            _registeredRouter = router;
        }

        internal static void Broadcast(Vector3 center, Vector3 direction, float radius, int pulse)
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            // The local id falls back to 0 when ZNet is absent.
            long self = ZNet.instance != null ? ZNet.GetUID() : 0L;
            long eventId = Interlocked.Increment(ref _nextEventId);
            if (eventId <= 0L)
            {
                Interlocked.Exchange(ref _nextEventId, 1L);
                eventId = 1L;
            }
            // Marked under the local id before sending. A copy routed back to this peer with the
            // same sender id is then dropped in OnVfx, so the caster sees each pulse once.
            if (MarkSeen(self, eventId))
            {
                Kernel.MTSwordPlugin.Current?.ClubCrushVisual?.Show(center, direction, radius, pulse);
            }
            if (router != null)
            {
                SwordProfiler.CountRpc();
                // Payload layout: two Vector3 (24 bytes), a float (4), a long (8) and an int (4),
                // 40 bytes in all. It must match the read order and size check in OnVfx.
                ZPackage package = new ZPackage();
                package.Write(center);
                package.Write(direction);
                package.Write(radius);
                package.Write(eventId);
                package.Write(pulse);
                router.InvokeRoutedRPC(0L, RpcName, package);
            }
        }

        private static void OnVfx(long sender, ZPackage packet)
        {
            // Only the exact 40-byte layout is accepted. Any other size is ignored before reading.
            if (packet == null || packet.Size() != 40)
            {
                return;
            }
            Vector3 center = packet.ReadVector3();
            Vector3 direction = packet.ReadVector3();
            float radius = packet.ReadSingle();
            long eventId = packet.ReadLong();
            int pulse = packet.ReadInt();
            // A pulse limited to 0..4 matches the five-wave maximum, and the radius must be within
            // (0, 30]. MarkSeen runs last, so a rejected package uses no slot in the duplicate
            // window.
            if (pulse < 0 || pulse > 4 || eventId <= 0L || !Finite(radius) || radius <= 0f
                || radius > 30f || !Finite(center.x) || !Finite(center.y) || !Finite(center.z)
                || !Finite(direction.x) || !Finite(direction.y) || !Finite(direction.z)
                || !MarkSeen(sender, eventId))
            {
                return;
            }
            Player localPlayer = Player.m_localPlayer;
            // 6400 is 80 squared, so events more than 80 units from the local player are not
            // drawn. With no local player they are still shown.
            if (localPlayer != null && (localPlayer.transform.position - center).sqrMagnitude > 6400f)
            {
                return;
            }
            Kernel.MTSwordPlugin.Current?.ClubCrushVisual?.Show(center, direction, radius, pulse);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Returns false for a key already in the window. Otherwise it records the key and evicts
        /// the oldest once more than 128 are held, so an event old enough to have been evicted
        /// would be accepted again.
        /// </summary>
        private static bool MarkSeen(long sender, long eventId)
        {
            EventKey key = new EventKey(sender, eventId);
            if (!Seen.Add(key))
            {
                return false;
            }
            SeenOrder.Enqueue(key);
            if (SeenOrder.Count > RecentEventCapacity)
            {
                Seen.Remove(SeenOrder.Dequeue());
            }
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    internal static class ClubCrushVfxRegistrationPatch
    {
        /// <summary>
        /// Runs on every Game.Start, and Register ignores a router it has already used.
        /// </summary>
        private static void Postfix()
        {
            ClubCrushVfxRpc.Register();
        }
    }

    internal sealed class ClubCrushVisual : MonoBehaviour
    {
        /// <summary>
        /// Goes through Broadcast, so the local showing also passes the duplicate check.
        /// </summary>
        internal void PlayNetworked(Vector3 origin, Vector3 direction, float radius, int pulse)
        {
            ClubCrushVfxRpc.Broadcast(origin, direction, radius, pulse);
        }

        internal void Show(Vector3 origin, Vector3 direction, float radius, int pulse)
        {
            // Nothing is drawn on a headless instance or with slash effects turned off, although
            // the event has already been recorded as seen.
            if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            if (flat.sqrMagnitude < 0.001f)
            {
                flat = Vector3.forward;
            }
            ClubEarthWaveFx.PlayEarthTear(origin, flat, radius, pulse);
            // The impact sits at the wave's far edge along the flattened direction. Only pulse 0
            // passes true to Impact.
            Vector3 impactCenter = origin + flat * radius;
            ClubEarthFx.Impact(impactCenter, pulse == 0);
            if (GameCamera.instance != null)
            {
                GameCamera.instance.AddShake(impactCenter, 15f, 0.35f, false);
            }
        }

        internal void Hide()
        {
        }
    }

    /// <summary>Gravity presentation sent through the thunder visual channel.</summary>
    internal static class MacePowerPresentation
    {
        /// <summary>
        /// Only the owner sends, using a fresh visual group each call. The gravity look runs from
        /// the point captured by WeaponEmission to center.
        /// </summary>
        internal static void Pulse(Humanoid actor, Vector3 center, float seconds = 0.7f)
        {
            if (actor == null || !actor.IsOwner())
            {
                return;
            }
            Vector3 start = Presentation.WeaponEmission.Capture(actor).Point;
            Thunder.ThunderVisualRpc.Send(actor, Thunder.ThunderVisualRpc.NextGroup(),
                Thunder.ThunderLook.Gravity, start, center, 0.09f, seconds);
        }

        internal static void Tether(Humanoid actor, Character target, Vector3 head,
            long group, float seconds)
        {
            if (actor == null || !actor.IsOwner() || target == null)
            {
                return;
            }
            Thunder.ThunderVisualRpc.Send(actor, group, Thunder.ThunderLook.GravityLink,
                head, target.GetCenterPoint(), 0.07f, seconds, target);
        }

        /// <summary>Stops a visual group before its duration runs out.</summary>
        internal static void Stop(Character actor, long group)
        {
            // A group id at or below zero is ignored.
            if (actor != null && actor.IsOwner() && group > 0L)
            {
                Thunder.ThunderVisualRpc.Send(actor, group, Thunder.ThunderLook.Stop,
                    actor.transform.position, actor.transform.position, 0.1f, 0f);
            }
        }
    }

    /// <summary>Impact sound from a vanilla prefab, found once by its name;
    /// falls back to a wood hit.</summary>
    internal static class ClubQuakeAudio
    {
        /// <summary>
        /// Prefab chosen by the search, or null when nothing matched. _searched is set before the
        /// scene check, so a search run before ZNetScene exists is not repeated.
        /// </summary>
        private static GameObject _impactPrefab;
        private static bool _searched;

        internal static void Play(Vector3 position)
        {
            if (!_searched)
            {
                FindPrefab();
            }
            if (_impactPrefab != null)
            {
                UnityEngine.Object.Instantiate(_impactPrefab, position, Quaternion.identity);
            }
        }

        private static void FindPrefab()
        {
            _searched = true;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
            {
                return;
            }
            GameObject wood = null;
            // The first sfx hit prefab naming club or mace wins at once. Otherwise the first wood
            // hit seen becomes the fallback, which stays null if there is none.
            for (int index = 0; index < scene.m_prefabs.Count; index++)
            {
                GameObject prefab = scene.m_prefabs[index];
                if (prefab == null)
                {
                    continue;
                }
                string name = prefab.name.ToLowerInvariant();
                if (!name.StartsWith("sfx_") || !name.Contains("hit"))
                {
                    continue;
                }
                if (name.Contains("club") || name.Contains("mace"))
                {
                    _impactPrefab = prefab;
                    return;
                }
                if (wood == null && name.Contains("wood"))
                {
                    wood = prefab;
                }
            }
            _impactPrefab = wood;
        }
    }
}
