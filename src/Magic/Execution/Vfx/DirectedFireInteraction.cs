/*
 * Keeps a process-wide list of active fire areas and lets directional wind events carry each
 * area's fire to up to two ground points downwind, which then share the area's damage pulses.
 * Register adds an area and schedules its removal after its duration. Wind passes a normalized
 * direction to every area, which decides whether the gust reaches it and lays out child points
 * with flame effects. Pulse splits one damage budget between the original targets and the
 * characters near each child.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Magic.Runtime;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Vfx
{
    internal static class DirectedFireInteraction
    {
        /// <summary>
        /// Shared by all casters; Clear empties it and Close removes a single area.
        /// </summary>
        private static readonly List<Source> Sources=new List<Source>();
        /// <summary>
        /// Layers treated as cover that blocks wind and spreading fire.
        /// </summary>
        private static readonly int CoverMask=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle");
        private static long _eventId;
        /// <summary>
        /// Each call returns a fresh increasing id, which sources compare against their last event.
        /// </summary>
        internal static long NewEvent()=>++_eventId;
        internal static void Clear(){Sources.Clear();}
        internal static Source Register(Player caster,MagicSpellDefinition spell,MagicCastContext context,Vector3 center,float radius,float duration,HitData.DamageTypes damage,Vector3 wallNormal=default(Vector3))
        {
            var source=new Source(caster,spell,context,center,radius,duration,damage,wallNormal);
            Sources.Add(source);
            source.ScheduleClose(duration);
            return source;
        }
        internal static void Wind(long eventId,Vector3 origin,Vector3 direction,float reach,float width)
        {
            // A near-zero direction is ignored; otherwise it is normalized once, so every source
            // measures distances along a unit vector.
            if(direction.sqrMagnitude<0.001f)return;direction.Normalize();
            for(int i=0;i<Sources.Count;i++)Sources[i].Wind(eventId,origin,direction,reach,width);
        }
        internal sealed class Source
        {
            private readonly Player _caster;private readonly MagicSpellDefinition _spell;private readonly MagicCastContext _context;
            private readonly HitData.DamageTypes _damage;
            private readonly Vector3 _center;private readonly Vector3 _wallNormal;private readonly float _radius;private readonly float _ends;
            /// <summary>
            /// Up to two child points; _childEnds is when they stop pulsing.
            /// </summary>
            private readonly Vector3[] _children=new Vector3[2];private int _childCount;private float _childEnds;
            private readonly List<Character> _near=new List<Character>(16);
            private bool _emitted;private long _lastEvent;
            internal Source(Player caster,MagicSpellDefinition spell,MagicCastContext context,Vector3 center,float radius,float duration,HitData.DamageTypes damage,Vector3 wallNormal)
            {_caster=caster;_spell=spell;_context=context;_center=center;_radius=radius;_damage=damage;_ends=Time.time+duration;_wallNormal=wallNormal;}
            private void Close(){Sources.Remove(this);}
            internal void ScheduleClose(float seconds){MagicScheduler.After(seconds,Close);}
            internal void Wind(long eventId,Vector3 origin,Vector3 direction,float reach,float width)
            {
                // DirectedFireInteractionRules.CanEmit decides from the emitted flag and the last
                // event id whether this gust may spread fire.
                if(_caster==null||_caster.IsDead()||Time.time>=_ends||!DirectedFireInteractionRules.CanEmit(_emitted,_lastEvent,eventId,0))return;
                // Children are laid out along the wind's horizontal part, so an almost vertical
                // gust spreads nothing.
                Vector3 side=Vector3.ProjectOnPlane(direction,Vector3.up);if(side.sqrMagnitude<0.001f)return;
                // Finds the point on the gust segment nearest the center. With origin (0,0,-5),
                // direction (0,0,1), reach 10 and center (1,0,0), along is 5 and closest is
                // (0,0,0), 1 unit from the center, which passes when radius plus width is at least
                // 1.
                float along=Mathf.Clamp(Vector3.Dot(_center-origin,direction),0f,reach);
                Vector3 closest=origin+direction*along;
                if((_center-closest).sqrMagnitude>(_radius+width)*(_radius+width))return;
                // A wall-mounted area only catches gusts passing within 1.5 plus width of its
                // plane.
                if(_wallNormal.sqrMagnitude>0.5f&&Mathf.Abs(Vector3.Dot(closest-_center,_wallNormal))>1.5f+width)return;
                // The gust must reach the contact point without hitting cover.
                if(Physics.Linecast(origin,closest,CoverMask,QueryTriggerInteraction.Ignore))return;
                // Children burn for at most three seconds and never past the area's own end.
                side.Normalize();_lastEvent=eventId;_emitted=true;_childEnds=Mathf.Min(_ends,Time.time+3f);
                for(int i=0;i<_children.Length;i++)
                {
                    // Children sit 2 and 4 units downwind, dropped to ground height. The first one
                    // cut off from the center by cover stops the chain, so a blocked first point
                    // yields no children.
                    Vector3 child=_center+side*((i+1)*2f);child.y=MagicFx.GroundY(child);
                    if(Physics.Linecast(_center+Vector3.up*0.3f,child+Vector3.up*0.3f,CoverMask,QueryTriggerInteraction.Ignore))break;
                    _children[_childCount++]=child;FireVfx.Flames(child,1.2f,_childEnds-Time.time,15f,.45f);FireVfx.Embers(child,0.6f,14,.45f);
                }
            }
            /// <summary>
            /// Returns false when there are no children, they have expired, or the caster is gone.
            /// The primary share of the budget is divided among the original targets, with practice
            /// recorded per hit. Each child's share is divided among characters within 1.5 units of
            /// it and in its line of sight.
            /// </summary>
            internal bool Pulse(List<Character> originalTargets,SpellEffectRegistry.PracticeOnce practice,bool selfBurn)
            {
                if(_childCount==0||Time.time>=_childEnds||_caster==null)return false;
                float budget=DirectedFireInteractionRules.Budget(originalTargets.Count);
                float primary=DirectedFireInteractionRules.PerTarget(budget,DirectedFireInteractionRules.Share(0,_childCount),originalTargets.Count);
                HitData.DamageTypes damage=_damage;damage.Modify(primary);
                for(int i=0;i<originalTargets.Count;i++)practice.Hit(MagicFx.Hit(_caster,originalTargets[i],damage,0f,1f,_spell,null));
                if(selfBurn)MagicFx.SelfBurn(_caster,_context,_center,_radius,damage.m_fire);
                for(int ownerIndex=0;ownerIndex<_childCount;ownerIndex++)
                {
                    _near.Clear();
                    // Spread is attempted against everyone around the child, not only the
                    // damage-budget leftovers, but still shares the original pulse budget.
                    var candidates=MagicQuery.All;
                    for(int i=0;i<candidates.Count;i++)
                    {
                        Character t=candidates[i];
                        if(MagicFx.IsValidTarget(_caster,t)&&Vector3.SqrMagnitude(t.transform.position-_children[ownerIndex])<=1.5f*1.5f&&!Physics.Linecast(_children[ownerIndex]+Vector3.up*0.3f,t.GetCenterPoint(),CoverMask,QueryTriggerInteraction.Ignore))_near.Add(t);
                    }
                    float spread=DirectedFireInteractionRules.PerTarget(budget,DirectedFireInteractionRules.Share(ownerIndex+1,_childCount),_near.Count);
                    for(int i=0;i<_near.Count;i++)
                    {
                        // Spread hits are burning hits that raise no skill, aimed from the child
                        // toward the character.
                        HitData hit=new HitData{m_point=_near[i].GetCenterPoint(),m_dir=(_near[i].transform.position-_children[ownerIndex]).normalized,m_skill=Skills.SkillType.None,m_skillRaiseAmount=0f,m_hitType=HitData.HitType.Burning};
                        // Fire scales with the child's share and with the school rank's burn
                        // bonus.
                        hit.m_damage.m_fire=_damage.m_fire*spread*(1f+MagicSchoolEffectRules.FireBurnBonus(_context.SchoolRank));
                        // The child is a continuation of the existing contact,
                        // not a second magical event.
                        BasicAttackClassification.MarkDerived(hit,_lastEvent);_near[i].Damage(hit);
                    }
                }
                return true;
            }
        }
    }
}
