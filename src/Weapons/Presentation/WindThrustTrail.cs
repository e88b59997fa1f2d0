/*
 * Draws a brief wind-coloured thrust effect as three parallel trails that follow the actor for a
 * short travel time, then stop emitting and fade out. Play keeps one component per actor and
 * reuses it, so a new thrust restarts the effect. Begin resets the timers, creates the trail
 * renderers on first use and fires an opening shockwave. Update moves the trails with the actor
 * until the travel time ends, fires a second shockwave, then disables the component once the fade
 * window passes. OnDisable clears the trails.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;
namespace PRIRONOR.Weapons.Presentation;
internal sealed class WindThrustTrail : MonoBehaviour
{
    private static readonly Color Wind = new Color(0.45f, 0.85f, 1f);
    /// <summary>
    /// Index 1 is the wider centre trail; the offset (i-1)*0.32 puts the others at -0.32 and +0.32
    /// along _side.
    /// </summary>
    private readonly TrailRenderer[] _trails = new TrailRenderer[3];
    private Humanoid _actor;
    private Vector3 _direction;
    private Vector3 _side;
    private float _travelUntil;
    private float _fadeUntil;
    private bool _arrived;
    /// <summary>
    /// Does nothing when slash effects are turned off; otherwise it adds the component only if the
    /// actor lacks one.
    /// </summary>
    internal static void Play(Humanoid actor,Vector3 origin,Vector3 direction,float duration=0.18f)
    {
        if(!SwordPresentationConfig.SlashEffects)return;
        var trail=actor.GetComponent<WindThrustTrail>();
        if(trail==null)trail=actor.gameObject.AddComponent<WindThrustTrail>();
        trail.Begin(actor,origin,direction,duration);
    }
    private void Begin(Humanoid actor,Vector3 origin,Vector3 direction,float duration)
    {
        _actor=actor;
        _direction=direction.normalized;
        // This is the horizontal perpendicular used to spread the trails; a straight-up or
        // straight-down direction gives a zero vector, so all three trails overlap.
        _side=Vector3.Cross(Vector3.up,_direction).normalized;
        _travelUntil=Time.time+duration;
        // The 0.4 s fade window matches trail.time, so the last points have faded by the time the
        // component disables itself.
        _fadeUntil=_travelUntil+.4f;
        _arrived=false;
        for(int i=0;i<_trails.Length;i++)
        {
            var trail=_trails[i];
            if(trail==null)
            {
                var child=new GameObject("MT_WindThrustTrace");
                child.transform.SetParent(transform,false);
                trail=child.AddComponent<TrailRenderer>();
                _trails[i]=trail;
                trail.sharedMaterial=SwordVisualResources.Line;
                trail.time=.4f;
                trail.minVertexDistance=.08f;
                trail.widthMultiplier=i==1?.11f:.055f;
                trail.startColor=Wind;trail.endColor=new Color(Wind.r,Wind.g,Wind.b,0);
                trail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;trail.receiveShadows=false;
            }
            // Emission stops and the trail is cleared before it is moved, so no segment is drawn
            // from where the previous thrust ended.
            trail.emitting=false;
            trail.Clear();
            trail.transform.position=origin+_side*((i-1)*.32f);
            // Seeds the first point at the start position so the trail begins exactly there.
            trail.AddPosition(trail.transform.position);
            trail.emitting=true;
        }
        enabled=true;
        SwordRingVisual.Shockwave(origin,_direction,Wind,1.2f);
    }
    private void Update()
    {
        // When the actor is destroyed or dead, the effect stops at once and OnDisable clears the
        // trails.
        if(_actor==null||_actor.IsDead())
        {
            enabled=false;
            return;
        }
        if(!_arrived)
        {
            // After Begin, the trails follow the actor one unit above its feet; the origin passed
            // to Begin only sets the starting points.
            var origin=_actor.transform.position+Vector3.up;
            for(int i=0;i<_trails.Length;i++)
                _trails[i].transform.position=origin+_side*((i-1)*.32f);
            if(Time.time>=_travelUntil)
            {
                _arrived=true;
                for(int i=0;i<_trails.Length;i++)
                    _trails[i].emitting=false;
                SwordRingVisual.Shockwave(origin,_direction,Wind,1.1f);
            }
        }
        // With the default 0.18 s duration, emission ends at start+0.18 and the component disables
        // at start+0.58.
        if(Time.time>=_fadeUntil)enabled=false;
    }
    private void OnDisable()
    {
        for(int i=0;i<_trails.Length;i++)
            if(_trails[i]!=null)
            {
                _trails[i].emitting=false;
                _trails[i].Clear();
            }
    }
}
