/*
 * Builds a short-lived effect on its own GameObject. Begin picks a lifetime and a shape from kind:
 * either one jagged line (kind 1) or a ring of child parts, which are spheres for kind 0 and
 * generated pyramid shards otherwise. Update then moves each part from its origin along a fixed
 * velocity until the lifetime runs out and the object destroys itself. OnDestroy frees the
 * material and mesh that Begin created. A Harmony postfix on Game.Start calls
 * ElementalTechniqueVfx.Register.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Techniques.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime;
internal sealed class ElementalTechniqueVisual : MonoBehaviour {
    Material _material;
    Mesh _shard;
    Transform[] _parts;
    Vector3[] _origins;
    Vector3[] _velocities;
    float _age;
    float _lifetime;
    internal void Begin(int kind, float radius) {
        Shader shader=SwordVisualResources.FindShader("Sprites/Default");
        // Without the shader nothing is built; OnDestroy then finds both resources null.
        if(shader==null){Destroy(gameObject);return;}
        _material=SwordVisualResources.Counted(new Material(shader));
        // Lifetimes are 0.22 s for kind 1, 0.7 s for kind 2, 3 s for kind 0 and 2 s for any other
        // kind. If Begin is never called, _lifetime stays 0 and the first Update destroys the
        // object.
        _lifetime=kind==1?0.22f:kind==2?0.7f:kind==0?3f:2f;
        // Kind 1 returns before _parts is assigned, so Update only runs the lifetime check.
        if(kind==1){Bolt();return;}
        int count=kind==2?12:kind==3?8:8;
        Color color=kind==2?new Color(0.65f,0.9f,1f):kind==0?new Color(0.5f,0.85f,0.12f,0.45f):new Color(0.12f,0.16f,0.12f);
        float size=kind==2?0.25f:0.6f;
        float height=kind==2?1.4f:2.2f;
        _shard=new Mesh();
        // The base is a square of half-width size on the local XZ plane, and vertex 4 is the apex
        // at height.
        _shard.vertices=new[]{new Vector3(-size,0,-size),new Vector3(size,0,-size),new Vector3(size,0,size),new Vector3(-size,0,size),Vector3.up*height};
        // Four side triangles meet at the apex, and two triangles close the base.
        _shard.triangles=new[]{0,4,1,1,4,2,2,4,3,3,4,0,0,1,2,0,2,3};
        _shard.colors=new[]{color,color,color,color,Color.Lerp(color,Color.white,.5f)};
        _shard.RecalculateNormals();
        _parts=new Transform[count];_origins=new Vector3[count];_velocities=new Vector3[count];
        for(int i=0;i<count;i++){
            // Parts are evenly spaced, for example 12 parts at 30° steps.
            float angle=i*Mathf.PI*2f/count;
            Vector3 direction=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
            GameObject part;
            if(kind==0){
                part=GameObject.CreatePrimitive(PrimitiveType.Sphere);
                var collider=part.GetComponent<Collider>();
                // Disabling the collider first matters because Destroy only takes effect at the
                // end of the frame.
                if(collider!=null){collider.enabled=false;Destroy(collider);}
                part.GetComponent<MeshRenderer>().sharedMaterial=_material;
                part.transform.localScale=Vector3.one*radius*0.65f;
            }else{
                part=new GameObject("Shard");
                part.AddComponent<MeshFilter>().sharedMesh=_shard;
                part.AddComponent<MeshRenderer>().sharedMaterial=_material;
            }
            part.transform.SetParent(transform,false);
            _origins[i]=direction*radius*(kind==2?.35f:.75f);
            if(kind==0){_origins[i]=direction*radius*.45f+Vector3.up*.5f;}
            part.transform.localPosition=_origins[i];
            if(kind==2)part.transform.localRotation=Quaternion.FromToRotation(Vector3.up,direction);
            // Kind 2 shards move outward at radius units per second, so over 0.7 s they travel
            // from 0.35·radius to 1.05·radius. Kind 0 spheres rise at 0.25 per second, and the
            // other kinds stay still.
            _velocities[i]=kind==2?direction*radius:kind==0?Vector3.up*.25f:Vector3.zero;
            _parts[i]=part.transform;
            if(kind==3)Flame(part.transform);
        }
        // Shards take their color from mesh vertex colors, while kind 0 spheres are tinted through
        // the shared material instead.
        if(kind==0)_material.color=color;
    }
    void Bolt(){
        var line=gameObject.AddComponent<LineRenderer>();
        line.sharedMaterial=_material;line.useWorldSpace=false;line.positionCount=10;line.startWidth=line.endWidth=.16f;
        line.startColor=line.endColor=new Color(.55f,.85f,1f);
        // Ten points run from 8 units above the object down to its origin (i/9 goes from 0 to 1).
        // Every point except the last is jittered by up to ±0.55 on X and Z.
        for(int i=0;i<10;i++){line.SetPosition(i,Vector3.up*(8*(1-i/9f))+(i==9?Vector3.zero:new Vector3(UnityEngine.Random.Range(-.55f,.55f),0,UnityEngine.Random.Range(-.55f,.55f))));}
    }
    void Flame(Transform parent){
        var fire=new GameObject("GreenFire");fire.transform.SetParent(parent,false);
        var line=fire.AddComponent<LineRenderer>();line.sharedMaterial=_material;line.useWorldSpace=false;line.positionCount=16;line.startWidth=.18f;line.endWidth=.03f;
        line.startColor=line.endColor=new Color(.15f,1f,.3f);
        // The points form a helix: 0.8 rad per step at radius 0.6, rising 0.12 per step to 1.8 in
        // the parent's local space.
        for(int i=0;i<16;i++){float angle=i*.8f;line.SetPosition(i,new Vector3(Mathf.Cos(angle)*.6f,i*.12f,Mathf.Sin(angle)*.6f));}
    }
    void Update(){
        _age+=Time.deltaTime;
        if(_age>=_lifetime){Destroy(gameObject);return;}
        if(_parts==null)return;
        // Position is computed from total age rather than added up frame by frame, so frame time
        // does not build up drift.
        for(int i=0;i<_parts.Length;i++)if(_parts[i]!=null)_parts[i].localPosition=_origins[i]+_velocities[i]*_age;
    }
    void OnDestroy(){if(_shard!=null)Destroy(_shard);if(_material!=null)Destroy(_material);}
}
/// <summary>
/// Runs after Game.Start completes.
/// </summary>
[HarmonyPatch(typeof(Game),"Start")] internal static class ElementalTechniqueRegistrationPatch { static void Postfix()=>ElementalTechniqueVfx.Register(); }
