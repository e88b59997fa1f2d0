/*
 * Builds the cannon bullet prefab once from a vanilla troll stone projectile, and spawns bullets
 * for the local player. MkCannonProjectile.Register must run before Fire, which does nothing until
 * the prefab exists; Register also prepares the effect prefabs that MkWeaponVfx plays. MkWeaponVfx
 * plays a shot or shield disruption effect locally and sends it over a routed RPC. Receivers check
 * the sender, position and equipment, and rate-limit each sender, before playing. A Game.Start
 * postfix registers the routed RPCs.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Weapons
{
    internal static class MkCannonProjectile
    {
        internal const string PrefabName = "MT_MkCannonBullet";
        private static GameObject _prefab;
        internal static bool Ready { get { return _prefab != null; } }

        internal static void Register()
        {
            if (_prefab != null) return;
            // Either vanilla troll stone prefab can serve as the source; if both are missing,
            // registration throws.
            GameObject source = PrefabManager.Instance.GetPrefab("troll_throw_projectile") ??
                PrefabManager.Instance.GetPrefab("projectile_troll_stone");
            if (source == null) throw new InvalidOperationException("Mk cannon projectile requires the vanilla troll stone projectile.");
            _prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
            Projectile projectile = _prefab.GetComponent<Projectile>();
            // Turns the thrown stone into a straight, non-exploding bullet that expires after 8 s
            // and spawns nothing on hit.
            projectile.m_gravity = 0f;
            projectile.m_aoe = 0f;
            projectile.m_ttl = 8f;
            projectile.m_rayRadius = 0.15f;
            projectile.m_blockable = true;
            projectile.m_spawnOnHit = null;
            projectile.m_rotateVisual = 0f;
            projectile.m_rotateVisualY = 0f;
            projectile.m_rotateVisualZ = 0f;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(_prefab, false));
            // Effect prefabs are looked up here, once the bullet prefab exists.
            MkWeaponVfx.Prepare();
        }

        internal static void Fire(Player player, ItemDrop.ItemData weapon, Vector3 origin, Vector3 direction, HitData.DamageTypes damage, float speed, float size)
        {
            // Only the owning local player spawns bullets.
            if (_prefab == null || player != Player.m_localPlayer || !player.IsOwner()) return;
            GameObject bullet = UnityEngine.Object.Instantiate(_prefab, origin, Quaternion.LookRotation(direction));
            // Size multiplies the prefab's scale, floored at 0.05 so a zero or negative setting
            // still leaves a visible bullet.
            bullet.transform.localScale *= Mathf.Max(0.05f, size);
            Projectile projectile = bullet.GetComponent<Projectile>();
            HitData hit = new HitData
            {
                m_damage = damage,
                m_pushForce = 25f,
                m_staggerMultiplier = 1f,
                m_skill = Skills.SkillType.ElementalMagic,
                m_blockable = true,
                m_ranged = true,
                m_point = origin,
                m_dir = direction
            };
            // The attacker and ElementalMagic skill recorded here are what
            // MkCannonVictoryRpc.Confirm later reads from the victim's last hit.
            hit.SetAttacker(player);
            projectile.Setup(player, direction * Mathf.Max(1f, speed), 0f, hit, weapon, null);
        }
    }

    internal static class MkWeaponVfx
    {
        private const string Rpc = "MT_ArmorMk_WeaponVfx_v2";
        private static ZRoutedRpc _router;
        private static GameObject _shotSound;
        private static GameObject _disruption;
        /// <summary>
        /// Last time an event from each sender was played, keyed by peer id and held to 64 entries.
        /// </summary>
        private static readonly Dictionary<long, float> LastEvent = new Dictionary<long, float>(64);

        internal static void Prepare()
        {
            // Uses the first of these fire sounds that exists.
            _shotSound = PrefabManager.Instance.GetPrefab("sfx_arbalest_fire")
                ?? PrefabManager.Instance.GetPrefab("sfx_crossbow_fire")
                ?? PrefabManager.Instance.GetPrefab("sfx_ballista_fire")
                ?? PrefabManager.Instance.GetPrefab("sfx_bow_fire");
            _disruption = PrefabManager.Instance.GetPrefab("fx_StaffShield_Hit");
        }

        internal static void Register()
        {
            // Re-registers only when the routed RPC instance changes, which also resets the rate
            // limits.
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            LastEvent.Clear();
            _router.Register<ZDOID, Vector3, bool>(Rpc, Receive);
        }

        internal static void Broadcast(Player player, Vector3 position, bool disruption)
        {
            if (player != Player.m_localPlayer || !player.IsOwner()) return;
            Register();
            // The sender plays its own copy here, because Receive ignores the local player.
            Play(position, disruption);
            // Target 0 sends the event to every peer.
            _router?.InvokeRoutedRPC(0L, Rpc, player.GetZDOID(), position, disruption);
        }

        private static void Receive(long sender, ZDOID actor, Vector3 position, bool disruption)
        {
            // Non-finite coordinates are rejected before use.
            if (!Finite(position.x) || !Finite(position.y) || !Finite(position.z) || ZNetScene.instance == null) return;
            GameObject target = ZNetScene.instance.FindInstance(actor);
            Player player = target != null ? target.GetComponent<Player>() : null;
            ZNetView net = target != null ? target.GetComponent<ZNetView>() : null;
            // The event is accepted only from the peer that owns a living remote player within 4 m
            // of the position. That player must also show the matching gear: a shield visual for
            // disruption, or the cannon for shots.
            if (player == null || player == Player.m_localPlayer || player.IsDead() || net == null || !net.IsValid() ||
                net.GetZDO().GetOwner() != sender || (player.GetCenterPoint() - position).sqrMagnitude > 16f ||
                (disruption ? !Equipment.MkEquipment.HasShieldVisual(player) : !Equipment.MkEquipment.HoldsCannon(player)))
                return;
            float now = Time.unscaledTime;
            // Each sender is limited to one event per 0.04 s of unscaled time.
            if (LastEvent.TryGetValue(sender, out float last) && now - last < 0.04f) return;
            // With 64 senders tracked, a new sender evicts the least recent one. If even that one
            // played within 0.04 s, the new event is dropped instead.
            if (LastEvent.Count >= 64 && !LastEvent.ContainsKey(sender))
            {
                long oldestActor = 0L;
                float oldestTime = float.MaxValue;
                foreach (KeyValuePair<long, float> entry in LastEvent)
                {
                    if (entry.Value >= oldestTime) continue;
                    oldestActor = entry.Key;
                    oldestTime = entry.Value;
                }
                if (now - oldestTime < 0.04f) return;
                LastEvent.Remove(oldestActor);
            }
            LastEvent[sender] = now;
            Play(position, disruption);
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        // Headless has no graphics device, so nothing is played there.
        private static void Play(Vector3 position, bool disruption)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            GameObject source = disruption ? _disruption : _shotSound;
            if (source == null) return;
            // Visual playback must not allocate network identities in the dedicated server scene.
            bool restore = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            // The clone is destroyed after 3 s, and the finally block restores the flag even if
            // instantiation throws.
            try { UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(source, position, Quaternion.identity), 3f); }
            finally { ZNetView.m_forceDisableInit = restore; }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    internal static class MkWeaponRpcRegistrationPatch
    {
        /// <summary>
        /// Registers the routed RPCs when a game starts. The weapon effect and victory RPCs also
        /// register lazily before sending, in case the instance was replaced.
        /// </summary>
        private static void Postfix()
        {
            MkWeaponVfx.Register();
            MkCannonVictoryRpc.Register();
            Visual.MkPropulsionRpc.Register();
        }
    }
}
