/*
 * Builds the localized journal text for a fire area spell from the player's rank in the spell's
 * school, the spell's area stats and the school's talent modifiers. Describe appends, in order,
 * the usage header, a payload block at charge 1, and a second payload block plus charge details
 * when the maximum charge exceeds 1. It then adds pulse timing, talent lines, the spell's note,
 * the conditions, mastery progress and a next-rank hint. AppendPayload turns a charge level into
 * cast power and scales the area's damage and after-fire by it, and AppendDamage leaves out kinds
 * that come to zero.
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
    internal static class FireAreaJournalDetails
    {
        internal static string Describe(Player player, MagicSpellDefinition spell, ActionUsage usage)
        {
            // Spells that are not chargeable get a maximum charge of 1, which makes Describe skip
            // the second payload block.
            int rank=MagicProgressionRuntime.GetRank(player,spell.School);float maxCharge=spell.IsChargeable?MagicChargeRules.MaxCharge(rank):1f;
            var area=FireAreaSpellRules.Get(spell);MagicTalentModifiers talents=MagicTalentProvider.Instance.For(player,(int)spell.School);
            StringBuilder text=new StringBuilder(1024);
            text.Append(Tr.Format("projectile_journal_usage",Tr.Get("magic_rank_"+rank),usage.ResourceCost,usage.CastSeconds,usage.CooldownSeconds));
            AppendPayload(text,player,spell,area,talents,rank,1f,usage.ResourceCost);
            // Because of the 1.01 threshold, a maximum charge of 1.01 or less counts as no
            // charging.
            if(maxCharge>1.01f)
            {
                AppendPayload(text,player,spell,area,talents,rank,maxCharge,usage.ResourceCost);
                text.Append('\n').Append(Tr.Format("fireball_journal_charge",maxCharge,MagicChargeRules.ChargeSeconds(maxCharge),MagicChargeRules.Investment(maxCharge,usage.ResourceCost),MagicChargeRules.HoldManaPerSecond(usage.ResourceCost),MagicChargeRules.ManaPerCharge));
            }
            if(area.Pulses>1)
            {
                // The pulse count is floor(duration / interval + 0.0001). The small epsilon keeps
                // exact multiples from losing a pulse: a duration of 6 and an interval of 2 give 3
                // even if the division lands just under 3.
                float duration=area.TalentDuration?MagicTalentEffects.DurationSeconds(player,spell,area.Duration):area.Duration;
                text.Append('\n').Append(Tr.Format("fire_area_journal_pulses",area.Interval,duration,(int)Math.Floor(duration/area.Interval+0.0001f)));
            }
            // The focus and burst lines appear only for a direct hit, which is true if either
            // capstone rule matches. Burst also needs an offensive school.
            bool directHit=MagicTalentCapstoneRules.DirectCast(spell.Role==SpellRole.Offensive,spell.Sustained,spell.Duration)||MagicTalentCapstoneRules.HasPrimaryImpact(spell.Id);
            if(directHit&&talents.Focus)text.Append('\n').Append(Tr.Format("fireball_journal_focus",MagicTalentCapstoneRules.FireFocusMultiplier(talents.Power,true)));
            if(directHit&&talents.Burst&&MagicTalentCapstoneRules.Offensive(spell.School))text.Append('\n').Append(Tr.Format("fire_area_journal_burst",1.5f,2f));
            // This is twice acos(0.6) in degrees: 0.9273 rad * 360 / π ≈ 106.3.
            double angle=Math.Acos(0.6f)*360d/Math.PI;
            // The key depends on spell.Id, and every note gets the same positional arguments. Each
            // fire_area_note_ string must therefore use these placeholder positions.
            text.Append('\n').Append(Tr.Format("fire_area_note_"+spell.Id,area.Reach,
                6,2.5f,3f,
                angle,2f,1.5f,
                18f,3f));
            text.Append('\n').Append(Tr.Get("fire_area_journal_conditions"));
            // Uses reads the custom data only for a live player, and the mastery line caps the
            // shown count at requiredUses.
            int uses=MagicSpellMasteryRules.Uses((UnityEngine.Object)player!=null?player.m_customData:null,spell.Id);int requiredUses=MagicSpellMasteryRules.UsesToMaster(spell.RequiredRank);float mastery=MagicProgressionRuntime.GetSpellMastery(player,spell);
            text.Append('\n').Append(Tr.Format("fireball_journal_mastery",Math.Min(uses,requiredUses),requiredUses,(MagicSpellMasteryRules.PowerMultiplier(mastery)-1)*100,(1-MagicSpellMasteryRules.CostMultiplier(mastery))*100));
            // No next-rank hint is added once rank reaches 6, and the charge hint appears only for
            // chargeable spells.
            if(rank<6)
            {
                text.Append('\n').Append(Tr.Format("projectile_journal_next",Tr.Get("magic_rank_"+(rank+1))));
                if(spell.IsChargeable)text.Append(' ').Append(Tr.Format("projectile_journal_next_charge",MagicChargeRules.MaxCharge(rank+1)));
            }
            return text.ToString();
        }
        private static void AppendPayload(StringBuilder text,Player player,MagicSpellDefinition spell,FireAreaSpellStats area,MagicTalentModifiers talents,int rank,float charge,float cost)
        {
            // Channeled spells multiply the focus power by 1.25 before CastPower combines it with
            // charge and rank.
            float castBonus=spell.CastType==SpellCastType.Channeled?1.25f:1f;float power=MagicPowerRules.CastPower(CastFocus.Power(player,spell)*castBonus,charge,rank);
            text.Append('\n').Append(Tr.Format("fire_area_journal_payload",charge,MagicChargeRules.MinimumTotalCost(charge,cost)));
            AppendDamage(text,"blunt",area.Blunt*power);AppendDamage(text,"fire",area.Fire*power);
            // The talent range multiplier is used only when area.TalentRange is set, and it scales
            // only the radius text.
            float range=area.TalentRange?talents.Range:1f;text.Append('\n').Append(Tr.Format("fire_area_journal_physics",area.Push,area.Stagger));
            if(area.Radius>0)text.Append(' ').Append(Tr.Format("fire_area_journal_radius",FireAreaSpellRules.Radius(area,charge)*range));
            if(area.AfterFire>0)text.Append(' ').Append(Tr.Format("fire_area_journal_after",area.AfterFire*power));
        }
        private static void AppendDamage(StringBuilder text,string kind,float damage)
        {
            // If the damage is zero or negative, nothing is appended.
            if(damage>0)text.Append(' ').Append(Tr.Format("projectile_journal_damage",damage,Tr.Get("projectile_damage_"+kind)));
        }
    }
}
