/*
 * Turns a base ActionUsage into the one shown for a fist power. It replaces cost, cooldown,
 * duration, charge window, attack count and wear with values from FistRules, the tactical art
 * catalog or fixed numbers, scaled by the player's unarmed talent modifiers. Attacks and Window
 * give a power that is already prepared its live values, and otherwise the values a new
 * preparation would grant.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Tactical;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    internal static class FistPowerUsage
    {
        internal const string RhythmId = "fist_rhythm";

        internal static bool Supports(string id)
        {
            // Covers every FistRules id plus two ids that have no FistDefinition.
            return FistRules.TryGet(id, out _) || id == "fist_bastion" || id == RhythmId;
        }

        internal static WeaponTalentModifiers Talents(SwordPlayerSession session)
        {
            return WeaponTalentProvider.Instance.For(session?.Player, WeaponTalents.Index(Skills.SkillType.Unarmed));
        }

        internal static float Cooldown(FistDefinition definition, SwordPlayerSession session)
        {
            return FistRules.Cooldown(definition, session.Fists.Rank) * Talents(session).Cooldown;
        }

        internal static int Attacks(FistDefinition definition, SwordPlayerSession session)
        {
            // Casts that are not prepared report 0 attacks; a prepared power reports its current
            // maximum, and otherwise the count it would get.
            return definition.Cast == FistCast.Prepared
                ? session.Fists.IsPrepared(definition.Id)
                    ? session.Fists.MaximumOf(definition.Id)
                    : FistRules.PreparedAttacks(definition.Id, session.Fists.Rank, Talents(session).Charges)
                : 0;
        }

        internal static float Window(FistDefinition definition, SwordPlayerSession session)
        {
            return definition.Cast == FistCast.Prepared
                ? session.Fists.IsPrepared(definition.Id)
                    ? session.Fists.WindowOf(definition.Id)
                    : FistRules.EquippedSeconds(session.Fists.Rank) * Talents(session).Equipped
                : 0f;
        }

        internal static bool TryProject(string id, ActionUsage usage, SwordPlayerSession session, out ActionUsage projected)
        {
            projected = null;
            // An unsupported id or a missing player leaves projected null.
            if (usage == null || session?.Player == null || !Supports(id)) return false;

            WeaponTalentModifiers talent = Talents(session);
            float cost, cooldown, duration = 0f, window = 0f, wear = 0f;
            int attacks = 0;
            if (id == "fist_bastion")
            {
                // Fixed numbers of 18 stamina, 30 s cooldown and 12 s duration; only cost and
                // cooldown are scaled by talents.
                cost = 18f * talent.Cost;
                cooldown = 30f * talent.Cooldown;
                duration = 12f;
            }
            else if (id == RhythmId)
            {
                TacticalArt rhythm = TacticalArtCatalog.Find(id);
                cost = rhythm.Cost * talent.Cost;
                cooldown = rhythm.Cooldown * talent.Cooldown;
                duration = rhythm.Duration * talent.Duration;
            }
            else
            {
                // Supports has already vouched for the id, so this lookup succeeds.
                FistRules.TryGet(id, out FistDefinition definition);
                // Cadence shows a cost of 6 instead of its table cost of 18, and it is the only
                // power with wear.
                cost = (id == "fist_cadence" ? 6f : definition.Cost) * talent.Cost;
                cooldown = Cooldown(definition, session);
                if (definition.Cast == FistCast.Flurry) duration = FistRules.FlurryDuration(session.Fists.Rank) * talent.Duration;
                if (id == "fist_cadence") wear = 0.1f;
                attacks = Attacks(definition, session);
                window = Window(definition, session);
            }
            // Cast kind, icon, cast time and blocks pass through unchanged from the original
            // usage.
            projected = new ActionUsage(
                usage.CastKind, usage.ResourceIconId, cost, cooldown, usage.CastSeconds,
                duration, window, attacks, usage.Blocks, wear);
            return true;
        }
    }
}
