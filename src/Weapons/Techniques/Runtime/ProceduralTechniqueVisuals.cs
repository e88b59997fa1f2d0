/*
 * Short-lived line effects, each a MonoBehaviour whose Init builds LineRenderers with the shared
 * material from SwordTechniqueVfx.GetLineMaterial and schedules its own destruction 0.1 s after
 * its lifetime. Update rebuilds widths, alpha and, for most effects, geometry from elapsed age.
 * The progress value p, which is age over lifetime clamped to 0..1, drives a fade toward zero
 * alpha. Every line uses world space, so an effect stays where it was spawned. Update relies on
 * the fields and renderers that Init sets.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime;

/// <summary>
/// Draws two straight lines between the same points: a wide translucent halo and a narrower core
/// shifted 70% toward white.
/// </summary>
internal sealed class ProceduralBeam : MonoBehaviour {
    LineRenderer _core;
    LineRenderer _halo;
    Color _color;
    float _coreWidth;
    float _haloWidth;
    float _lifetime;
    float _age;
    internal void Init(Vector3 from, Vector3 to, Color color, float coreWidth, float haloWidth, float lifetime) {
        _color = color; _coreWidth = coreWidth; _haloWidth = haloWidth; _lifetime = lifetime;
        Material material = SwordTechniqueVfx.GetLineMaterial();
        // The halo sits on this object and the core on a child, because one GameObject can hold
        // only one renderer.
        _halo = gameObject.AddComponent<LineRenderer>();
        _halo.sharedMaterial = material; _halo.useWorldSpace = true; _halo.positionCount = 2;
        _halo.SetPosition(0, from); _halo.SetPosition(1, to);
        _halo.startWidth = _halo.endWidth = haloWidth;
        _halo.startColor = _halo.endColor = new Color(color.r, color.g, color.b, 0.45f);
        GameObject coreObject = new GameObject("Core"); coreObject.transform.SetParent(transform, false);
        _core = coreObject.AddComponent<LineRenderer>();
        _core.sharedMaterial = material; _core.useWorldSpace = true; _core.positionCount = 2;
        _core.SetPosition(0, from); _core.SetPosition(1, to);
        _core.startWidth = _core.endWidth = coreWidth;
        Color coreColor = Color.Lerp(color, Color.white, 0.7f);
        _core.startColor = _core.endColor = coreColor;
        Destroy(gameObject, lifetime + 0.1f);
    }
    void Update() {
        _age += Time.deltaTime;
        // Alpha is 1 − p², so the fade starts slowly and ends fast. At p = 0.5 alpha is 0.75.
        float progress = Mathf.Clamp01(_age / _lifetime), alpha = 1f - progress * progress;
        if (_halo != null) {
            // The halo widens by up to 30% while it fades, and the core thins to zero width.
            _halo.startWidth = _halo.endWidth = _haloWidth * (1f + 0.3f * progress);
            _halo.startColor = _halo.endColor = new Color(_color.r,_color.g,_color.b,0.45f*alpha);
        }
        if (_core != null) {
            _core.startWidth = _core.endWidth = _coreWidth*alpha;
            Color color=Color.Lerp(_color,Color.white,0.7f);
            _core.startColor = _core.endColor = new Color(color.r,color.g,color.b,alpha);
        }
    }
}

/// <summary>
/// Draws a ring perpendicular to dir that grows to targetRadius and drifts 0.5 units along dir over
/// its lifetime.
/// </summary>
internal sealed class ProceduralShockwave : MonoBehaviour {
    const int Segments=32;
    LineRenderer _line;
    Color _color;
    Vector3 _center;
    Vector3 _dir;
    float _targetRadius;
    float _lifetime;
    float _age;
    internal void Init(Vector3 center, Vector3 dir, Color color, float targetRadius, float lifetime) {
        _center=center; _dir=dir.normalized; _color=color; _targetRadius=targetRadius; _lifetime=lifetime;
        _line=gameObject.AddComponent<LineRenderer>();
        _line.sharedMaterial=SwordTechniqueVfx.GetLineMaterial();
        // Segments + 1 points let the last point (angle 2π) land on the first and close the ring.
        _line.useWorldSpace=true; _line.positionCount=Segments+1;
        _line.startWidth=_line.endWidth=0.15f;
        _line.startColor=_line.endColor=color;
        Destroy(gameObject,lifetime+0.1f);
    }
    void Update() {
        _age+=Time.deltaTime;
        float p=Mathf.Clamp01(_age/_lifetime);
        // Growth eases out as sin(p·π/2); at p = 0.5 the radius is already about 0.71 of the
        // target.
        float r=_targetRadius*Mathf.Sin(p*Mathf.PI*0.5f);
        float a=1f-p;
        _line.startWidth=_line.endWidth=0.15f*a;
        _line.startColor=_line.endColor=new Color(_color.r,_color.g,_color.b,a);
        // right and up span the plane perpendicular to dir. When dir is vertical the cross product
        // is about zero, so world right is used as the fallback.
        Vector3 right=Vector3.Cross(Vector3.up,_dir); if(right.sqrMagnitude<.001f) right=Vector3.right; right.Normalize();
        Vector3 up=Vector3.Cross(_dir,right).normalized;
        for(int i=0;i<=Segments;i++){
            float angle=i*Mathf.PI*2f/Segments;
            Vector3 offset=(right*Mathf.Cos(angle)+up*Mathf.Sin(angle))*r;
            _line.SetPosition(i,_center+_dir*(p*0.5f)+offset);
        }
    }
}

internal sealed class ProceduralDome : MonoBehaviour {
    /// <summary>
    /// 17 points per arc.
    /// </summary>
    const int Arcs=8, PointsPerArc=16+1;
    LineRenderer[] _lines;
    Vector3 _center;
    Color _color;
    float _radius;
    float _age;
    const float Lifetime=0.45f;
    internal void Init(Vector3 center, Color color, float radius) {
        _center=center; _color=color; _radius=radius;
        _lines=new LineRenderer[Arcs];
        Material material=SwordTechniqueVfx.GetLineMaterial();
        for(int i=0;i<Arcs;i++){
            GameObject arc=new GameObject("DomeArc_"+i); arc.transform.SetParent(transform,false);
            LineRenderer lr=arc.AddComponent<LineRenderer>();
            lr.sharedMaterial=material; lr.useWorldSpace=true; lr.positionCount=PointsPerArc;
            lr.startWidth=lr.endWidth=0.14f;
            lr.startColor=lr.endColor=color;
            _lines[i]=lr;
        }
        Destroy(gameObject,Lifetime+0.1f);
    }
    void Update() {
        _age+=Time.deltaTime;
        float p=Mathf.Clamp01(_age/Lifetime);
        float alpha=1f-p;
        // The radius grows from 60% to 100% of _radius.
        float radius=_radius*(0.6f+0.4f*Mathf.Sin(p*Mathf.PI*0.5f));
        for(int a=0;a<Arcs;a++){
            // The eight arcs start 45° apart, and the whole set turns at 2 rad/s.
            float angle=a*Mathf.PI*2f/Arcs+_age*2f;
            // Alternate arcs tilt +35° and −35°, so neighbours lean opposite ways.
            float tilt=(a%2==0?35f:-35f)*Mathf.Deg2Rad;
            Vector3 outward=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
            Vector3 side=Vector3.Cross(Vector3.up,outward).normalized;
            LineRenderer lr=_lines[a]; if(lr==null)continue;
            lr.startWidth=lr.endWidth=0.14f*alpha;
            lr.startColor=lr.endColor=new Color(_color.r,_color.g,_color.b,alpha);
            for(int i=0;i<PointsPerArc;i++){
                float t=2f*i/(PointsPerArc-1)-1f; // -1..1 along the arc
                // At t = 0 a point lies radius straight out. At t = ±1 the angle is ±72°, giving
                // about 0.31·radius outward, ±0.48·radius sideways and ±0.40·radius in height (sin
                // 35° × 0.7), so each arc climbs on one side and dips on the other.
                Vector3 pos=_center+outward*(Mathf.Cos(t*Mathf.PI*0.4f)*radius)+
                            side*(Mathf.Sin(t*Mathf.PI*0.4f)*radius*0.5f)+
                            Vector3.up*(Mathf.Sin(tilt)*t*radius*0.7f);
                lr.SetPosition(i,pos);
            }
        }
    }
}

/// <summary>
/// Draws two crossing diagonal slashes in the vertical plane across dir at pos.
/// </summary>
internal sealed class ProceduralProjectileCut : MonoBehaviour {
    LineRenderer _slash1;
    LineRenderer _slash2;
    float _age;
    const float Lifetime=0.35f;
    internal void Init(Vector3 pos, Vector3 dir) {
        Material material=SwordTechniqueVfx.GetLineMaterial();
        // The sqrMagnitude check catches a vertical or zero dir, whose cross product with up
        // normalizes to zero.
        Vector3 side=Vector3.Cross(Vector3.up,dir).normalized; if(side.sqrMagnitude<.001f)side=Vector3.right;
        Vector3 up=Vector3.up;
        // The endpoints at ±(side ± up)·0.9 give two perpendicular diagonals, each about 2.55
        // units long (2 × 0.9 × √2).
        _slash1=CreateLine("Slash1",pos-(side+up)*0.9f,pos+(side+up)*0.9f,material);
        _slash2=CreateLine("Slash2",pos-(side-up)*0.9f,pos+(side-up)*0.9f,material);
        Destroy(gameObject,Lifetime+0.1f);
    }
    LineRenderer CreateLine(string name, Vector3 from, Vector3 to, Material mat){
        GameObject go=new GameObject(name); go.transform.SetParent(transform,false);
        LineRenderer lr=go.AddComponent<LineRenderer>();
        lr.sharedMaterial=mat; lr.useWorldSpace=true; lr.positionCount=2;
        lr.SetPosition(0,from); lr.SetPosition(1,to);
        lr.startWidth=lr.endWidth=0.18f;
        // Update replaces this lightened color with plain Violet at the fading alpha.
        lr.startColor=lr.endColor=Color.Lerp(SwordTechniqueVfx.Violet,Color.white,0.4f);
        return lr;
    }
    void Update() {
        _age+=Time.deltaTime;
        float p=Mathf.Clamp01(_age/Lifetime);
        float alpha=1f-p;
        Color color=new Color(SwordTechniqueVfx.Violet.r,SwordTechniqueVfx.Violet.g,SwordTechniqueVfx.Violet.b,alpha);
        if(_slash1!=null){
            _slash1.startWidth=_slash1.endWidth=0.18f*alpha;
            _slash1.startColor=_slash1.endColor=color;
        }
        if(_slash2!=null){
            _slash2.startWidth=_slash2.endWidth=0.18f*alpha;
            _slash2.startColor=_slash2.endColor=color;
        }
    }
}

/// <summary>
/// Draws two crescents that start at center and slide apart along the horizontal axis across dir.
/// </summary>
internal sealed class ProceduralSplitMoons : MonoBehaviour {
    LineRenderer _leftMoon;
    LineRenderer _rightMoon;
    Vector3 _center;
    Vector3 _side;
    Vector3 _dir;
    float _size;
    float _age;
    const float Lifetime=0.45f;
    const int Points=16+1;
    internal void Init(Vector3 center, Vector3 dir, float size) {
        _center=center; _dir=dir.normalized;
        _side=Vector3.Cross(Vector3.up,_dir).normalized; if(_side.sqrMagnitude<.001f)_side=Vector3.right;
        _size=size;
        Material material=SwordTechniqueVfx.GetLineMaterial();
        _leftMoon=CreateMoon("LeftMoon",material);
        _rightMoon=CreateMoon("RightMoon",material);
        Destroy(gameObject,Lifetime+0.1f);
    }
    LineRenderer CreateMoon(string name, Material mat){
        GameObject go=new GameObject(name); go.transform.SetParent(transform,false);
        LineRenderer lr=go.AddComponent<LineRenderer>();
        lr.sharedMaterial=mat; lr.useWorldSpace=true; lr.positionCount=Points;
        lr.startWidth=lr.endWidth=0.12f; lr.startColor=lr.endColor=SwordTechniqueVfx.FireOrange;
        return lr;
    }
    void Update() {
        _age+=Time.deltaTime;
        float p=Mathf.Clamp01(_age/Lifetime);
        float alpha=1f-p;
        // Each crescent moves out by p·1.6·size, so they end 3.2·size apart.
        float radius=p*1.6f*_size;
        UpdateArc(_leftMoon,_center-_side*radius,-_side,alpha);
        UpdateArc(_rightMoon,_center+_side*radius,_side,alpha);
    }
    void UpdateArc(LineRenderer lr,Vector3 pos,Vector3 outward,float alpha){
        if(lr==null)return;
        lr.startColor=lr.endColor=new Color(SwordTechniqueVfx.FireOrange.r,SwordTechniqueVfx.FireOrange.g,SwordTechniqueVfx.FireOrange.b,alpha);
        Vector3 up=Vector3.up;
        for(int i=0;i<Points;i++){
            float t=2f*i/(Points-1)-1f;
            float amp=_size*0.6f;
            // The curve is a parabola. The middle point sits at pos, and the tips reach ±0.6·size
            // vertically while curving 0.3·size back toward center, so each crescent bulges away
            // from the other.
            lr.SetPosition(i,pos+up*(t*amp)-outward*(t*t*amp*0.5f));
        }
    }
}

/// <summary>
/// Draws count partial spirals around center that turn together and fade to 70% alpha at most.
/// </summary>
internal sealed class ProceduralRotatingWind : MonoBehaviour {
    const int PointsPerTrace=24;
    LineRenderer[] _traces;
    Vector3 _center;
    Color _color;
    float _radius;
    float _direction;
    float _width;
    float _age;
    const float Lifetime=0.5f;
    /// <summary>
    /// The sign of direction sets the turning sense and the sweep of each trace. A count of zero
    /// leaves Update with nothing to draw.
    /// </summary>
    internal void Init(Vector3 center,float radius,int count,float direction,Color color,float width){
        _center=center; _radius=radius; _direction=direction; _color=color; _width=width;
        _traces=new LineRenderer[count];
        Material m=SwordTechniqueVfx.GetLineMaterial();
        for(int i=0;i<count;i++){
            GameObject go=new GameObject("RotatingTrace_"+i); go.transform.SetParent(transform,false);
            LineRenderer lr=go.AddComponent<LineRenderer>();
            lr.sharedMaterial=m; lr.useWorldSpace=true; lr.positionCount=PointsPerTrace;
            lr.startWidth=lr.endWidth=0.06f*width;
            _traces[i]=lr;
        }
        Destroy(gameObject,Lifetime+0.1f);
    }
    void Update(){
        _age+=Time.deltaTime;
        float p=Mathf.Clamp01(_age/Lifetime), fade=1f-p;
        for(int t=0;t<_traces.Length;t++){
            LineRenderer lr=_traces[t]; if(lr==null)continue;
            lr.startWidth=lr.endWidth=0.06f*_width*fade;
            lr.startColor=lr.endColor=new Color(_color.r,_color.g,_color.b,fade*0.7f);
            // Traces start evenly spaced and rotate at 4·direction rad/s.
            float baseAngle=t*Mathf.PI*2f/_traces.Length+_direction*_age*4f;
            for(int i=0;i<PointsPerTrace;i++){
                float f=i/(PointsPerTrace-1f);
                // Each trace sweeps 0.8π (144°), widens from 0.85 to 1.10 of _radius (f = 1 gives
                // 0.85 + 0.25) and rises 0.15 along its length.
                float angle=baseAngle+_direction*f*Mathf.PI*0.8f;
                float radius=_radius*(0.85f+0.25f*f*f);
                Vector3 pos=_center+new Vector3(Mathf.Cos(angle)*radius,0.15f*f,Mathf.Sin(angle)*radius);
                lr.SetPosition(i,pos);
            }
        }
    }
}

internal sealed class ProceduralSpiralArcs : MonoBehaviour {
    /// <summary>
    /// 25 points per arc.
    /// </summary>
    const int Arcs=3, PointsPerArc=16*1+9;
    LineRenderer[] _lines;
    Vector3 _center;
    Color _color;
    float _radius;
    float _age;
    const float Lifetime=0.55f;
    internal void Init(Vector3 center,Vector3 forward,Color color,float radius){
        _center=center; _color=color; _radius=radius;
        _lines=new LineRenderer[Arcs];
        Material m=SwordTechniqueVfx.GetLineMaterial();
        for(int i=0;i<Arcs;i++){
            GameObject go=new GameObject("SpiralArc_"+i); go.transform.SetParent(transform,false);
            LineRenderer lr=go.AddComponent<LineRenderer>();
            lr.sharedMaterial=m; lr.useWorldSpace=true; lr.positionCount=PointsPerArc;
            lr.startWidth=lr.endWidth=0.16f;
            _lines[i]=lr;
        }
        Destroy(gameObject,Lifetime+0.1f);
    }
    void Update(){
        _age+=Time.deltaTime;
        float p=Mathf.Clamp01(_age/Lifetime), fade=1f-p;
        for(int a=0;a<Arcs;a++){
            LineRenderer lr=_lines[a]; if(lr==null)continue;
            lr.startWidth=lr.endWidth=0.16f*fade;
            lr.startColor=lr.endColor=new Color(_color.r,_color.g,_color.b,fade);
            // The three arcs use radii of 0.4, 0.7 and 1.0 times _radius, each growing from 80% to
            // 100% over the lifetime.
            float r=_radius*(0.4f+0.3f*a)*(0.8f+0.2f*p);
            // Arcs start 120° apart and rotate at 4 rad/s.
            float baseAngle=a*120f*Mathf.Deg2Rad+_age*4f;
            // The base heights are 0.2, 0.05 and −0.1. Each point adds 0.01, so an arc rises 0.24
            // over its 25 points.
            float lift=0.2f-0.15f*a;
            for(int i=0;i<PointsPerArc;i++){
                // Each arc spans 1.5π, which is 270°.
                float f=baseAngle+i/(PointsPerArc-1f)*Mathf.PI*1.5f;
                Vector3 pos=_center+new Vector3(Mathf.Cos(f)*r,lift+i*0.01f,Mathf.Sin(f)*r);
                lr.SetPosition(i,pos);
            }
        }
    }
}
