/*
 * Raises outgoing damage before Character.Damage applies it. It multiplies by 1.25 when the
 * attacker has the allied animal buff, and by 1.15 when the locally owned attacker's ZDO carries
 * the enhanced-summon flag. Both can stack, giving 1.4375.
 */
using PRIRONOR.Magic.Execution.SupportParity;
using HarmonyLib;

namespace PRIRONOR.Magic.Talents
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) })]
    internal static class MagicTalentSummonDamage
    {
        private static void Prefix(HitData hit)
        {
            var attacker = hit?.GetAttacker();
            if (AlliedAnimalBuff.Active(attacker)) hit.m_damage.Modify(1.25f);
            var sourceView = attacker != null ? attacker.GetComponent<ZNetView>() : null;
            if (sourceView != null && sourceView.IsValid() && sourceView.IsOwner() && sourceView.GetZDO().GetBool("MT.Magic.v2.TalentEnhancedSummon")) hit.m_damage.Modify(1.15f);
        }
    }
}
