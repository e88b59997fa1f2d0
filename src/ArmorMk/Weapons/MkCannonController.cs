/*
 * Implements the held cannon for the local player. MkCannonController is ticked from outside; it
 * tints the barrel by heat, fires spread projectiles while Attack is held, and turns weapon wear
 * into repair credit. When an untamed non-player dies from an ElementalMagic hit by a cannon
 * holder, MkCannonVictoryRpc has the victim's owner confirm the kill once and forwards it to the
 * attacker's client. That client then spends some credit to restore durability. A Harmony prefix
 * blocks the vanilla attack while the local player holds the cannon, so only this path fires.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Equipment;
using PRIRONOR.ArmorMk.Kernel;
using PRIRONOR.ArmorMk.Rules;
using PRIRONOR.ArmorMk.Runtime;
using PRIRONOR.ArmorMk.Visual;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Weapons
{
    internal sealed class MkCannonController : MonoBehaviour
    {
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Reads VisEquipment's private right-hand item instance, used only as the fallback in
        /// RefreshVisual.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        /// <summary>
        /// Layers treated as solid when the muzzle is pulled back out of walls.
        /// </summary>
        private static readonly int Walls = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private readonly MkHeatState _heat = new MkHeatState();
        private readonly MaterialPropertyBlock _heatProperties = new MaterialPropertyBlock();
        private Renderer _weaponRenderer;

        // The cloned visual can be rebuilt by equipment or wakefulness updates.
        // Heat tinting runs every frame, so it must find that replacement too.
        internal void RefreshVisual()
        {
            // Clears the old renderer's tint before dropping it, so a reused renderer is not left
            // glowing.
            if (_weaponRenderer != null) _weaponRenderer.SetPropertyBlock(null);
            _weaponRenderer = null;
            if (_player == null || !MkEquipment.HoldsCannon(_player)) return;
            VisEquipment visual = _player.GetVisEquipment();
            if (visual == null) return;
            // Prefers the renderer tracked by the weapon mount, then falls back to searching the
            // right-hand item's active children by name.
            _weaponRenderer = MkWeaponMount.CannonRenderer(_player);
            if (_weaponRenderer != null) return;
            GameObject weapon = RightInstance(visual);
            if (weapon == null) return;
            foreach (Renderer renderer in weapon.GetComponentsInChildren<Renderer>(false))
                if (renderer.name == "MT_ArmorMk_WeaponModel") { _weaponRenderer = renderer; return; }
        }

        internal float Heat01 { get { return _heat.Level; } }
        internal bool IsOverheated { get { return _heat.IsOverheated; } }
        internal bool IsAiming { get; private set; }

        private Player _player;
        private float _nextShot;
        /// <summary>
        /// Weapon whose wear is banked in _repairCredit; the credit applies only while this same
        /// item is held.
        /// </summary>
        private ItemDrop.ItemData _maintainedWeapon;
        /// <summary>
        /// Durability available for kill rewards: a quarter of the wear spent since the credit was
        /// last reset.
        /// </summary>
        private float _repairCredit;

        // Rebinding discards the barrel's heat state so it cannot shine on
        // another character.
        internal void Bind(Player player)
        {
            Clear();
            _player = player;
        }

        internal void Clear()
        {
            if (_weaponRenderer != null) _weaponRenderer.SetPropertyBlock(null);
            _weaponRenderer = null;
            _heat.Reset();
            _nextShot = 0f;
            IsAiming = false;
            _player = null;
            _maintainedWeapon = null;
            _repairCredit = 0f;
        }

        private void OnDisable() { Clear(); }

        private void OnDestroy() { Clear(); }

        internal void Tick(bool allowInput)
        {
            // Heat cools on every tick, even when the cannon is not firing.
            _heat.Advance(Time.time, ArmorMkConfig.CannonHeatCooldown.Value);
            if (_weaponRenderer != null)
            {
                // Full heat gives an emission of (2, 0.15, 0), an over-bright orange-red; zero
                // heat sets the glow to black.
                _heatProperties.SetColor(Emission, new Color(_heat.Level * 2f, _heat.Level * 0.15f, 0f));
                _weaponRenderer.SetPropertyBlock(_heatProperties);
            }
            // Reset on every tick, so IsAiming is true only in a tick that passes the input checks
            // below.
            IsAiming = false;
            if (!allowInput || _player == null || _player != Player.m_localPlayer ||
                !_player.IsOwner() || _player.IsDead() || !MkEquipment.HoldsCannon(_player) ||
                MkEquipment.Variant(_player) == null || !ZInput.GetButton("Attack")) return;
            IsAiming = true;
            _player.FaceLookDirection();
            // Aiming turns the player toward the look direction even while firing is held back by
            // the interval, overheat, or a projectile prefab that is not ready.
            if (Time.time < _nextShot || _heat.IsOverheated || !MkCannonProjectile.Ready) return;
            // The interval is set before TryFire, so an attempt that fails for lack of eitr or
            // durability still waits a full interval. The 0.01 s floor keeps a zero or negative
            // rate setting from removing the wait.
            _nextShot = Time.time + Mathf.Max(0.01f, ArmorMkConfig.CannonFireRate.Value);
            TryFire();
        }

        private void TryFire()
        {
            ItemDrop.ItemData weapon = _player.GetCurrentWeapon();
            if (weapon == null || weapon.m_durability <= 0f) return;
            ArmorMkSession session = ArmorMkPlugin.Current?.Session;
            // The shot is paid from the plugin's active session, which must belong to this player.
            if (session == null || session.Player != _player) return;
            int barrels = MkResourceRules.BarrelCount(weapon.m_quality);
            float barrelMultiplier = MkResourceRules.BarrelMultiplier(weapon.m_quality);
            float mana = ArmorMkConfig.CannonManaPerShot.Value * session.Variant.EitrMultiplier * barrelMultiplier;
            // Affordability is checked before heat is added, so a shot the player cannot pay for
            // leaves heat unchanged.
            if (!MkResourceRules.CanPay(_player.GetEitr(), mana)) return;
            if (!_heat.TryShot(Time.time, ArmorMkConfig.CannonBulletHeat.Value, ArmorMkConfig.CannonHeatCooldown.Value)) return;
            if (!session.TryPay(mana)) return;
            // Switching to another item, or holding one at full durability, restarts the credit.
            if (!ReferenceEquals(_maintainedWeapon, weapon) || weapon.m_durability >= weapon.GetMaxDurability())
            {
                _maintainedWeapon = weapon;
                _repairCredit = 0f;
            }
            // Wear never exceeds the remaining durability, so durability stops at zero. A quarter
            // of the wear becomes repair credit: wear 2 banks 0.5.
            float wear = Mathf.Min(weapon.m_durability, Mathf.Max(0f, ArmorMkConfig.CannonWearPerShot.Value) * barrelMultiplier);
            weapon.m_durability -= wear;
            _repairCredit += wear * 0.25f;

            float damage = weapon.GetDamage().GetTotalDamage();
            // Weapons under 100 total damage are raised to at least the configured cannon damage.
            // Example: weapon 40, setting 60, ElementalMagic 50 and multiplier 1 give 60 * 1.5 =
            // 90, split into 45 blunt, 45 pierce and 22.5 fire, so the parts sum to 125 % of the
            // total.
            if (damage < 100f) damage = Mathf.Max(damage, ArmorMkConfig.CannonDamage.Value);
            float total = damage * (1f + _player.GetSkillLevel(Skills.SkillType.ElementalMagic) / 100f) * ArmorMkConfig.CannonDamageMultiplier.Value;
            HitData.DamageTypes distributed = new HitData.DamageTypes
            {
                m_blunt = total * 0.5f,
                m_pierce = total * 0.5f,
                m_fire = total * 0.25f
            };
            Vector3 forward = _player.GetLookDir().normalized;
            // The muzzle sits ahead of the barrel's center by 70 % of the bounds' half-diagonal.
            // With no renderer, it sits beside the player's center instead.
            Vector3 origin = _weaponRenderer != null
                ? _weaponRenderer.bounds.center + forward * _weaponRenderer.bounds.extents.magnitude * 0.7f
                : _player.GetCenterPoint() + _player.transform.right * 0.45f;
            Vector3 step = origin - _player.GetCenterPoint();
            // If a wall lies between the player's center and the muzzle, the muzzle moves to just
            // in front of the hit point, so projectiles do not start on the far side.
            if (Physics.Raycast(_player.GetCenterPoint(), step.normalized, out RaycastHit wall,
                step.magnitude, Walls, QueryTriggerInteraction.Ignore))
                origin = wall.point - forward * 0.05f;
            Vector3 across = Vector3.Cross(Vector3.up, forward);
            // Looking almost straight up or down makes the cross product near zero, so the
            // player's right is used as the sideways axis.
            across = across.sqrMagnitude > 0.001f ? across.normalized : _player.transform.right;
            for (int barrel = 0; barrel < barrels; barrel++)
            {
                // Barrels are centered on the aim. With 3 barrels the steps are -1, 0 and 1,
                // giving yaws of -2, 0 and 2 degrees and side offsets of -0.25, 0 and 0.25 m; with
                // 2 barrels the steps are -0.5 and 0.5.
                float steps = barrel - (barrels - 1) * 0.5f;
                Vector3 direction = Quaternion.AngleAxis(steps * 2f, Vector3.up) * forward;
                MkCannonProjectile.Fire(_player, weapon, origin + across * (steps * 0.25f),
                    direction, distributed, ArmorMkConfig.CannonBulletSpeed.Value, ArmorMkConfig.CannonBulletSize.Value);
            }
            // One shot effect is broadcast for the whole volley.
            MkWeaponVfx.Broadcast(_player, origin, false);
            _player.RaiseSkill(Skills.SkillType.ElementalMagic, 0.1f);
        }

        /// <summary>
        /// Rewards a confirmed kill by spending repair credit, but only while the item whose wear
        /// was banked is still held.
        /// </summary>
        internal void PersonalVictory(Character target)
        {
            if (_player == null || target == null || _maintainedWeapon == null ||
                !MkEquipment.HoldsCannon(_player) || _player.GetCurrentWeapon() != _maintainedWeapon || _repairCredit <= 0f) return;
            // Bosses return 0.5 % of max durability. Other creatures return 0.1 % plus 0.05 % per
            // level above 1, so a level 3 creature returns 0.2 %.
            float share = target.IsBoss() ? 0.005f : 0.001f + 0.0005f * Mathf.Max(0, target.GetLevel() - 1);
            // Restoration is limited by the remaining credit and never pushes durability above
            // max.
            float restored = Mathf.Min(_repairCredit, _maintainedWeapon.GetMaxDurability() * share);
            _repairCredit -= restored;
            _maintainedWeapon.m_durability = Mathf.Min(_maintainedWeapon.GetMaxDurability(), _maintainedWeapon.m_durability + restored);
        }
    }

    internal static class MkCannonVictoryRpc
    {
        /// <summary>
        /// Empty marker: an entry in Sent means a death was already confirmed for that Character
        /// object.
        /// </summary>
        private sealed class Receipt { }
        private const string Rpc = "MT_ArmorMk_CannonVictory_v2";
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        /// <summary>
        /// Keyed weakly, so entries vanish along with their Character objects.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Receipt> Sent =
            new ConditionalWeakTable<Character, Receipt>();
        /// <summary>
        /// Seen and Order together remember the last 256 paid victims in arrival order, so each
        /// death is paid at most once even if it arrives twice.
        /// </summary>
        private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
        private static readonly Queue<ZDOID> Order = new Queue<ZDOID>();
        private static ZRoutedRpc _router;

        internal static void Register()
        {
            // Registers once per routed RPC instance. A new instance clears the paid-victim memory
            // and registers again.
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _router) return;
            _router = ZRoutedRpc.instance;
            Clear();
            _router.Register<ZDOID, ZDOID>(Rpc, Receive);
        }

        internal static void Confirm(Character target)
        {
            // Only the victim's owner decides, and only once per Character object; players and
            // tamed creatures never count.
            if (!target.IsOwner() || target.IsPlayer() || target.IsTamed() || Sent.TryGetValue(target, out _)) return;
            HitData hit = LastHit(target);
            // The last hit must be ElementalMagic from a player who currently holds a cannon, as
            // recorded in the projectile's HitData.
            if (!(hit?.GetAttacker() is Player attacker) || hit.m_skill != Skills.SkillType.ElementalMagic ||
                !Equipment.MkEquipment.HoldsCannon(attacker)) return;
            Sent.Add(target, new Receipt());
            // A local attacker is paid directly. Otherwise the claim is routed to the client that
            // owns the attacker.
            if (attacker == Player.m_localPlayer) { Pay(target); return; }
            Register();
            ZNetView net = attacker.GetComponent<ZNetView>();
            if (net != null && net.IsValid())
                _router?.InvokeRoutedRPC(net.GetZDO().GetOwner(), Rpc, target.GetZDOID(), attacker.GetZDOID());
        }

        private static void Receive(long sender, ZDOID victim, ZDOID attacker)
        {
            Player local = Player.m_localPlayer;
            // Only the attacker's own client acts, and only if the sender owns the victim and the
            // victim is found dead.
            if (local == null || !local.GetZDOID().Equals(attacker) || ZNetScene.instance == null) return;
            GameObject target = ZNetScene.instance.FindInstance(victim);
            Character character = target != null ? target.GetComponent<Character>() : null;
            ZNetView net = target != null ? target.GetComponent<ZNetView>() : null;
            if (character == null || character.IsPlayer() || character.IsTamed() || !character.IsDead() ||
                net == null || !net.IsValid() || net.GetZDO().GetOwner() != sender) return;
            Pay(character);
        }

        private static void Pay(Character target)
        {
            ZDOID id = target.GetZDOID();
            // Duplicate ZDOIDs are ignored. Past 256 remembered entries, the oldest is forgotten.
            if (!Seen.Add(id)) return;
            Order.Enqueue(id);
            if (Order.Count > 256) Seen.Remove(Order.Dequeue());
            ArmorMkPlugin.Current?.Session?.Cannon.PersonalVictory(target);
        }

        internal static void Clear() { Seen.Clear(); Order.Clear(); }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class MkCannonVictoryPatch
    {
        private static void Prefix(Character __instance) { MkCannonVictoryRpc.Confirm(__instance); }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class MkCannonVanillaAttackPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // For the local player holding the cannon, the vanilla attack is skipped and reported
            // as not started; everyone else runs the original.
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !Equipment.MkEquipment.HoldsCannon(__instance as Player)) return true;
            __result = false;
            return false;
        }
    }
}
