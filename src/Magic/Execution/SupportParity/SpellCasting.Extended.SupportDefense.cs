/*
 * Applies support healing and the barrier statuses to incoming hits. AbsorbBarriers runs the
 * barriers in a fixed order, and each one shrinks the hit before the next sees it: fortress, then
 * the front arrow barrier, the reflective barrier, sacred, shield and finally the minor shield.
 * Sacred and fortress can also stagger melee attackers. ProtectRebirth turns a lethal hit into one
 * that leaves 1 health, then heals half of max health a moment later. All of this work is done
 * only on the victim's owner.
 */
using UnityEngine;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal static class SupportCareHealing
    {
        internal static void Apply(Character caster,Character target,float amount)
        {
            if(target==null||target.IsDead())return;
            float before=target.GetHealth();target.Heal(amount,true);
            if(!target.IsOwner())return;
            // Measures the health actually gained, so overhealing is not credited: at 90 of 100
            // health, a heal of 30 reports 10.
            float healed=target.GetHealth()-before;if(healed<=0f)return;
            var receiver=target.GetComponent<PRIRONOR.Foundation.Public.Npc.INpcHealingCareReceiver>();if(receiver!=null)receiver.HealedBy(caster,healed);
        }
    }

    internal static class SupportDefense
    {
        /// <summary>
        /// Status hashes are computed once for each barrier kind.
        /// </summary>
        private static readonly int Arrows=SupportStatusEffects.Hash(SupportStatusKind.ArrowBarrier);private static readonly int Reflection=SupportStatusEffects.Hash(SupportStatusKind.ReflectiveBarrier);
        private static readonly int Sacred=SupportStatusEffects.Hash(SupportStatusKind.SacredBarrier);private static readonly int Shield=SupportStatusEffects.Hash(SupportStatusKind.Shield);
        private static readonly int Fortress=SupportStatusEffects.Hash(SupportStatusKind.Fortress);private static readonly int Rebirth=SupportStatusEffects.Hash(SupportStatusKind.Rebirth);
        /// <summary>
        /// Chance on each melee hit that an active fortress staggers the attacker.
        /// </summary>
        internal const float FortressStaggerChance=.3f;
        private static float Absorb(SEMan manager,int hash,HitData hit)
        {
            var effect=manager.GetStatusEffect(hash) as SupportParityStatusEffect;
            if(effect==null||effect.IsDone()||effect.Value<=0f)return 0f;
            // BarrierDurabilityRules decides how much of the hit the barrier's remaining Value
            // stops.
            float before=hit.GetTotalDamage(),stopped=PRIRONOR.Magic.Definitions.BarrierDurabilityRules.Stopped(before,1f,effect.Value);
            if(stopped<=0f)return 0f;
            // Every damage type is scaled by the same factor. With 40 damage and 15 stopped, 62.5%
            // is kept, so 25 gets through and the barrier loses 15; at 0 the barrier expires and
            // is removed.
            hit.m_damage.Modify(Mathf.Clamp01((before-stopped)/before));effect.Value-=stopped;MagicFx.Visual("fx_StaffShield_Hit",hit.m_point,1f);if(effect.Value<=0f){effect.Expire();manager.RemoveStatusEffect(hash,false);}
            return stopped;
        }
        internal static void AbsorbBarriers(Character victim,HitData hit)
        {
            if(hit==null||victim.IsDead()||!victim.IsOwner()||hit.GetTotalDamage()<=0f)return;
            var manager=victim.GetSEMan();var attacker=hit.GetAttacker();float original=hit.GetTotalDamage();
            // These flags are read once, before any absorbing; Absorb checks each barrier again on
            // its own.
            bool shield=Active(manager,Shield),sacred=Active(manager,Sacred),fortress=Active(manager,Fortress);
            var authority=victim.GetComponent<SupportTargetAuthority>();
            // Melee hits only, with a 2 s cooldown per victim kept on SupportTargetAuthority. The
            // attacker is staggered back along the hit direction.
            if((sacred||fortress&&UnityEngine.Random.value<FortressStaggerChance)&&!hit.m_ranged&&attacker!=null&&attacker!=victim&&!attacker.IsDead()&&authority!=null&&Time.time>=authority.NextBarrierStagger){authority.NextBarrierStagger=Time.time+2f;attacker.Stagger(-hit.m_dir);}
            if(fortress)Absorb(manager,Fortress,hit);
            // The arrow barrier only covers ranged hits that come at the victim's front.
            if(hit.m_ranged&&Vector3.Dot(victim.transform.forward,-hit.m_dir)>0f)Absorb(manager,Arrows,hit);
            if(hit.m_ranged)
            {
                // Damage is reflected from what the reflective barrier stopped, and is sent back
                // as blunt damage with the victim as attacker.
                float reflected=PRIRONOR.Magic.Definitions.BarrierDurabilityRules.Reflected(Absorb(manager,Reflection,hit));
                if(reflected>0f&&attacker!=null&&attacker!=victim&&!attacker.IsDead())
                {
                    var response=new HitData();response.m_damage.m_blunt=reflected;response.m_point=attacker.GetCenterPoint();response.m_dir=(attacker.transform.position-victim.transform.position).normalized;response.SetAttacker(victim);attacker.Damage(response);
                }
            }
            if(sacred)Absorb(manager,Sacred,hit);
            if(shield)Absorb(manager,Shield,hit);
            var minor=manager.GetStatusEffect(MinorShieldStatusEffect.Hash) as MinorShieldStatusEffect;if(minor!=null&&!minor.IsDone())minor.Absorb(hit);
            // The dome flash plays only if the hit shrank by more than 0.01.
            if(hit.GetTotalDamage()<original-.01f)SupportParityVisuals.AllyDomeHit(victim);
        }
        private static bool Active(SEMan manager,int hash)
        {
            var effect=manager.GetStatusEffect(hash) as SupportParityStatusEffect;return effect!=null&&!effect.IsDone()&&effect.Value>0f;
        }
        internal static void ProtectRebirth(Character victim,HitData hit)
        {
            if(hit==null||victim.IsDead()||!victim.IsOwner()||hit.GetTotalDamage()<=0f)return;
            var manager=victim.GetSEMan();var effect=manager.GetStatusEffect(Rebirth) as SupportParityStatusEffect;float damage=hit.GetTotalDamage();
            // Triggers only when the hit would kill, meaning damage is at least current health,
            // and only once per effect.
            if(effect==null||effect.Consumed||damage<victim.GetHealth()||damage<=0f)return;
            // Scales the damage to leave 1 health: at 30 health, a 50 hit is scaled by 29/50 down
            // to 29.
            effect.Consumed=true;hit.m_damage.Modify(Mathf.Max(0f,victim.GetHealth()-1f)/damage);manager.RemoveStatusEffect(Rebirth,false);
            var rescued=victim;var healer=effect.CareSource;
            // Heals after 0.1 s, credited to the effect's care source, and only if the character
            // is still alive and still owned here.
            MagicScheduler.After(.1f,()=>{if(rescued!=null&&!rescued.IsDead()&&rescued.IsOwner()){SupportCareHealing.Apply(healer,rescued,rescued.GetMaxHealth()*.5f);MagicFx.Visual("vfx_Potion_health_medium",rescued.GetCenterPoint(),1f);}});
        }
    }
}
