/*
 * Only spear actions are handled. Cost is scaled by the spear talent modifier. Cooldown is chosen
 * by action id, and every other usage field is copied unchanged into the new ActionUsage.
 */
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Talents;

namespace PRIRONOR.Weapons.Spears {
    // Projects final spear cost and cooldown.
    internal static class SpearPowerUsage {
        /// <summary>
        /// Ids recognised by SpearProjectionRules are supported, along with four named spear arts.
        /// </summary>
        internal static bool Supports(string id)=>SpearProjectionRules.Kind(id)>=0||
            id=="spear_teleport"||id=="spear_vault"||id=="spear_dragon"||id=="spear_wall";

        internal static bool TryProject(string id,ActionUsage usage,
            SwordPlayerSession session,out ActionUsage projected) {
            projected=null;
            // Returns false with projected left null for a null usage, a missing player or an
            // unsupported id.
            if(usage==null||session?.Player==null||!Supports(id)) return false;
            WeaponTalentModifiers modifiers=WeaponTalentProvider.Instance.For(session.Player,
                WeaponTalents.Index(Skills.SkillType.Spears));
            float effectiveCost=usage.ResourceCost*modifiers.Cost;
            // Projection kinds scale the shared projection cooldown. Teleport uses the session's
            // total cooldown without scaling. Vault and dragon evaluate to zero, and spear_wall
            // reaches the final 0.
            double effectiveCooldown=SpearProjectionRules.Kind(id)>=0?SpearProjectionRules.Cooldown*modifiers.Cooldown:
                id=="spear_teleport"?session.SpearTeleport.CooldownTotal:
                id=="spear_vault"?0.0*modifiers.Cooldown:
                id=="spear_dragon"?0.0*modifiers.Cooldown:0;
            projected=new ActionUsage(usage.CastKind,usage.ResourceIconId,effectiveCost,(float)effectiveCooldown,
                usage.CastSeconds,usage.DurationSeconds,usage.PreparationSeconds,
                usage.Attacks,usage.Blocks,usage.TickIntervalSeconds);
            return true;
        }
    }
}
