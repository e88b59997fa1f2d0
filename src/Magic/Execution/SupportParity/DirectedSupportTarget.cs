/*
 * Picks an ally for a directed support spell. UnderAim casts a ray along the camera's view, and
 * Valid then checks the hit for life, alliance and range, plus a second ray from the caster's eyes
 * for line of sight. Both rays use FirstCharacter, which shares one static hit buffer.
 */
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal static class DirectedSupportTarget
    {
        private const float BaseSupportRange=10f;
        /// <summary>
        /// One buffer is reused for every raycast; 32 hits fill it.
        /// </summary>
        private static readonly RaycastHit[] Hits=new RaycastHit[32];
        private static readonly int Mask=LayerMask.GetMask("Default","Default_small","static_solid","piece","terrain","vehicle","character","character_net","character_noenv");
        internal static Character UnderAim(Player caster,PRIRONOR.Magic.Definitions.MagicSpellDefinition spell=null)
        {
            if(caster==null||GameCamera.instance==null)return null;
            var camera=GameCamera.instance.transform;
            var hit=FirstCharacter(caster,camera.position,camera.forward,60f);
            return Valid(caster,hit,spell)?hit:null;
        }
        internal static bool Valid(Player caster,Character target,PRIRONOR.Magic.Definitions.MagicSpellDefinition spell=null)
        {
            // A base range of 10 is scaled by the talent multiplier, e.g. 1.5 gives 15, and is
            // compared as a squared distance.
            float maxDistance=BaseSupportRange*MagicTalentCapstone.DirectedRange(caster,spell);
            if(caster==null||caster.IsDead()||target==null||target==caster||!SupportSpellTargets.IsAlly(caster,target)||(target.transform.position-caster.transform.position).sqrMagnitude>maxDistance*maxDistance)return false;
            var origin=caster.GetEyePoint();var delta=target.GetCenterPoint()-origin;
            // The ray runs 0.5 past the target's centre so it reaches the target's collider.
            // Anything nearer along the way makes the check fail.
            return FirstCharacter(caster,origin,delta.normalized,delta.magnitude+.5f)==target;
        }
        private static Character FirstCharacter(Player caster,Vector3 origin,Vector3 direction,float distance)
        {
            int count=Physics.RaycastNonAlloc(origin,direction,Hits,distance,Mask,QueryTriggerInteraction.Ignore);
            // A full buffer may have missed nearer hits, so it is treated as no result.
            if(count==Hits.Length)return null;
            float nearest=float.PositiveInfinity;Character best=null;
            for(int i=0;i<count;i++)
            {
                var collider=Hits[i].collider;var actor=collider!=null?collider.GetComponentInParent<Character>():null;
                // The nearest hit wins even when it is not a character, so a wall or the ground in
                // front gives null.
                if(actor==caster||Hits[i].distance>=nearest)continue;
                nearest=Hits[i].distance;best=actor;
            }
            return best;
        }
    }
}
