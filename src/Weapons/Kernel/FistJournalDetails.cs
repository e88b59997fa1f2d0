/*
 * Builds the numeric detail text for fist and rhythm powers in the combat journal, plus a revision
 * number that tells the catalog when that text must be rebuilt. Describe appends a requirement
 * line, a usage line and a power-specific line to the prose it receives. It takes rank from the
 * session's fist progress and values from FistRules, the bastion rules and the tactical art
 * catalog. All text goes through translated templates formatted in the current culture.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Fists;
using PRIRONOR.Weapons.Localization;
using PRIRONOR.Weapons.Tactical;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Kernel
{
    internal static class FistJournalDetails
    {
        internal static bool Supports(string id) { return FistPowerUsage.Supports(id); }

        internal static int Revision(SwordPlayerSession session)
        {
            // Without a player there is nothing to describe, so the revision is 0.
            if (session?.Player == null) return 0;
            WeaponTalentModifiers talents = FistPowerUsage.Talents(session);
            // Folds in fist rank, unarmed skill, max health (which sets bastion capacity) and each
            // talent modifier, multiplying by 37 at each step, so a change in any of them alters
            // the revision.
            return (((((((session.Fists.Rank * 37) +
                session.Player.GetSkillFactor(Skills.SkillType.Unarmed).GetHashCode()) * 37 +
                session.Player.GetMaxHealth().GetHashCode()) * 37 + talents.Cost.GetHashCode()) * 37 +
                talents.Cooldown.GetHashCode()) * 37 + talents.Charges) * 37 +
                talents.Equipped.GetHashCode()) * 37 + talents.Duration.GetHashCode();
        }

        internal static string Describe(string id, string prose, ActionUsage usage, SwordPlayerSession session)
        {
            // Unsupported ids, a missing usage or a missing player return the prose untouched,
            // which lets the catalog chain this call with the other weapons' Describe.
            if (!Supports(id) || usage == null || session?.Player == null) return prose;
            int rank = session.Fists.Rank;
            // Unarmed skill becomes a scale that, multiplied by the rank's damage scale, sizes the
            // damage figures in Specific.
            float skill = FistRules.SkillScale(session.Player.GetSkillFactor(Skills.SkillType.Unarmed));
            string result = prose + "\n\n" + Format("fist_values_requirement", RequiredRank(id), rank) + "\n";
            // Bastion and rhythm return early with the active-usage layout. Bastion's last value
            // is a fixed 30, while rhythm's comes from its tactical art cooldown.
            if (id == "fist_bastion") return result + Format("fist_values_active",
                usage.ResourceCost, usage.DurationSeconds, usage.CooldownSeconds, 30f) + "\n" + Bastion(session, rank);
            if (id == "fist_rhythm") return result + Format("fist_values_active",
                usage.ResourceCost, usage.DurationSeconds, usage.CooldownSeconds, TacticalArtCatalog.Find(id).Cooldown) + "\n" +
                Format("fist_values_rhythm", 1.5f);
            FistDefinition fist;
            FistRules.TryGet(id, out fist);
            float cooldown = FistRules.Cooldown(fist, rank);
            // Flurry casts use the active layout with the rank-based cooldown, followed by the
            // stack summary.
            if (fist.Cast == FistCast.Flurry) return result + Format("fist_values_active",
                usage.ResourceCost, usage.DurationSeconds, usage.CooldownSeconds, cooldown) + "\n" + Flurry(rank);
            // Cadence also shows its base cost multiplied by the talent cost modifier; other
            // prepared powers use the plain prepared template.
            result += id == "fist_cadence"
                ? Format("fist_values_cadence_usage", usage.ResourceCost, fist.Cost * FistPowerUsage.Talents(session).Cost, usage.Attacks, usage.PreparationSeconds, usage.CooldownSeconds, cooldown)
                : Format("fist_values_prepared", usage.ResourceCost, usage.Attacks, usage.PreparationSeconds, usage.CooldownSeconds, cooldown);
            return result + "\n" + Specific(id, rank, skill * FistRules.DamageScale(rank));
        }

        /// <summary>
        /// Any id not matched below falls through to the finale text.
        /// </summary>
        private static string Specific(string id, int rank, float scale)
        {
            if (id == "fist_step") return Format("fist_values_step", FistRules.StepDistance(rank),
                0.3f, 1.2f * scale, 18f, 2f);
            if (id == "fist_plexus")
            {
                float damage = FistRules.PlexusDamage(rank);
                return Format("fist_values_plexus", damage * 100f, 3f,
                    FistRules.CompressedReach(rank) + 1.2f);
            }
            if (id == "fist_palm")
            {
                // 2·acos(0.5), converted to degrees, is 120, the angle shown for the palm.
                double angle = 2.0 * Math.Acos(0.5) * 180.0 / Math.PI;
                return Format("fist_values_palm", angle, FistRules.PalmRange(rank),
                    0.2f * scale, 35f, 1f);
            }
            if (id == "fist_cadence")
            {
                string text = Format("fist_values_cadence", FistRules.CadenceMaxStacks(rank), 0.12f * scale,
                    0.1f, 4d,
                    4f, 0.4f);
                // Adds the timed note only when this rank makes cadence preparation timed.
                return FistRules.TimedPreparation("fist_cadence", rank) ? text + "\n" + Tr.Get("fist_values_cadence_timed") : text;
            }
            if (id == "fist_expansion") return Format("fist_values_expansion", FistRules.ExpansionRadius(rank),
                0.8f * scale, 25f, 2f);
            if (id == "fist_air") return Format("fist_values_air", FistRules.AirRange(rank),
                24f, 1f, 3f,
                1.25f * scale, 10f, 1.5f);
            // Finale multipliers are shown for one stack and for three.
            return Format("fist_values_finale", 3, 3d,
                FistRules.FinaleMultiplier(1, rank), FistRules.FinaleMultiplier(3, rank), 4f);
        }

        private static string Flurry(int rank)
        {
            int maximum = FistRules.FlurryMaxStacks(rank);
            float perStack = FistRules.FlurryPerStack(rank) * 100f;
            // The total is the per-stack percentage times the maximum stacks, so 5% with 4 stacks
            // shows 20%.
            return Format("fist_values_flurry", perStack, maximum, perStack * maximum, 3d);
        }

        private static string Bastion(SwordPlayerSession session, int rank)
        {
            // Capacity derives from current max health, which is why Revision hashes max health.
            return Format("fist_values_bastion", FistBastionRules.Capacity(session.Player.GetMaxHealth()),
                20f,
                40f,
                FistBastionRules.Punches(rank), 1.8f, 1.5f);
        }

        private static int RequiredRank(string id)
        {
            // Bastion is fixed at rank 4, rhythm reads its rank from the tactical catalog, and
            // others take the fist definition's rank.
            if (id == "fist_bastion") return 4;
            if (id == "fist_rhythm") return TacticalArtCatalog.Find(id).Rank;
            FistDefinition fist;
            FistRules.TryGet(id, out fist);
            return fist.Rank;
        }

        private static string Format(string key, params object[] values)
        {
            // The current culture controls decimal separators in every shown value.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, Tr.Get(key), values);
        }
    }
}
