/*
 * Decides when an AI companion casts a gravity pull or a gravity push at its target and starts it.
 * NpcGravityRules holds the tuning and a pure decision; NpcGravityArts.Tick gathers distance,
 * nearby enemy count, cooldowns and stamina, asks Choose, then starts ClubGravityPulse and
 * ClubWorldGravity with the matching radius.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Npc
{
    public static class NpcGravityRules
    {
        public const float AttractRadius=14f,RepelRadius=8f,AttractMinDistance=4.5f,CrowdedDistance=2.5f;
        public const int CrowdEnemies=2,TreeFellLimit=12,LogLimit=16; public const float AttractCost=24f,RepelCost=30f,AttractCooldown=9f,RepelCooldown=12f;
        public const float WorldWindow=1.8f,FellChop=100000f,LogMinSpeed=6f,LogMaxSpeed=16f,LogLift=3f,LogStopDistance=3f,AttractFellMinDistance=6f;
        public const float AttractDamage=1.1f;
        /// <summary>
        /// Speed is three per unit of remaining gap (to the 3-unit stop point inward, to the radius
        /// outward), clamped to 6..16: inward at distance 5 gives 6, at 10 gives 16. Invalid input
        /// gives 0.
        /// </summary>
        public static float LogSpeed(float distance,bool inward,float radius){if(float.IsNaN(distance)||float.IsInfinity(distance)||float.IsNaN(radius)||radius<=0f||distance<0f)return 0f;float d=inward?distance-LogStopDistance:radius-distance;float v=d<=0f?0f:d*3f;return v<LogMinSpeed?LogMinSpeed:v>LogMaxSpeed?LogMaxSpeed:v;}
        /// <summary>
        /// Repel wins when crowded (within 2.5 or at least two enemies near) and within 8;
        /// otherwise attract between 4.5 and 14. At distance 6 with two enemies and repel ready,
        /// Repel; with one enemy, Attract.
        /// </summary>
        public static NpcGravityChoice Choose(float distance,int enemiesNear,bool attractReady,bool repelReady,bool attractStamina,bool repelStamina)
        { if(float.IsNaN(distance)||float.IsInfinity(distance)||distance<0f)return NpcGravityChoice.None; return ((distance<=CrowdedDistance||enemiesNear>=CrowdEnemies)&&repelReady&&repelStamina&&distance<=RepelRadius)?NpcGravityChoice.Repel:(distance>=AttractMinDistance&&distance<=AttractRadius&&attractReady&&attractStamina)?NpcGravityChoice.Attract:NpcGravityChoice.None; }
    }

    internal sealed class NpcGravityArts
    {
        private static readonly int Walls=LayerMask.GetMask("Default","static_solid","piece","terrain","vehicle");
        private readonly Humanoid _actor; private float _attractReady,_repelReady;
        internal NpcGravityArts(Humanoid actor){_actor=actor;}
        internal bool Tick(Character target,NpcStaminaReserve stamina)
        {
            // Bails out unless the owner can act against a living enemy and no pulse of its own is
            // active.
            if(_actor==null||target==null||target.IsDead()||_actor.IsDead()||!_actor.IsOwner()||_actor.InAttack()||_actor.IsStaggering()||!BaseAI.IsEnemy(_actor,target)||ClubGravityPulse.Active(_actor))return false;
            // Distance is horizontal only; the enemy count uses full 3D distance and includes the
            // target.
            float now=Time.time;Vector3 to=Vector3.ProjectOnPlane(target.transform.position-_actor.transform.position,Vector3.up);float distance=to.magnitude;
            NpcGravityChoice chosen=NpcGravityRules.Choose(distance,EnemiesWithin(NpcGravityRules.RepelRadius),now>=_attractReady,now>=_repelReady,stamina.CanSpend(NpcGravityRules.AttractCost),stamina.CanSpend(NpcGravityRules.RepelCost));
            if(chosen==NpcGravityChoice.None||Physics.Linecast(_actor.GetCenterPoint(),target.GetCenterPoint(),Walls,QueryTriggerInteraction.Ignore))return false;
            bool attract=chosen==NpcGravityChoice.Attract;if(distance>0.01f)_actor.SetLookDir(to/distance);
            // If the pulse does not start, no stamina or cooldown is spent.
            if(!ClubGravityPulse.Start(_actor,attract?NpcGravityRules.AttractRadius:NpcGravityRules.RepelRadius,attract,attract?NpcGravityRules.AttractDamage:0f))return false;
            // Cooldowns are scaled by a random 1.0 to 1.2, so attract returns after 9 to 10.8
            // seconds and repel after 12 to 14.4.
            ClubWorldGravity.Begin(_actor,attract?NpcGravityRules.AttractRadius:NpcGravityRules.RepelRadius,attract);stamina.TrySpend(attract?24f:30f);float variance=UnityEngine.Random.Range(1.0f,1.2f);if(attract)_attractReady=now+NpcGravityRules.AttractCooldown*variance;else _repelReady=now+NpcGravityRules.RepelCooldown*variance;
            ActorConcealment.Reveal(_actor);HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(_actor);if(MTFoundationPlugin.TryGetNpcFacts(out INpcFactService facts))facts.Publish(_actor,NpcFactKind.Cast,attract?"$mtsword_club_quake_name":"$mtsword_club_reinforce_name");return true;
        }
        private int EnemiesWithin(float range){int n=0;Vector3 o=_actor.transform.position;float r=range*range;foreach(Character c in SwordQuery.All)if(c!=null&&c!=_actor&&!c.IsDead()&&BaseAI.IsEnemy(_actor,c)&&(c.transform.position-o).sqrMagnitude<=r)n++;return n;}
    }
}
