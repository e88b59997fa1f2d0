/*
 * Harmony postfixes that start weapon-trail and echo effects for the local player. The StartAttack
 * postfix runs only after a successful attack by the local owning player with an active session.
 * Knives and spears may send a melee echo, tint the knife trail and begin a native trail. Other
 * weapons either record coating state or begin trail 0 when the mill attack is prepared. TrailOn
 * and TrailOff animation events start and stop any AtgeirBladeWake on the animated character, and
 * Game.Start registers the trail.
 */
using System;
using HarmonyLib;

namespace PRIRONOR.Weapons.Presentation {
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class AtgeirNativeTrailAttack {
        private static void Postfix(Humanoid __instance, bool __result, bool secondaryAttack) {
            // Failed attacks, remote players and non-owners leave all session state untouched.
            if (!__result || __instance != Player.m_localPlayer || !__instance.IsOwner()) return;
            var session = Kernel.MTSwordPlugin.Current?.Session;
            if (session == null || session.Player != __instance) return;
            var skill = __instance.GetCurrentWeapon()?.m_shared?.m_skillType;
            if (skill == Skills.SkillType.Unarmed) return;
            if (skill == Skills.SkillType.Knives || skill == Skills.SkillType.Spears) {
                // Any one of these prepared, running or open states counts as a shadow attack,
                // which decides both the knife tint and whether a trail begins.
                bool shadow = session.KnifeDance.IsActive || session.PreparedWeaponAttacks.Pending.Count > 0
                    || session.WeaponArts.PreparedId != null || session.WeaponArts.RunningId != null
                    || session.SpearProjection.PreparedId != null
                    || session.MasteryArts.IsOpen(MasteryArts.MasteryWindow.ShadowStrike);
                int spearKind = Spears.SpearProjectionRules.Kind(session.SpearProjection.PreparedId);
                string echoId = skill == Skills.SkillType.Spears ? "spear_echo" : "knife_echo";
                var echoArt = WeaponArts.EchoArtCatalog.Find(echoId);
                // An echo fires when the echo art is prepared, or for a primary spear attack whose
                // projection kind is 0 or 1.
                if (session.PreparedWeaponAttacks.IsPrepared(echoId)
                    || (skill == Skills.SkillType.Spears && spearKind >= 0 && spearKind < 2 && !secondaryAttack)) {
                    float cost = WeaponArts.EchoArtCatalog.StrikeCost(echoArt);
                    // Knives are excluded here, so this branch only ever sends for spears. The
                    // count comes from the echo rules when the echo is prepared, otherwise 1.
                    if (__instance.HaveStamina(cost) && skill != Skills.SkillType.Knives)
                        MeleeArtEcho.Send(__instance, session.PreparedWeaponAttacks.IsPrepared(echoId)
                            ? WeaponArts.AttackEchoRules.Count(echoId)
                            : 1);
                }
                if (skill == Skills.SkillType.Knives) KnifeTrailTint.Set(__instance, shadow);
                // Kind example: knives give 4; a spear with kind -1 gives 5; a spear with kind 2
                // gives 6 + 2 = 8.
                if (shadow) AtgeirNativeTrail.Begin(__instance,
                    skill == Skills.SkillType.Knives ? 4 : spearKind < 0 ? 5 : 6 + spearKind);
                return;
            }
            // Only the first pending prepared attack is checked; with nothing pending the kind is
            // 0.
            int atgeirKind = session.PreparedWeaponAttacks.Pending.Count > 0
                ? Polearms.AtgeirCoatingRules.Kind(session.PreparedWeaponAttacks.Pending[0]) : 0;
            // A coated attack records which button started it and skips the mill trail.
            if (atgeirKind > 0) {
                session.PreparedWeaponAttacks.CoatingSecondary = secondaryAttack;
                return;
            }
            // Every skill other than unarmed, knives and spears reaches this point.
            if (!session.PreparedWeaponAttacks.IsPrepared("atgeir_mill")) return;
            AtgeirNativeTrail.Begin(__instance, 0);
        }
    }

    internal static class AtgeirNativeTrailAnimation {
        /// <summary>
        /// Reads the private m_character field of the animation event component.
        /// </summary>
        internal static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Actor =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.TrailOn))]
    internal static class AtgeirBladeWakeStart {
        private static void Postfix(CharacterAnimEvent __instance) {
            // Does nothing when the character or its AtgeirBladeWake component is absent.
            AtgeirNativeTrailAnimation.Actor(__instance)?.GetComponent<AtgeirBladeWake>()?.Begin();
        }
    }
    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.TrailOff))]
    internal static class AtgeirBladeWakeStop {
        private static void Postfix(CharacterAnimEvent __instance) {
            AtgeirNativeTrailAnimation.Actor(__instance)?.GetComponent<AtgeirBladeWake>()?.End();
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class AtgeirNativeTrailRegistration {
        private static void Postfix() { AtgeirNativeTrail.Register(); }
    }
}
