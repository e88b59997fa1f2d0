/*
 * Implements two club area attacks and their effects. ClubQuakeRuntime checks availability through
 * ClubQuakeRules, charges stamina and cooldown, trains mastery and broadcasts the quake. It then
 * strikes every hostile inside a rank-scaled radius that has a clear line from the caster.
 * ClubQuakeVfxRpc plays the quake here and routes it to the other peers, with its handler
 * registered from Game.Start. ClubSpinRuntime is a smaller spin of fixed range that does its rule
 * checks inline and shows its visual only locally. Both read Availability first and spend nothing
 * unless it reports Ready.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>
    /// The club strikes the ground: every hostile within the quake radius around the caster takes
    /// the scaled weapon damage, knockback and a heavy stagger.
    /// </summary>
    internal sealed class ClubQuakeRuntime
    {
        /// <summary>
        /// Layers that block the quake's line to a target. Characters are not in this mask, so
        /// bodies do not shield one another.
        /// </summary>
        private static readonly int Obstacles = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private readonly SwordPlayerSession _session;
        /// <summary>
        /// Each target's instance id is recorded during one quake, so a character listed twice is
        /// struck once. The set is cleared before and after the loop.
        /// </summary>
        private readonly HashSet<int> _hitTargets = new HashSet<int>();
        private double _availableAt;

        internal ClubQuakeRuntime(SwordPlayerSession session)
        {
            _session = session;
        }

        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

        internal ClubQuakeAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                // Only the player's state is checked here. Weapon, rank, cooldown and stamina are
                // judged by ClubQuakeRules.Evaluate.
                if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead()
                    || player.IsTeleporting() || player.IsStaggering())
                    return ClubQuakeAvailability.InvalidState;
                return ClubQuakeRules.Evaluate(
                    player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Clubs,
                    _session.WeaponMastery.Rank(WeaponMasteryKind.Clubs),
                    WeaponTalents.Available(player), Time.timeAsDouble, _availableAt);
            }
        }

        internal bool TryExecute(out ClubQuakeAvailability result)
        {
            result = Availability;
            if (result != ClubQuakeAvailability.Ready) return false;
            Player player = _session.Player;
            // Costs are paid before any target is tested, so they are spent even when the quake
            // reaches nobody.
            player.UseStamina(WeaponTalents.Cost(player, ClubQuakeRules.StaminaCost));
            _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(player, Skills.SkillType.Clubs,
                ClubQuakeRules.CooldownSeconds);
            // Training comes before the rank is read. If it raises the rank, this quake already
            // uses the larger radius and damage.
            _session.TrainWeapon(WeaponMasteryKind.Clubs, ClubQuakeRules.RequiredRank);
            int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Clubs);
            float radius = ClubQuakeRules.Range(rank);
            Vector3 origin = player.transform.position;
            HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(player);
            // The effect is broadcast before damage is dealt, so it plays whether or not anything
            // is hit.
            ClubQuakeVfxRpc.Broadcast(origin, radius);
            // Weapon damage is read and scaled once. Each hit below receives its own clone.
            HitData.DamageTypes damage = player.GetCurrentWeapon().GetDamage();
            damage.Modify(ClubQuakeRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Clubs)));
            List<Character> characters = SwordQuery.All;
            _hitTargets.Clear();
            for (int index = 0; index < characters.Count; index++)
            {
                Character target = characters[index];
                if (!ClubHostility.Hostile(player, target) || !_hitTargets.Add(target.GetInstanceID())) continue;
                Vector3 center = target.GetCenterPoint();
                // Distance is measured from the caster's feet, while the wall test below runs from
                // the caster's centre point to the target's centre.
                Vector3 offset = center - origin;
                Vector3 flat = new Vector3(offset.x, 0f, offset.z);
                // The target's radius is added to the quake radius. With a radius of 5 and a body
                // radius of 1, flat distances up to 6 reach, compared as squares (36).
                float reach = radius + target.GetRadius();
                // The quake runs along the ground, so targets far above or below it, or behind a
                // wall, are not reached.
                if (flat.sqrMagnitude > reach * reach || Mathf.Abs(offset.y) > 3f
                    || Physics.Linecast(player.GetCenterPoint(), center, Obstacles, QueryTriggerInteraction.Ignore))
                    continue;
                HitData hit = new HitData();
                hit.m_damage = damage.Clone();
                hit.m_point = center;
                hit.m_dir = flat.sqrMagnitude > 0.01f ? flat.normalized : player.transform.forward;
                hit.m_skill = Skills.SkillType.Clubs;
                hit.m_pushForce = ClubQuakeRules.Knockback;
                // Players are pushed but not staggered. Every other character takes the quake's
                // stagger multiplier.
                hit.m_staggerMultiplier = target.IsPlayer() ? 0f : ClubQuakeRules.Stagger;
                hit.SetAttacker(player);
                WeaponTalents.Hit(target, hit, false);
                target.Damage(hit);
                // Stops at once if the caster loses ownership or dies while targets are being hit.
                if (!player.IsOwner() || player.IsDead()) break;
            }
            _hitTargets.Clear();
            return true;
        }
    }

    internal static class ClubQuakeVfxRpc
    {
        private const string RpcName = "MT_Sword_ClubQuakeVfx_v1";
        private static ZRoutedRpc _registeredRouter;

        internal static void Register()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _registeredRouter)) return;
            router.Register<Vector3, float>(RpcName, OnVfx);
            _registeredRouter = router;
        }

        internal static void Broadcast(Vector3 position, float radius)
        {
            MTSwordPlugin.Current?.ClubQuakeVisual?.Show(position, radius);
            if (ZRoutedRpc.instance == null) return;
            Register();
            SwordProfiler.CountRpc();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, position, radius);
        }

        private static void OnVfx(long sender, Vector3 position, float radius)
        {
            if (ZNet.instance != null && sender == ZNet.GetUID()) return;
            // Receivers drop radii outside (0, 40]. The caster's own local copy is not filtered by
            // this.
            if (radius <= 0f || radius > 40f) return;
            MTSwordPlugin.Current?.ClubQuakeVisual?.Show(position, radius);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ClubQuakeVfxRegistrationPatch
    {
        private static void Postfix() => ClubQuakeVfxRpc.Register();
    }

    internal sealed class ClubQuakeVisual : MonoBehaviour
    {
        internal void Show(Vector3 position, float radius)
        {
            // The sound plays whatever the slash-effects setting is. The setting only turns off
            // the shockwave.
            ClubQuakeAudio.Play(position);
            if (!SwordPresentationConfig.SlashEffects) return;
            ClubEarthWaveFx.PlayExpansiveShockwave(position, radius);
        }

        internal void Hide() => StopAllCoroutines();
    }

    /// <summary>
    /// A turning swing of the club that strikes every hostile close around the caster.
    /// </summary>
    internal sealed class ClubSpinRuntime : IDisposable
    {
        /// <summary>
        /// The spin keeps its constants on the runtime, and its range stays 3 m at every rank.
        /// </summary>
        internal const int RequiredRank = 2;
        internal const float StaminaCost = 20f;
        internal const double CooldownSeconds = 10d;
        internal const float Range = 3f;
        internal const float DamageMultiplier = 1f;
        internal const float Knockback = 12f;
        private readonly SwordPlayerSession _session;
        private double _availableAt;
        private bool _disposed;

        internal ClubSpinRuntime(SwordPlayerSession session)
        {
            _session = session;
        }

        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

        internal ClubSpinAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                if (_disposed || player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead()
                    || player.IsTeleporting() || player.IsStaggering())
                    return ClubSpinAvailability.InvalidState;
                // Same reporting order as the other arts: wrong weapon, then not learned, then
                // cooldown, then stamina.
                if (player.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Clubs)
                    return ClubSpinAvailability.WrongWeapon;
                if (_session.WeaponMastery.Rank(WeaponMasteryKind.Clubs) < RequiredRank)
                    return ClubSpinAvailability.NotLearned;
                if (Time.timeAsDouble < _availableAt) return ClubSpinAvailability.Cooldown;
                // Compared straight against the cost of 20, so 19.9 reports InsufficientStamina.
                return WeaponTalents.Available(player) < StaminaCost
                    ? ClubSpinAvailability.InsufficientStamina : ClubSpinAvailability.Ready;
            }
        }

        internal bool TryExecute(out ClubSpinAvailability result)
        {
            result = Availability;
            if (result != ClubSpinAvailability.Ready) return false;
            Player player = _session.Player;
            player.UseStamina(WeaponTalents.Cost(player, StaminaCost));
            _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(player, Skills.SkillType.Clubs, CooldownSeconds);
            _session.TrainWeapon(WeaponMasteryKind.Clubs, RequiredRank);
            Vector3 feet = player.transform.position;
            // The spin's visual plays only on this peer; no RPC is sent.
            MTSwordPlugin.Current?.ClubSpinVisual?.Show(feet, Range);
            HitData.DamageTypes damage = player.GetCurrentWeapon().GetDamage();
            // With a skill factor of 0.5, the scale is 0.6 + 0.2 = 0.8, or 80% of the weapon's
            // damage. It runs from 0.6 at factor 0 to 1.0 at factor 1.
            damage.Modify(DamageMultiplier * SkillScale(player));
            List<Character> characters = SwordQuery.All;
            for (int index = 0; index < characters.Count; index++)
            {
                Character target = characters[index];
                if (!ClubHostility.Hostile(player, target)) continue;
                // Offsets are taken from 1 m above the feet. A target's centre counts if it lies
                // within 2.5 m up or down of that point and within 3 m plus its radius on the
                // ground plane.
                Vector3 offset = target.GetCenterPoint() - (feet + Vector3.up);
                Vector3 flat = new Vector3(offset.x, 0f, offset.z);
                float reach = Range + target.GetRadius();
                if (flat.sqrMagnitude > reach * reach || Mathf.Abs(offset.y) > 2.5f) continue;
                // Every target takes a fixed stagger of 1.5, players included.
                HitData hit = new HitData { m_damage = damage.Clone(), m_point = target.GetCenterPoint(),
                    m_dir = flat.sqrMagnitude > 0.01f ? flat.normalized : player.transform.forward,
                    m_skill = Skills.SkillType.Clubs, m_pushForce = Knockback, m_staggerMultiplier = 1.5f };
                hit.SetAttacker(player);
                WeaponTalents.Hit(target, hit, false);
                target.Damage(hit);
                if (!player.IsOwner() || player.IsDead()) break;
            }
            return true;
        }

        /// <summary>
        /// Maps the club skill factor into a multiplier from 0.6 to 1.0.
        /// </summary>
        private static float SkillScale(Player player) => 0.6f + 0.4f * player.GetSkillFactor(Skills.SkillType.Clubs);

        /// <summary>
        /// Only the visual is stopped. Stamina and cooldown already spent stay spent.
        /// </summary>
        internal void Cancel()
        {
            MTSwordPlugin.Current?.ClubSpinVisual?.Hide();
        }

        public void Dispose()
        {
            // After this, Availability reports InvalidState, so the spin cannot run again.
            _disposed = true;
            Cancel();
        }
    }

    internal sealed class ClubSpinVisual : MonoBehaviour
    {
        internal void Show(Vector3 feet, float radius)
        {
            if (!SwordPresentationConfig.SlashEffects) return;
            ClubShockRing.Play(feet, radius);
        }

        internal void Hide() => StopAllCoroutines();
    }
}
