/*
 * Hooks the game's melee attacks, damage, deaths and blocks to drive the sword session for the
 * local player. The swing patch binds the session before the attack and opens sword swings or
 * marks prepared axe and spear moves. After a successful attack it runs each technique's swing
 * hook. The damage patch applies talents and session bonuses in a fixed order and trains styles
 * and weapon mastery. The kill patch pays each death once, and the block patch hands the pre-block
 * damage and a perfect-block flag to the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Diagnostics;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Utilities;
using PRIRONOR.Weapons.Techniques.Runtime;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Progression
{
    /// <summary>
    /// Runs the same prefix and finalizer around both the melee attack and the area attack.
    /// </summary>
    [HarmonyPatch]
    internal static class SwordSwingPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
            yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
        }

        private static readonly int BindSection = PerfProbe.Register("SwordSwing.Bind");
        private static readonly int SwingSection = PerfProbe.Register("SwordSwing.Swing");

        /// <summary>
        /// Accessors for the attack's private attacker and weapon fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Actor =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        /// <summary>
        /// Carries what the prefix learned over to the finalizer; the default value has a null
        /// Session, which tells the finalizer to do nothing.
        /// </summary>
        private readonly struct AttackScope
        {
            internal readonly SwordPlayerSession Session;
            /// <summary>
            /// Nonzero only for sword swings, where it is the handle that Swing returned and that
            /// FinishSwing must receive.
            /// </summary>
            internal readonly int Token;
            internal readonly bool IsAxeCleaveSwing;
            internal readonly bool IsSpearLungeSwing;
            internal readonly bool IsKnifeDanceSwing;

            internal AttackScope(
                SwordPlayerSession session,
                int token,
                bool isAxeCleaveSwing,
                bool isSpearLungeSwing,
                bool isKnifeDanceSwing)
            {
                Session = session;
                Token = token;
                IsAxeCleaveSwing = isAxeCleaveSwing;
                IsSpearLungeSwing = isSpearLungeSwing;
                IsKnifeDanceSwing = isKnifeDanceSwing;
            }
        }

        private static void Prefix(Attack __instance, bool __runOriginal, out AttackScope __state)
        {
            __state = default(AttackScope);
            Player player = Actor(__instance) as Player;
            ItemDrop.ItemData item = Weapon(__instance);
            MTSwordPlugin plugin = MTSwordPlugin.Current;
            // __runOriginal is false when an earlier prefix skipped the attack, so no swing is
            // opened for an attack that will not run.
            if (!__runOriginal || plugin == null || player == null || player != Player.m_localPlayer ||
                !player.IsOwner() || player.IsDead() || item?.m_shared == null) return;
            Skills.SkillType skill = item.m_shared.m_skillType;
            // Bows, fists and every other skill leave the state empty and get no swing hooks.
            if (skill != Skills.SkillType.Swords &&
                skill != Skills.SkillType.Axes &&
                skill != Skills.SkillType.Spears &&
                skill != Skills.SkillType.Knives &&
                skill != Skills.SkillType.Clubs &&
                skill != Skills.SkillType.Polearms) return;
            PerfProbe.Scope bindProbe = PerfProbe.Begin(BindSection);
            plugin.Bind(player);
            PerfProbe.End(bindProbe);
            SwordPlayerSession session = plugin.Session;
            if (session == null) return;
            // Only polearms open a coating attack, but the finalizer closes the coating for every
            // scope that has a session.
            if (skill == Skills.SkillType.Polearms) session.PreparedWeaponAttacks.BeginCoatingAttack();
            // Non-sword melee gets a scope with token 0, so the finalizer still runs its hooks but
            // skips FinishSwing.
            if (skill != Skills.SkillType.Swords) __state = new AttackScope(session, 0, false, false, false);
            if (skill == Skills.SkillType.Axes)
            {
                // The cleave flag is taken now, before the attack runs, so the finalizer can tell
                // this was the prepared swing.
                if (session.AxeCleave.IsPrepared)
                {
                    __state = new AttackScope(session, 0, true, false, false);
                }

                return;
            }

            if (skill == Skills.SkillType.Spears)
            {
                if (session.SpearLunge.IsPrepared)
                {
                    __state = new AttackScope(session, 0, false, true, false);
                }

                return;
            }

            if (skill == Skills.SkillType.Knives)
            {
                // Knives need only the plain scope; the knife dance is advanced after the swing,
                // keyed on the skill.
                return;
            }

            if (skill != Skills.SkillType.Swords) return;
            PerfProbe.Scope swingProbe = PerfProbe.Begin(SwingSection);
            // The probe is closed in finally, so a throwing Swing does not leave it open.
            try { __state = new AttackScope(session, session.Swing(), false, false, false); }
            finally { PerfProbe.End(swingProbe); }
        }

        private static Exception Finalizer(AttackScope __state, Exception __exception)
        {
            // Returning __exception unchanged lets Harmony rethrow it; this finalizer never
            // swallows errors.
            if (__state.Session == null) return __exception;
            // Cleanup runs even when the attack threw, so an open coating or sword swing is closed
            // either way.
            __state.Session.PreparedWeaponAttacks.EndCoatingAttack();
            if (__state.Token != 0) __state.Session.FinishSwing(__state.Token);
            if (__exception == null)
            {
                BerserkerEffect.OnSwing(__state.Session.Player);
                Player player = __state.Session.Player;
                // The skill is read again from the equipped weapon, falling back to None, rather
                // than carried over from the prefix.
                Skills.SkillType skill = player?.GetCurrentWeapon()?.m_shared?.m_skillType ?? Skills.SkillType.None;
                // With the EarthWake talent, a club swing sends the club pressure effect from the
                // player's center along their facing.
                if (skill == Skills.SkillType.Clubs && WeaponTalentProvider.Instance.For(player, 2).EarthWake)
                    WeaponArtVfxRpc.Send(WeaponArtVfxRpc.Shape.ClubPressure, player.GetCenterPoint(),
                        player.transform.forward, 3.5f);
                if (PowerSlash.Active(__state.Session, skill))
                    PRIRONOR.Weapons.Presentation.AtgeirCoatingRelease.Send(player,
                        PRIRONOR.Weapons.Presentation.AtgeirCoatingRelease.SlashFor(skill));
                __state.Session.PreparedWeaponAttacks.OnSwing();
                __state.Session.WeaponArts.OnSwing();
                if (skill == Skills.SkillType.Knives)
                    __state.Session.KnifeDance.Swing();
                if (skill == Skills.SkillType.Spears)
                    __state.Session.SpearProjection.OnMelee();
                // These flags come from the prefix, so only a swing that started with the move
                // prepared consumes it.
                if (__state.IsAxeCleaveSwing)
                    __state.Session.AxeCleave.OnSwing();
                if (__state.IsSpearLungeSwing)
                    __state.Session.SpearLunge.OnSwing();
                // Techniques run last, after every weapon-specific hook.
                __state.Session.Techniques.OnSwing();
            }

            return __exception;
        }
    }

    /// <summary>
    /// Applies to every damaged character; the checks below limit changes to hits dealt by the
    /// local player.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class SwordContactPatch
    {
        private static void Prefix(Character __instance, HitData hit,
            out KnifePressureContacts.ContactScope __state)
        {
            // Begin fills the state that the finalizer passes back to End, even when Damage
            // throws.
            KnifePressureContacts.Begin(__instance, hit, out __state);
            KnifeDanceAuraNetwork.Hit(__instance, hit);
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && localPlayer.IsOwner() && hit != null &&
                hit.GetAttacker() == localPlayer && hit.m_skill == Skills.SkillType.Clubs &&
                BaseAI.IsEnemy(localPlayer, __instance) &&
                WeaponTalentProvider.Instance.For(localPlayer, 2).EarthWake)
            {
                // EarthWake raises club damage by 15% and push force by 30%, before the bonuses in
                // ComposeContact.
                hit.m_damage.Modify(1.15f);
                hit.m_pushForce *= 1.3f;
            }
            if (localPlayer != null && localPlayer.IsOwner() && hit != null &&
                hit.GetAttacker() == localPlayer && hit.m_skill == Skills.SkillType.Axes &&
                BaseAI.IsEnemy(localPlayer, __instance))
            {
                // Axe talents: bleed adds the rending status to the target, and double strike
                // schedules a follow-up based on this hit.
                if (WeaponTalentProvider.Instance.For(localPlayer, 1).AxeBleed)
                    __instance.GetSEMan()?.AddStatusEffect(RendingEffect.Hash, true, 0, 0f, -1);
                if (WeaponTalentProvider.Instance.For(localPlayer, 1).AxeDoubleStrike)
                    AxeDoubleStrikePassive.Schedule(localPlayer, __instance, hit);
            }

            // Knife critical runs after ComposeContact, so it sees the damage with every session
            // bonus already applied.
            ComposeContact(__instance, hit);
            if (localPlayer != null && localPlayer.IsOwner())
                MTSwordPlugin.Current?.Session?.KnifeCritical.Apply(localPlayer, __instance, hit);
        }

        private static Exception Finalizer(HitData hit,
            KnifePressureContacts.ContactScope __state, Exception __exception)
        {
            return KnifePressureContacts.End(hit, __state, __exception);
        }

        private static void ComposeContact(Character __instance, HitData hit)
        {
            // Hits classified as derived get no bonuses or training here.
            if (BasicAttackClassification.IsDerived(hit)) return;

            MTSwordPlugin plugin = MTSwordPlugin.Current;
            Player localPlayer = Player.m_localPlayer;
            // Only damaging hits by the local player on living, untamed, non-player enemies
            // continue.
            if (plugin == null || localPlayer == null || hit == null ||
                hit.GetAttacker() != localPlayer || hit.GetTotalDamage() <= 0f ||
                __instance.IsPlayer() || __instance.IsTamed() || __instance.IsDead() ||
                !BaseAI.IsEnemy(localPlayer, __instance)) return;

            // Unarmed passes SupportedWeapon but is turned away here; bows and crossbows continue
            // but skip the melee-only bonuses below.
            if (!SupportedWeapon(hit.m_skill) || hit.m_skill == Skills.SkillType.Unarmed) return;

            plugin.Bind(localPlayer);
            SwordPlayerSession session = plugin.Session;
            if (hit.m_skill == Skills.SkillType.Swords)
                session?.Flow?.OnSwordHit(localPlayer, __instance);
            if (session == null) return;
            if (session.Techniques.UsableWith("wind_thrust", localPlayer.GetCurrentWeapon()))
                session.Techniques.RenewWindThrust();
            session.PreparedWeaponAttacks.ApplyCoating(__instance, hit);
            session.MasteryArts.OnHit(__instance, hit);
            // Berserker, guard break and counter each multiply damage in turn, so they stack:
            // berserker together with guard break gives 1.3 * 1.2 = 1.56 times the damage.
            if (hit.m_skill != Skills.SkillType.Bows &&
                hit.m_skill != Skills.SkillType.Crossbows &&
                localPlayer.GetSEMan().HaveStatusEffect(BerserkerEffect.Hash))
                hit.m_damage.Modify(1.3f);

            if (hit.m_skill != Skills.SkillType.Bows &&
                hit.m_skill != Skills.SkillType.Crossbows &&
                session.GuardBreakUntil > Time.timeAsDouble)
            {
                // Guard break is spent by the first qualifying hit. That hit cannot be blocked,
                // staggers three times as hard and deals 20% more.
                session.GuardBreakUntil = 0;
                hit.m_blockable = false;
                hit.m_staggerMultiplier *= 3f;
                hit.m_damage.Modify(1.2f);
            }

            // The hash is captured before the counter or MartialPostureEffect.Compose may change it,
            // so marker detection sees the incoming value.
            int statusHash = hit.m_statusEffectHash;
            if (hit.m_skill != Skills.SkillType.Bows &&
                hit.m_skill != Skills.SkillType.Crossbows &&
                session.ConsumeCounter())
            {
                hit.m_damage.Modify(1f + SwordCombatRules.WaterCounterBonus(
                    session.Progress.RankFor(SwordStyle.Water)));
                // A counter hit raises damage by the Water counter bonus for the current Water
                // rank and trains the Water style by 6.
                session.Train(SwordStyle.Water, 6);
                string kind = session.Flow?.ConsumeCounterKind();
                if (kind != null)
                {
                    // A named counter kind sets the stagger multiplier to at least 2;
                    // "bleeding_edge" also replaces the status effect with rending.
                    hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 2f);
                    if (kind == "bleeding_edge") hit.m_statusEffectHash = RendingEffect.Hash;
                    SwordWaveVfxRpc.Send(localPlayer, -2, hit.m_point, localPlayer.transform.forward,
                        1f, 24f, 1f, kind);
                }
            }

            MartialPostureEffect.Compose(localPlayer, hit);
            // Technique marker hits get only the empowered multiplier with no attack bonus. They
            // then return before mastery training and the sword and North bonuses.
            if (statusHash == SwordWaveRuntime.HitMarker || statusHash == RendingEffect.Hash ||
                statusHash == BowRetreatRuntime.HitMarker || statusHash == BowPiercingRuntime.HitMarker ||
                statusHash == BowGodRuntime.HitMarker || statusHash == BowBindRuntime.HitMarker ||
                statusHash == BowRainRuntime.HitMarker || statusHash == BowEagleRuntime.HitMarker ||
                statusHash == SpearLungeRuntime.HitMarker ||
                statusHash == KnifeDanceRuntime.HitMarker)
            {
                bool markerEmpowered = plugin.Empowerment != null && plugin.Empowerment.IsActive(localPlayer.GetPlayerID());
                hit.m_damage.Modify(SwordCombatRules.EmpoweredMultiplier(0f, markerEmpowered));
                return;
            }

            WeaponMasteryKind weaponKind;
            // Sword hits have no mastery kind and skip this. Other weapons train by HitExperience,
            // where the distance matters only for bows.
            if (WeaponMasterySkillMap.TryGetKind(hit.m_skill, out weaponKind))
            {
                float distance = (localPlayer.transform.position - __instance.transform.position).magnitude;
                session.TrainWeapon(weaponKind,
                    WeaponMasteryRules.HitExperience(weaponKind, __instance.IsStaggering(), distance));
            }

            // Additive bonus gathered from the sword and North rules, then applied once through
            // the empowered multiplier.
            float attackBonus = 0;

            if (hit.m_skill == Skills.SkillType.Swords)
            {
                session.Contact();
                // A hit counts as first blood while the session still holds its first-hit flag, or
                // when the target is at 99.9% of full health or more.
                bool firstBlood = session.ConsumeFirstHit() ||
                    __instance.GetHealth() >= __instance.GetMaxHealth() * 0.999f;
                // Subtracting 1 turns the multiplier into an additive part, so a multiplier of
                // 1.25 adds 0.25.
                attackBonus += SwordCombatRules.DamageMultiplier(
                    session.Progress.Rank, firstBlood, localPlayer.IsRunning()) - 1f;
            }

            // The vector points from the target to the player. A dot product below -0.5 with the
            // target's facing means the player is more than 120 degrees off the target's front. A
            // near-zero vector counts as no backstab.
            Vector3 toTarget = localPlayer.transform.position - __instance.transform.position;
            bool backstab = toTarget.sqrMagnitude > 1e-3f &&
                Vector3.Dot(__instance.transform.forward, toTarget.normalized) < -0.5f;
            int northRank = session.Progress.RankFor(SwordStyle.North);
            // The North backstab bonus is added to every hit that reaches this point, whatever the
            // backstab test above decided.
            hit.m_backstabBonus += SwordCombatRules.NorthBackstabBonus(northRank);
            if (__instance.IsStaggering()) attackBonus += SwordCombatRules.StaggeredBonus(northRank);
            bool empowered = plugin.Empowerment != null && plugin.Empowerment.IsActive(localPlayer.GetPlayerID());
            hit.m_damage.Modify(SwordCombatRules.EmpoweredMultiplier(attackBonus, empowered));
            // North trains by 3 for a backstab or by 2 for hitting a staggering target, never
            // both.
            if (backstab || __instance.IsStaggering())
                session.Train(SwordStyle.North, backstab ? 3 : 2);
        }

        private static bool SupportedWeapon(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Swords || skill == Skills.SkillType.Axes ||
                skill == Skills.SkillType.Clubs || skill == Skills.SkillType.Knives ||
                skill == Skills.SkillType.Spears ||
                skill == Skills.SkillType.Polearms || skill == Skills.SkillType.Bows ||
                skill == Skills.SkillType.Crossbows || skill == Skills.SkillType.Unarmed;
        }
    }

    /// <summary>
    /// Pays kill rewards when a character dies and its last hit came from the local player.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class SwordKillPatch
    {
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        /// <summary>
        /// Remembers characters already paid, so a repeated OnDeath on the same character pays
        /// nothing; entries go away along with the character.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, KillReceipt> Paid =
            new ConditionalWeakTable<Character, KillReceipt>();

        private sealed class KillReceipt
        {
        }

        private static void Prefix(Character __instance)
        {
            MTSwordPlugin plugin = MTSwordPlugin.Current;
            Player localPlayer = Player.m_localPlayer;
            HitData hit = LastHit(__instance);
            if (plugin == null || localPlayer == null || hit == null ||
                hit.GetAttacker() != localPlayer || __instance.IsPlayer() ||
                __instance.IsTamed() || !BaseAI.IsEnemy(localPlayer, __instance) ||
                Paid.TryGetValue(__instance, out _)) return;

            // Unarmed kills count only while FistRuntime reports fists equipped.
            if (hit.m_skill == Skills.SkillType.Unarmed &&
                !FistRuntime.Equipped(localPlayer)) return;
            WeaponMasteryKind weaponKind;
            // Sword kills pass without a mastery kind; any other skill must map to one, or the
            // kill is ignored.
            if (hit.m_skill != Skills.SkillType.Swords &&
                !WeaponMasterySkillMap.TryGetKind(hit.m_skill, out weaponKind)) return;
            // The receipt is stored before the session calls, so it is already in place if Kill
            // throws.
            Paid.Add(__instance, new KillReceipt());
            plugin.Bind(localPlayer);
            plugin.Session?.Kill(__instance, hit.m_skill);
            plugin.Session?.OutnumberedKill(__instance, hit.m_skill);
        }
    }

    /// <summary>Captures the original damage at the game's vanilla block boundary.</summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class WaterTrainingPatch
    {
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        /// <summary>
        /// Read once, by reflection from the static field, when the class initialises.
        /// </summary>
        private static readonly float PerfectInterval =
            Convert.ToSingle(AccessTools.Field(typeof(Humanoid), "m_perfectBlockInterval").GetValue(null));
        /// <summary>
        /// Damage as it arrived, before blocking reduces it. A single static field is shared by all
        /// block calls, so it holds the most recent hit and keeps the earlier value when hit is
        /// null.
        /// </summary>
        private static HitData.DamageTypes s_original;

        private static void Prefix(Humanoid __instance, HitData hit, out bool __state)
        {
            if (hit != null) s_original = hit.m_damage;
            // A perfect block is a block by the local player whose timer is at least 0 and below
            // the perfect interval.
            __state = __instance == Player.m_localPlayer && BlockTimer(__instance) >= 0f &&
                BlockTimer(__instance) < PerfectInterval;
        }

        private static void Postfix(Humanoid __instance, HitData hit,
            Character attacker, bool __result, bool __state)
        {
            Player player = __instance as Player;
            MTSwordPlugin plugin = MTSwordPlugin.Current;
            // Only a successful block of a hostile, untamed attacker reaches the session.
            if (!__result || plugin == null || player == null || player != Player.m_localPlayer ||
                attacker == null || attacker.IsTamed() || !BaseAI.IsEnemy(player, attacker)) return;
            plugin.Bind(player);
            plugin.Session?.Block(__state, hit, attacker, s_original);
        }
    }
}
