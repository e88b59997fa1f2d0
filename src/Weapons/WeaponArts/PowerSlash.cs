/*
 * Reports whether an axe or knife power slash is active for a session. Pending prepared attacks or
 * a prepared axe cleave rule it out first. After that, any of these makes it active: a prepared or
 * running art of the same skill, an open knife mastery window, or an active knife tactical art.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Spears;
using PRIRONOR.Weapons.Tactical;
using static Skills;

namespace PRIRONOR.Weapons.WeaponArts
{
    /// Power-slash state used by the player-state predicates.
    internal static class PowerSlash
    {
        internal static bool Active(SwordPlayerSession s, SkillType skill)
        {
            if (s == null || (skill != SkillType.Axes && skill != SkillType.Knives))
                return false;
            if (s.PreparedWeaponAttacks.Pending.Count > 0 || s.AxeCleave.IsPrepared)
                return false;
            var prepared = WeaponArtCatalog.Find(s.WeaponArts.PreparedId) ??
                           WeaponArtActions.Find(s.WeaponArts.PreparedId);
            if (prepared != null && prepared.Skill == skill)
                return true;
            if (s.WeaponArts.RunningSkill == skill ||
                (skill == SkillType.Knives && (
                    s.MasteryArts.IsOpen(PRIRONOR.Weapons.MasteryArts.MasteryWindow.ShadowStep) ||
                    s.MasteryArts.IsOpen(PRIRONOR.Weapons.MasteryArts.MasteryWindow.ShadowStrike))))
                return true;
            TacticalArt[] arts = TacticalArtCatalog.All;
            for (int i = 0; i < arts.Length; i++)
                if (arts[i].Skill == skill && skill != SkillType.Axes && s.TacticalArts.Active(arts[i]))
                    return true;
            return false;
        }
    }
}
