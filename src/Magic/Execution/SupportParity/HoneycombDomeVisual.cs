/*
 * Ally barrier visuals prefer BarrierShell and fall back to SpellSphereVisual under the same
 * purpose name, so Hit and Break reach whichever one Attach made.
 */
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal static class HoneycombDomeVisual
    {
        private const string AllyPurpose="MT_AllyBarrierSphere";
        /// <summary>
        /// The radius is shrunk to 85% for a snug fit but kept at 1.3 or more: 2 becomes 1.7, and 1
        /// becomes 1.3.
        /// </summary>
        private const float SnugScale=.85f, MinRadius=1.3f;
        public static void Attach(Character ally,float radius,float seconds,Color color,bool shatter=true)
        {
            if(ally==null)return;
            // BarrierShell refuses the Sphere look, which sends the call on to the sphere visual.
            if(BarrierShell.Attach(ally,AllyPurpose,MagicVfxSettings.BarrierLook,Mathf.Max(radius*SnugScale,MinRadius),seconds,color))return;
            SpellSphereVisual.Create(ally.transform.position,Mathf.Max(radius*SnugScale,MinRadius),seconds,color,ally,shatter,AllyPurpose,false);
        }
        public static void Hit(Character ally)
        {
            if(!BarrierShell.Hit(ally,AllyPurpose))SpellSphereVisual.Hit(ally,AllyPurpose);
        }
        public static void Break(Character ally)
        {
            if(!BarrierShell.Break(ally,AllyPurpose))SpellSphereVisual.Stop(ally,AllyPurpose,true);
        }
        /// <summary>
        /// Makes a free-standing sphere at a point, not tied to any character.
        /// </summary>
        public static void Create(Vector3 center,float radius,float seconds,Color color)
        {
            SpellSphereVisual.Create(center,radius,seconds,color);
        }
    }
}
