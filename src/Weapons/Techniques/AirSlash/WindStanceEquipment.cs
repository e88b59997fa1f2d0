/*
 * After an equipment change for the owning local player, this refreshes the preparation visual and
 * ends the knife veil unless knives are held. If the held weapon is not a sword, axe, club,
 * polearm, spear or knife, it removes the wind stance and every martial posture effect. Checks are
 * skipped while the session reports an equipment change still in progress.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.AirSlash {
    internal static class WindStanceEquipment {
        internal static void Check(Humanoid humanoid) {
            Player player=humanoid as Player;
            if(player==null||!ReferenceEquals(player,Player.m_localPlayer)||!player.IsOwner())
                return;
            Kernel.SwordPlayerSession session=Kernel.MTSwordPlugin.Current?.Session;
            // A nested native EquipItem is rechecked when its weapon transaction commits.
            if(session!=null&&ReferenceEquals(session.Player,player)&&session.EquipmentChangeDepth>0)
                return;
            session?.RefreshPreparationVisual();
            ItemDrop.ItemData weapon=player.GetCurrentWeapon();
            // Holding nothing counts as a non-river weapon.
            bool riverWeapon=weapon!=null&&(
                weapon.m_shared.m_skillType==Skills.SkillType.Swords||
                weapon.m_shared.m_skillType==Skills.SkillType.Axes||
                weapon.m_shared.m_skillType==Skills.SkillType.Clubs||
                weapon.m_shared.m_skillType==Skills.SkillType.Polearms||
                weapon.m_shared.m_skillType==Skills.SkillType.Spears||
                weapon.m_shared.m_skillType==Skills.SkillType.Knives
            );
            // Any weapon other than a knife cancels the knife veil, including having nothing in
            // hand.
            if(weapon==null||weapon.m_shared.m_skillType!=Skills.SkillType.Knives)
                session?.KnifeVeil.Cancel();
            if(!riverWeapon) {
                player.GetSEMan().RemoveStatusEffect(WindStanceEffect.Hash,false);
                // Every posture rule's effect is removed by its hash, whether or not it is active.
                foreach(Utilities.MartialPostureRule rule in Utilities.MartialPostureRules.All)
                    player.GetSEMan().RemoveStatusEffect(Utilities.MartialPostureEffect.HashFor(rule.Id),false);
            }
        }
    }
}
