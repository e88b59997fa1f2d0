/*
 * Maps summoning spell ids to handlers that spawn tamed creatures in front of the player. Most ids
 * share Summon, which reads a SupportSummonProfile for the spell and hands it to Spawn. Two ids
 * first play an extra effect, the guide light calls MagicGuideWispExecutor, and the skeleton spell
 * has its own handler. Spawn applies Summoning talents, checks the shared summon slot limit
 * against the player's Summoning rank, then creates each creature with visuals, a timed lifetime,
 * a networked size flag, tamed state and, for mounts, a saddle.
 */
using System;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal static class SupportSummons
    {
        internal static void Register()
        {
            SpellEffectRegistry.Register("espiritu_guia", GuideLight);
            SpellEffectRegistry.Register("invocar_lobo", Summon);
            SpellEffectRegistry.Register("espiritus_fuego", Summon);
            SpellEffectRegistry.Register("invocar_bestia", Summon);
            SpellEffectRegistry.Register("invocar_asksvin", Summon);
            SpellEffectRegistry.Register("invocar_alce", Summon);
            // Plays the callout sound at the player and then runs the shared summon path, so a
            // failed summon still plays the sound.
            SpellEffectRegistry.Register("llamada_enjambre", (player, spell, context) =>
            {
                MagicFx.Visual("sfx_HiveQueen_callout", player.transform.position);
                return Summon(player, spell, context);
            });
            SpellEffectRegistry.Register("raiz_guardiana", (player, spell, context) =>
            {
                // The root spawn effect is placed at the aim point, up to 40 units away, although
                // Spawn places creatures in front of the player.
                MagicFx.Visual("fx_gdking_rootspawn", MagicFx.AimPoint(player, 40f));
                return Summon(player, spell, context);
            });
            SpellEffectRegistry.Register("invocar_golem", Summon);
            SpellEffectRegistry.Register("invocar_draken", Summon);
            SpellEffectRegistry.Register("invocar_dragon", Summon);
            SpellEffectRegistry.Register("invocar_esqueletos", SupportSkeletonLegion.Cast);
        }

        private static SpellOutcome GuideLight(Player player, MagicSpellDefinition spell,
            MagicCastContext context)
        {
            // The guide light counts as Useful only when the wisp executor reports success for the
            // 300 value; a missing player fails at once.
            return player == null
                ? SpellOutcome.Failed
                : MagicGuideWispExecutor.TryApply(player, 300f) ? SpellOutcome.Useful : SpellOutcome.Failed;
        }

        private static SpellOutcome Summon(Player player, MagicSpellDefinition spell,
            MagicCastContext context)
        {
            SupportSummonProfile profile = SupportSpellRules.Summon(spell.Id);
            // Saddled summons ignore the profile's seconds and get a fixed 45 seconds, which Spawn
            // also leaves unscaled by talents.
            return Spawn(player, profile.Prefab, profile.Count, profile.Saddle ? 45f : profile.Seconds,
                profile.Big, profile.Scale, profile.Level, profile.Saddle);
        }

        private static SpellOutcome Spawn(Player player, string prefabName, int count,
            float seconds, bool big = false, float scale = 1f, int level = 1, bool saddle = false)
        {
            if (player == null) return SpellOutcome.Failed;
            MagicTalentModifiers modifiers = MagicTalentProvider.Instance.For(player,
                Definitions.MagicSchool.Summoning);
            // The Summoning talent Duration multiplier lengthens or shortens every non-mount
            // summon.
            if (!saddle) seconds *= modifiers.Duration;
            if (MagicFx.Prefab(prefabName) == null)
            {
                // A missing prefab stops the cast with a centered message before any slots are
                // checked or mounts dismissed.
                player.Message(MessageHud.MessageType.Center, Tr.Get("summon_unavailable"), 0, null);
                return SpellOutcome.Failed;
            }
            // Casting a mount first dismisses the player's existing mounts, before the slot count,
            // so they do not count against the limit.
            if (saddle) SupportSummonMount.DismissAll(player);
            int slots = SupportSummonCensus.SharedSlots(player);
            int schoolRank = Progression.MagicProgressionRuntime.GetRank(player,
                Definitions.MagicSchool.Summoning);
            // CanSummon weighs the slots already in use, the new count and whether the summons are
            // big against the rank's limit; on refusal the limit is shown in the message.
            if (!SupportParityRules.CanSummon(slots, count, big, schoolRank))
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Tr.Format("summon_limit", SupportParityRules.SummonLimit(schoolRank)), 0, null);
                return SpellOutcome.Failed;
            }
            GameObject prefab = MagicFx.Prefab(prefabName);
            if (prefab == null) return SpellOutcome.Failed;
            bool summoned = false;
            for (int i = 0; i < count; i++)
            {
                // Summons sit 2.5 units ahead, scaled by the Range talent, and spread 1.5 units
                // apart sideways; with count 3 the side offsets are -1.5, 0 and +1.5.
                var position = player.transform.position
                    + player.transform.forward * (2.5f * modifiers.Range)
                    + player.transform.right * (i - (count - 1) / 2f) * 1.5f;
                if (saddle)
                {
                    // Mount beside the player, never inside the character controller.
                    position = player.transform.position
                        + player.transform.right * 3f + player.transform.forward * 1f;
                    if (ZoneSystem.instance != null
                        && ZoneSystem.instance.GetGroundHeight(position, out float ground))
                    {
                        position.y = ground;
                    }
                }
                // Only the Surtling prefab gets an orange tint; every other summon uses the arcane
                // color.
                var color = prefabName == "Surtling"
                    ? new Color(1f, 0.5f, 0.12f) : SummoningVisual.Arcane;
                SummoningVisual.Circle(position, big ? 2.6f : 1.5f, color, 2.2f);
                SummoningVisual.Appear(position, big ? 2.5f : 1.5f, color);
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position,
                    player.transform.rotation);
                // A failed instantiate skips this creature but keeps trying the rest of the count.
                if (instance == null) continue;
                if (scale != 1f) instance.transform.localScale *= scale;
                // The lifetime is tied to the caster's player id and the final seconds, so the
                // summon is removed when it expires.
                SupportSummonLifetime.Set(instance, seconds, player.GetPlayerID());
                ZNetView view = instance.GetComponent<ZNetView>();
                // The big flag is stored on the networked object so other clients and later loads
                // can read it.
                if (view != null && view.IsValid())
                    view.GetZDO().Set("mt_big", big);
                summoned = true;
                var summon = instance.GetComponent<Character>();
                if (summon != null)
                {
                    // The level is set only above 1, leaving the prefab's default level otherwise.
                    if (level > 1) summon.SetLevel(level);
                    summon.SetTamed(true);
                    MagicTalentSummon.Apply(player, summon, saddle);
                }
                if (saddle) SupportSummonMount.Saddle(instance, player);
                var departing = instance;
                // A parting circle plays about 0.3 seconds before expiry, but never sooner than
                // 0.5 seconds after the summon; it is skipped if the object is gone or the
                // creature has died.
                MagicScheduler.After(Mathf.Max(0.5f, seconds - 0.3f), () =>
                {
                    if (departing == null || (summon != null && summon.IsDead())) return;
                    SummoningVisual.Circle(departing.transform.position, big ? 2.6f : 1.5f,
                        color, 1.4f);
                    SummoningVisual.Appear(departing.transform.position, big ? 2.5f : 1.5f, color);
                });
            }
            return summoned ? SpellOutcome.Useful : SpellOutcome.Failed;
        }
    }
}
