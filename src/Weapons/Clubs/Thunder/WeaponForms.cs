/*
 * Turns each ClubThunderRules profile into a club weapon art. When executed, the art optionally
 * plays a gesture, builds a ThunderCast and hands the matching effect to the player's
 * ThunderController, finishing at once while the controller runs the effect. Also defines the stun
 * and magnetized status effects, registered once through Jotunn. Three Harmony patches stop
 * stunned non-boss humanoids from starting attacks, forward the local owning player's damage to
 * its controller as a contact before Character.Damage runs, and apply the stun and a stagger in
 * RPC_Damage on the target's owner.
 */
using System.Collections;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs.Thunder
{
    internal static class ClubThunderCatalog
    {
        /// <summary>
        /// Built once, when the class is first used.
        /// </summary>
        internal static readonly WeaponArtDefinition[] All = Build();
        private static WeaponArtDefinition[] Build()
        {
            // One shared form per kind. A profile whose kind has no entry makes the lookup below
            // throw.
            System.Collections.Generic.Dictionary<ThunderKind,WeaponArtForm> forms = new System.Collections.Generic.Dictionary<ThunderKind, WeaponArtForm>
            {
                { ThunderKind.Rod, new RodForm() }, { ThunderKind.Cage, new CageForm() }, { ThunderKind.Faraday, new FaradayForm() },
                { ThunderKind.Clap, new ClapForm() }, { ThunderKind.Spark, new SparkForm() }
            };
            // One definition per profile, in profile order.
            WeaponArtDefinition[] result = new WeaponArtDefinition[ClubThunderRules.All.Length];
            for (int index = 0; index < result.Length; index++)
            {
                ThunderProfile profile = ClubThunderRules.All[index];
                // Only the profile fields and the form vary. Every other argument is the same for
                // all thunder arts.
                result[index] = new WeaponArtDefinition(profile.Id, profile.Id, Skills.SkillType.Clubs, WeaponMasteryKind.Clubs,
                    profile.Rank, profile.Cost, profile.Cooldown, profile.Damage, profile.Range, 120f, 25f, 2f,
                    new Color(0.45f, 0.8f, 1f), forms[profile.Kind], 1, true, false, profile.Duration,
                    -1, WeaponArtEquipment.MatchingSkill, WeaponArtRecovery.ModifiedCooldown, 0,
                    WeaponArtStrikeCharge.FullStaminaWithCooldown, WeaponArtUsageDuration.Fixed);
            }
            return result;
        }
    }
    internal abstract class ThunderForm : WeaponArtForm
    {
        internal override IEnumerator Execute(WeaponArtExecution execution)
        {
            // The gesture is skipped for silent executions and for forms that turn it off.
            if (Gesture && !execution.Silent) HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(execution.Player);
            // Add cancels any thunder effect the player already has running.
            ThunderController.For(execution.Player).Add(Create(new ThunderCast(execution)));
            // Ends the coroutine at once, and the effect lives on in the controller.
            yield break;
        }
        protected abstract ThunderEffect Create(ThunderCast cast);
        protected virtual bool Gesture { get { return true; } }
    }
    internal sealed class RodForm : ThunderForm { protected override ThunderEffect Create(ThunderCast c) { return new RodEffect(c); } }
    internal sealed class CageForm : ThunderForm { protected override ThunderEffect Create(ThunderCast c) { return new CageEffect(c); } }
    internal sealed class FaradayForm : ThunderForm
    {
        protected override bool Gesture { get { return false; } }
        protected override ThunderEffect Create(ThunderCast c) { return new FaradayEffect(c); }
    }
    internal sealed class ClapForm : ThunderForm { protected override ThunderEffect Create(ThunderCast c) { return new ClapEffect(c); } }
    internal sealed class SparkForm : ThunderForm { protected override ThunderEffect Create(ThunderCast c) { return new SparkEffect(c); } }
    /// <summary>Stuns only ordinary enemies; bosses retain their own control state.</summary>
    internal sealed class ThunderStun : StatusEffect
    {
        /// <summary>
        /// The same string is used as the status name in Register, which keeps Hash and the
        /// registration in step.
        /// </summary>
        internal static readonly int Hash = "PRIRONOR.Weapons.ThunderStun".GetStableHashCode();
        private static bool _registered;
        /// <summary>
        /// _registered is set only after both adds, so repeated calls register once.
        /// </summary>
        internal static void Register()
        {
            if (_registered) return;
            // Through m_ttl, the stun lasts 1.5 seconds and magnetized lasts 0.6 seconds.
            Add<ThunderStun>("PRIRONOR.Weapons.ThunderStun", "club_thunder_stun_name", "club_polar_cage", 1.5f);
            Add<ThunderMagnetized>("PRIRONOR.Weapons.Magnetized", "club_magnetized_name", "club_thunderclap", 0.6f);
            _registered = true;
        }
        private static void Add<T>(string name, string text, string icon, float seconds) where T : StatusEffect
        {
            // m_name gets the text key behind a fixed prefix, and the icon comes from IconService
            // by name.
            T status = ScriptableObject.CreateInstance<T>(); status.name = name; status.m_name = "$mtsword_" + text;
            status.m_ttl = seconds; status.m_icon = PRIRONOR.Foundation.Public.Icons.IconService.GetActionSprite(icon);
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(status, false));
        }
        /// <summary>
        /// Holds non-bosses in place, while bosses keep their speed and jump.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { if (m_character != null && !m_character.IsBoss()) speed = 0f; }
        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) { if (m_character != null && !m_character.IsBoss()) jump = Vector3.zero; }
    }
    /// <summary>
    /// Has no behaviour overrides here. Hash comes from the same name given in Register.
    /// </summary>
    internal sealed class ThunderMagnetized : StatusEffect { internal static readonly int Hash = "PRIRONOR.Weapons.Magnetized".GetStableHashCode(); }
    /// <summary>
    /// For stunned non-bosses, the prefix sets the result to false and returns false, so the attack
    /// never starts. Otherwise the original runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class ThunderAttackPatch { private static bool Prefix(Humanoid __instance, ref bool __result) { if (!__instance.IsBoss() && (__instance.GetSEMan()?.HaveStatusEffect(ThunderStun.Hash) ?? false)) { __result = false; return false; } return true; } }
    /// <summary>The authoritative pre-resistance staff contact point.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
    internal static class ThunderContactPatch { private static void Prefix(Character __instance, HitData hit, bool __runOriginal) { if (!__runOriginal || hit == null || hit.GetTotalDamage() <= 0f || !ThunderDamage.DetonatesRod) return; Character attacker = hit.GetAttacker(); if (attacker != null && attacker == Player.m_localPlayer && attacker.IsOwner()) ThunderController.Find(attacker)?.Contact(__instance, hit); } }
    /// <summary>
    /// Runs after the damage RPC, on the client that received it.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ThunderDamagePatch
    {
        private static void Postfix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Acts only if the original ran and the hit carries the stun hash, and only on a
            // living non-boss this client owns.
            if (!__runOriginal || hit == null || hit.m_statusEffectHash != ThunderStun.Hash || !__instance.IsOwner() || __instance.IsDead() || __instance.IsBoss()) return;
            __instance.GetSEMan()?.AddStatusEffect(ThunderStun.Hash, true);
            // Staggers the target along the hit direction.
            __instance.Stagger(hit.m_dir);
        }
    }
}
