/*
 * Builds the journal text for the fireball and flash spells, based on the player's rank in the
 * spell's school. The fireball text lists the unlocked stages, each with its minimum charge, and
 * the next stage to unlock, or a line saying all are unlocked. It then adds payload blocks at
 * charge 1 and at maximum charge, charge costs, talent lines, conditions, mastery progress and a
 * preview of the next rank. The flash text is shorter: one localized line for the current rank,
 * then mastery progress showing only the cost reduction, then either the next rank's radius and
 * slow or a max-rank line.
 */
using System;
using System.Text;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Talents;
namespace PRIRONOR.Magic.Kernel
{
    internal static class FireballJournalDetails
    {
        internal static string Describe(Player player,MagicSpellDefinition spell,ActionUsage usage)
        {
            // The maximum charge always comes from the rank, so both payload blocks below are
            // written even when the maximum charge equals 1.
            int rank=MagicProgressionRuntime.GetRank(player,spell.School);float maxCharge=MagicChargeRules.MaxCharge(rank);float focus=CastFocus.Power(player,spell);
            StringBuilder text=new StringBuilder(640);
            text.Append(Tr.Format("fireball_journal_usage",Tr.Get("magic_rank_"+rank),usage.ResourceCost,usage.CastSeconds,usage.CooldownSeconds));
            FireballStage maximum=FireballStageRules.Maximum(rank);
            text.Append('\n').Append(Tr.Format("fireball_journal_stage_maximum",StageName(maximum)));
            // The loop casts each integer from 1 to the value of maximum to a FireballStage, so
            // stages are listed in the order of their enum values.
            for(int number=1;number<=(int)maximum;number++)
                text.Append('\n').Append(Tr.Format("fireball_journal_stage_charge",StageName((FireballStage)number),FireballStageRules.MinimumCharge((FireballStage)number)));
            // When NextUnlock returns false, the "all stages" line replaces the next-unlock line.
            if(FireballStageRules.NextUnlock(rank,out FireballStage nextStage,out int nextRank,out float nextCharge))
                text.Append('\n').Append(Tr.Format("fireball_journal_stage_next",StageName(nextStage),Tr.Get("magic_rank_"+nextRank),nextCharge));
            else text.Append('\n').Append(Tr.Get("fireball_journal_stage_all"));
            AppendPayload(text,rank,focus,1f,usage.ResourceCost);
            AppendPayload(text,rank,focus,maxCharge,usage.ResourceCost);
            text.Append('\n').Append(Tr.Format("fireball_journal_charge",maxCharge,FireballSpellRules.ChargeSeconds(maxCharge),FireballSpellRules.Investment(maxCharge,usage.ResourceCost),FireballSpellRules.HoldManaPerSecond(usage.ResourceCost),MagicChargeRules.ManaPerCharge));
            MagicTalentModifiers talents=MagicTalentProvider.Instance.For(player,(int)spell.School);
            // Unlike the fire area text, the focus and burst lines here depend only on the talent
            // flags, with no direct-hit check.
            if(talents.Focus)text.Append('\n').Append(Tr.Format("fireball_journal_focus",MagicTalentCapstoneRules.FireFocusMultiplier(talents.Power,true)));
            if(talents.Burst)text.Append('\n').Append(Tr.Format("fireball_journal_burst",1.5f,2f));
            text.Append('\n').Append(Tr.Get("fireball_journal_conditions"));
            float mastery=MagicProgressionRuntime.GetSpellMastery(player,spell);
            int uses=MagicSpellMasteryRules.Uses((UnityEngine.Object)player!=null?player.m_customData:null,spell.Id);int requiredUses=MagicSpellMasteryRules.UsesToMaster(spell.RequiredRank);
            text.Append('\n').Append(Tr.Format("fireball_journal_mastery",Math.Min(uses,requiredUses),requiredUses,(MagicSpellMasteryRules.PowerMultiplier(mastery)-1)*100,(1-MagicSpellMasteryRules.CostMultiplier(mastery))*100));
            // The preview shows the next rank's maximum charge and the fireball radius at that
            // charge, passing whether rank + 1 is at least 3.
            if(rank<6)text.Append('\n').Append(Tr.Format("fireball_journal_next",Tr.Get("magic_rank_"+(rank+1)),MagicChargeRules.MaxCharge(rank+1),MagicChargeRules.FireballRadius(MagicChargeRules.MaxCharge(rank+1),rank+1>=3)));
            return text.ToString();
        }
        private static void AppendPayload(StringBuilder text,int rank,float focus,float charge,float cost)
        {
            // Cast power goes through PayloadPower. Fire damage is then scaled again by
            // Concentration, and push is a flat 3 × power, so a power of 2 gives a push of 6.
            float power=FireballSpellRules.PayloadPower(MagicPowerRules.CastPower(focus,charge,rank),charge);float fire=FireballSpellRules.Fire*power*MagicPowerRules.Concentration(rank,charge,true);float push=3f*power;
            text.Append('\n').Append(Tr.Format("fireball_journal_payload",charge,fire,push,MagicChargeRules.FireballRadius(charge,rank>=3),FireballSpellRules.MinimumTotalCost(charge,cost),MagicProjectileRules.Speed(FireballSpellRules.Speed,charge,rank)));
        }
        /// <summary>
        /// The key is the stage's enum member name, lowercased with the invariant culture.
        /// </summary>
        private static string StageName(FireballStage stage){return Tr.Get("fireball_stage_"+stage.ToString().ToLowerInvariant());}
    }
    internal static class FlashJournalDetails
    {
        /// <summary>
        /// The text is built by string concatenation. Its mastery line shows only the cost
        /// reduction, with no power bonus.
        /// </summary>
        internal static string Describe(Player player,MagicSpellDefinition spell,ActionUsage usage)
        {
            int rank=MagicProgressionRuntime.GetRank(player,spell.School);
            string text=Tr.Format("flash_journal_current",Tr.Get("magic_rank_"+rank),usage.ResourceCost,usage.CastSeconds,usage.CooldownSeconds,SupportParityRules.FlashRadius(rank),usage.DurationSeconds,50f,1.5f);
            int uses=MagicSpellMasteryRules.Uses((UnityEngine.Object)player!=null?player.m_customData:null,spell.Id);int requiredUses=MagicSpellMasteryRules.UsesToMaster(spell.RequiredRank);float mastery=MagicProgressionRuntime.GetSpellMastery(player,spell);
            text+="\n"+Tr.Format("flash_journal_mastery",Math.Min(uses,requiredUses),requiredUses,(1-MagicSpellMasteryRules.CostMultiplier(mastery))*100);
            // Below rank 6, the next rank's flash radius and slow time are previewed; at rank 6 or
            // above, the max-rank line is used instead.
            if(rank<6)text+="\n"+Tr.Format("flash_journal_next",Tr.Get("magic_rank_"+(rank+1)),SupportParityRules.FlashRadius(rank+1),SupportParityRules.FlashSlowSeconds(rank+1));else text+="\n"+Tr.Get("flash_journal_max_rank");
            return text;
        }
    }
}
