/*
 * Rewrites an action's displayed usage for club arts before cards are submitted. The resource cost
 * is multiplied by the player's club talent cost modifier. The cooldown comes from the matching
 * runtime or from the art definition, and the duration is scaled by talents. Cast kind, icon, cast
 * time, blocks and tick interval are copied from the incoming usage. The prepared-attack window
 * and maximum come from the session.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.WeaponArts;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>Projects club action usage through the club talent modifiers
    /// before action cards are submitted.</summary>
    internal static class ClubPowerUsage
    {
        internal static bool Supports(string id)
        {
            // Five fixed ids, plus any id that ClubThunderRules.Prepared accepts.
            return id == "club_quake" || id == "club_reinforce" || id == "club_stand"
                || id == "club_crush" || id == "club_bell"
                || Thunder.ClubThunderRules.Prepared(id);
        }

        internal static bool TryProject(
            string id,
            ActionUsage usage,
            SwordPlayerSession session,
            out ActionUsage projected)
        {
            // projected stays null whenever the method returns false.
            projected = null;
            if (usage == null || session?.Player == null || !Supports(id))
            {
                return false;
            }
            // Modifiers are looked up by the Clubs talent index for this player.
            WeaponTalentModifiers modifiers = WeaponTalentProvider.Instance.For(
                session.Player,
                global::PRIRONOR.Weapons.Talents.WeaponTalents.Index(Skills.SkillType.Clubs));
            float cost = usage.ResourceCost * modifiers.Cost;
            float duration = 0f;
            double cooldown;
            if (id == ClubQuakeRules.ActionId)
            {
                cooldown = 0d;
            }
            else if (id == "club_reinforce")
            {
                cooldown = session.ClubReinforce.CooldownTotal;
            }
            else if (id == ClubCrushRules.ActionId)
            {
                cooldown = session.ClubCrush.CooldownTotal;
            }
            else if (id == "club_stand")
            {
                cooldown = session.ClubStand.CooldownTotal;
                // Stand lasts 5 seconds scaled by talents. A Duration modifier of 1.2 gives 6
                // seconds.
                duration = 5f * modifiers.Duration;
            }
            else
            {
                // Reached by club_bell and by prepared thunder ids, which take their skill,
                // cooldown and duration from the mastery art catalog.
                WeaponArtDefinition art = Weapons.MasteryArts.MasteryArtCatalog.Find(id);
                cooldown = Talents.WeaponTalents.Cooldown(session.Player, art.Skill, art.Cooldown);
                duration = art.Duration * modifiers.Duration;
            }
            projected = new ActionUsage(
                usage.CastKind,
                usage.ResourceIconId,
                cost,
                (float)cooldown,
                usage.CastSeconds,
                duration,
                session.PreparedWeaponAttacks.Window(id),
                session.PreparedWeaponAttacks.Maximum(id),
                usage.Blocks,
                usage.TickIntervalSeconds);
            return true;
        }
    }
}
