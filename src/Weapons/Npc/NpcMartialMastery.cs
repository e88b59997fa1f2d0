/*
 * Gives high-rank non-player fighters a fixed martial specialty and applies its hit bonuses.
 * NpcMartialMastery.For lazily attaches the component, restoring the specialty from the networked
 * object or deriving it from weapon and seed, and the owner stores it so peers agree. Harmony
 * postfixes force the skill factor to full for trained skills and arm the Water counter after a
 * successful block, while Modify scales each outgoing hit's damage or stagger by specialty.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Npc
{
    /// <summary>GOD-rank martial specialties.</summary>
    internal static class NpcMasteryRules
    {
        /// <summary>
        /// Casts the seed modulo 3 straight to the enum; the uint cast keeps negative seeds in
        /// range, so −1 gives 0.
        /// </summary>
        internal static NpcSpecialty SwordSchool(int seed)=>(NpcSpecialty)((uint)seed%3u);
        internal static bool IsGod(int martialRank)=>martialRank>=7;
        internal static bool HasGodSchool(NpcSpecialty specialty,int school)
            =>specialty==NpcSpecialty.Water?school==1:specialty==NpcSpecialty.Sword?school==0:specialty==NpcSpecialty.North&&school==2;
    }

    /// <summary>Charge timer between draw and launch.</summary>
    internal sealed class NpcPowershotCharge
    {
        private float _elapsed;
        internal void Reset()=>_elapsed=0f;
        /// <summary>
        /// Invalid or negative steps leave the timer unchanged; once two seconds have accumulated
        /// it keeps reporting ready until Reset.
        /// </summary>
        internal bool Advance(float dt)
        {
            if(float.IsNaN(dt)||float.IsInfinity(dt)||dt<0f)return false;
            _elapsed+=dt;
            return _elapsed>=2f;
        }
    }

    /// <summary>Elder and master specialties, fixed for the spawned life.</summary>
    internal sealed class NpcMartialMastery:MonoBehaviour
    {
        /// <summary>
        /// Key for the specialty stored on the actor's networked object.
        /// </summary>
        private static readonly int SpecialtyKey=StringExtensionMethods.GetStableHashCode("mt_npc_god_specialty");
        internal NpcSpecialty Specialty{get;private set;}
        private KnifeCriticalRules _critical;private KnifePressureRules _pressure;private int _pressureTarget;private float _counterUntil;private const float ClubCrushStagger=3f;
        internal static NpcMartialMastery For(Character actor,Skills.SkillType skill)
        {
            // Players, ranks below 7 and unarmed or skill-less fighters get no mastery; the
            // equipped weapon's skill overrides the one passed in.
            if(actor==null||actor.IsPlayer()||!NpcMasteryRules.IsGod(NpcCombatProfile.MartialRankOf(actor)))return null;
            skill=(actor as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_skillType??skill;
            if(skill==Skills.SkillType.None||skill==Skills.SkillType.Unarmed)return null;
            // An attached component is reused, so the specialty stays as first chosen even if the
            // weapon changes.
            NpcMartialMastery mastery=actor.GetComponent<NpcMartialMastery>();if(mastery!=null)return mastery;
            ZNetView zNet=actor.GetComponent<ZNetView>();
            // −1 marks no stored value; only values from 0 to Knives are accepted.
            int stored=zNet!=null&&zNet.IsValid()?zNet.GetZDO().GetInt(SpecialtyKey,-1):-1;
            mastery=actor.gameObject.AddComponent<NpcMartialMastery>();int seed=NpcCombatProfile.SeedOf(actor);
            // Otherwise bows and crossbows split into Bow or Eagle by seed parity, and other
            // weapons fall to a sword school.
            mastery.Specialty=stored is>=0 and<=(int)NpcSpecialty.Knives?(NpcSpecialty)stored
                :skill==Skills.SkillType.Clubs?NpcSpecialty.Clubs
                :skill==Skills.SkillType.Knives?NpcSpecialty.Knives
                :skill==Skills.SkillType.Bows||skill==Skills.SkillType.Crossbows?((seed&1)==0?NpcSpecialty.Bow:NpcSpecialty.Eagle)
                :NpcMasteryRules.SwordSchool(seed);
            // Only the owner writes, and only when nothing was stored.
            if(zNet!=null&&zNet.IsValid()&&zNet.IsOwner()&&stored<0)zNet.GetZDO().Set(SpecialtyKey,(int)mastery.Specialty);
            return mastery;
        }
        /// <summary>
        /// Sword schools train swords, plus blocking for Water or axes, polearms and spears for
        /// North.
        /// </summary>
        internal bool Trained(Skills.SkillType skill)=>Specialty==NpcSpecialty.Clubs?skill==Skills.SkillType.Clubs
            :Specialty==NpcSpecialty.Knives?skill==Skills.SkillType.Knives
            :Specialty==NpcSpecialty.Bow||Specialty==NpcSpecialty.Eagle?skill==Skills.SkillType.Bows||skill==Skills.SkillType.Crossbows
            :skill==Skills.SkillType.Swords
                ||Specialty==NpcSpecialty.Water&&skill==Skills.SkillType.Blocking
                ||Specialty==NpcSpecialty.North&&(skill==Skills.SkillType.Axes||skill==Skills.SkillType.Polearms||skill==Skills.SkillType.Spears);
        internal void Modify(Character attacker,Character victim,HitData hit)
        {
            if(!Trained(hit.m_skill))return;
            if(Specialty==NpcSpecialty.Clubs){hit.m_staggerMultiplier*=ClubCrushStagger;return;}
            if(Specialty==NpcSpecialty.Knives)
            {
                // Knife pressure restarts whenever the victim changes.
                int target=victim.GetInstanceID();if(_pressureTarget!=target){_pressureTarget=target;_pressure=default;}
                var critical=_critical.Contact(target,Time.timeAsDouble,UnityEngine.Random.value);
                // Pressure and critical multiply together; a critical above 1 also tags the hit as
                // critical.
                hit.m_damage.Modify(_pressure.Contact(Time.timeAsDouble)*critical);if(critical>1f)global::PRIRONOR.Foundation.Public.Combat.CombatNumberContext.TagHit(hit,CombatNumberKind.Critical);return;
            }
            if(Specialty==NpcSpecialty.Bow){hit.m_damage.Modify(BowPiercingRules.RankMultiplier(7));return;}
            if(Specialty==NpcSpecialty.Eagle){hit.m_damage.Modify(1.2f);hit.m_staggerMultiplier*=1.4f;return;}
            // The Water bonus applies to one hit within three seconds of a successful block, then
            // is consumed.
            if(Specialty==NpcSpecialty.Water&&Time.time<_counterUntil){hit.m_damage.Modify(1f+SwordCombatRules.WaterCounterBonus(6));_counterUntil=0f;return;}
            if(Specialty==NpcSpecialty.North)
            {
                hit.m_backstabBonus+=SwordCombatRules.NorthBackstabBonus(6);
                if(victim.IsStaggering())hit.m_damage.Modify(1f+SwordCombatRules.StaggeredBonus(6));
                return;
            }
            if(Specialty==NpcSpecialty.Sword)hit.m_damage.Modify(SwordCombatRules.DamageMultiplier(6,victim.GetHealthPercentage()>=0.999f,attacker.IsRunning()));
        }
        internal void CounterReady()=>_counterUntil=Time.time+3f;
    }

    [HarmonyPatch(typeof(Character),nameof(Character.GetSkillFactor))]
    internal static class NpcMasterySkillPatch
    {
        private static void Postfix(Character __instance,Skills.SkillType skill,ref float __result)
        {
            // For may attach the component as a side effect of this query.
            if(NpcMartialMastery.For(__instance,skill)?.Trained(skill)==true)__result=1f;
        }
    }
    [HarmonyPatch(typeof(Character),nameof(Character.GetRandomSkillFactor))]
    internal static class NpcMasteryAttackSkillPatch
    {
        private static void Postfix(Character __instance,Skills.SkillType skill,ref float __result)
        {
            if(NpcMartialMastery.For(__instance,skill)?.Trained(skill)==true)__result=1f;
        }
    }
    [HarmonyPatch(typeof(Humanoid),"BlockAttack")]
    internal static class NpcWaterCounterPatch
    {
        private static void Postfix(Humanoid __instance,bool __result)
        {
            if(!__result||!__instance.IsOwner())return;
            // Falls back to Swords when no weapon skill is known.
            if(NpcMartialMastery.For(__instance,__instance.GetCurrentWeapon()?.m_shared?.m_skillType??Skills.SkillType.Swords) is {Specialty:NpcSpecialty.Water} m)m.CounterReady();
        }
    }
}
