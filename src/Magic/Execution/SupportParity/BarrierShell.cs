/*
 * Draws a barrier around a character as a child object that moves with it. It either replays the
 * game's staff shield start effect in the spell's colour, or spins six see-through hexagon plates.
 * Attach makes the shell under the child name given as purpose, and Hit and Break find it again by
 * that same name, so callers must pass the same purpose string each time. Plates flash brighter
 * after a hit and fade back over HitFade seconds. The shell removes itself when its owner dies, on
 * Break, or when its lifetime ends, and frees its per-plate materials when destroyed, while the
 * hexagon texture is built once and shared.
 */
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal sealed class BarrierShell : MonoBehaviour
    {
        private const int Plates = 6; private const float PlateSize = .55f; private const float Spin = 55f;
        /// <summary>
        /// Plate alpha rests at PlateAlpha, jumps toward HitAlpha right after a hit and eases back
        /// over HitFade seconds. Place also uses HitFade as the up and down offset between
        /// neighbouring plates.
        /// </summary>
        private const float PlateAlpha = .32f, HitAlpha = .8f, HitFade = .35f;
        /// <summary>
        /// Shared by all shells: the built texture and the result of the shield effect lookup.
        /// _vanillaSearched keeps a failed lookup from being repeated.
        /// </summary>
        private static Texture2D _hex; private static StatusEffect _vanilla; private static bool _vanillaSearched;
        /// <summary>
        /// _hitAt starts far in the past, so plates open at resting alpha instead of flashing.
        /// </summary>
        private Character _actor; private Color _color; private float _radius, _height, _angle, _hitAt = -10f;
        private Transform[] _plates; private Material[] _materials;
        internal static bool Attach(Character actor, string purpose, BarrierLook look, float radius, float seconds, Color color)
        {
            // Returns false for the Sphere look, so the caller can draw its own sphere instead.
            if(actor==null||look==BarrierLook.Sphere)return false;
            // An existing shell with the same purpose is destroyed first, so casting again
            // replaces the shell instead of stacking a second one.
            var old=actor.transform.Find(purpose);if(old!=null)Destroy(old.gameObject);
            var go=new GameObject(purpose);go.transform.SetParent(actor.transform,false);var shell=go.AddComponent<BarrierShell>();
            // The shell sits at half the character's height but never lower than 0.5, e.g. a
            // character 1.8 tall gives 0.9.
            shell._actor=actor;shell._color=color;shell._radius=radius;shell._height=Mathf.Max(.5f,actor.GetHeight()*.5f);
            go.transform.localPosition=Vector3.up*shell._height;
            // Only the default look tries the game effect. If that fails, or for any other look,
            // hexagon plates are built.
            if(!(look==default(BarrierLook)&&shell.BuildVanilla()))shell.BuildHexagons();
            actor.m_onDeath+=shell.Died;
            // A lifetime of zero or less keeps the shell until death or Break.
            if(seconds>0f)Destroy(go,seconds);
            return true;
        }
        internal static bool Hit(Character actor,string purpose)
        {
            var shell=Find(actor,purpose);if(shell==null)return false;
            shell._hitAt=Time.time;
            // A shell without plates has no flash to show, so a hit effect is spawned at its
            // position instead.
            if(shell._plates==null)MagicFx.Visual("fx_StaffShield_Hit",shell.transform.position,1f);
            return true;
        }
        internal static bool Break(Character actor,string purpose)
        {
            var shell=Find(actor,purpose);if(shell==null)return false;
            MagicFx.Visual("fx_StaffShield_Hit",shell.transform.position,1f);
            Destroy(shell.gameObject);
            return true;
        }
        private static BarrierShell Find(Character actor,string purpose)
        {
            var child=actor!=null?actor.transform.Find(purpose):null;
            return child!=null?child.GetComponent<BarrierShell>():null;
        }
        private bool BuildVanilla()
        {
            var effect=VanillaShield();if(effect==null||effect.m_startEffects==null||!effect.m_startEffects.HasEffects())return false;
            var created=effect.m_startEffects.Create(_actor.GetCenterPoint(),_actor.transform.rotation,transform,1f);
            if(created==null||created.Length==0)return false;
            foreach(var root in created)
            {
                if(root==null)continue;
                foreach(var particle in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Only the colour channels change; each particle keeps its own start alpha.
                    var main=particle.main;var color=main.startColor.color;main.startColor=new Color(_color.r,_color.g,_color.b,color.a);
                }
            }
            return true;
        }
        private static StatusEffect VanillaShield()
        {
            if(_vanillaSearched)return _vanilla;
            _vanillaSearched=true;
            var db=ObjectDB.instance;if(db==null)return null;
            // Looks the effect up by name hash first, then falls back to the first shield status
            // effect whose name contains "staff".
            _vanilla=db.GetStatusEffect("Staff_shield".GetStableHashCode());
            if(_vanilla==null)foreach(var item in db.m_StatusEffects)if(item is SE_Shield&&item.name.ToLowerInvariant().Contains("staff")){_vanilla=item;break;}
            if(_vanilla==null)Debug.LogWarning("[PRIRONOR.Magic] Staff of Protection effect not found; barriers use hexagons.");
            return _vanilla;
        }
        private void BuildHexagons()
        {
            _plates=new Transform[Plates];_materials=new Material[Plates];
            for(int i=0;i<Plates;i++)
            {
                var plate=GameObject.CreatePrimitive(PrimitiveType.Quad);var collider=plate.GetComponent<Collider>();
                // Plates are only visual, so their colliders are removed and take no part in
                // physics.
                if(collider!=null){collider.enabled=false;Destroy(collider);}
                plate.name="MT_BarrierHex";plate.transform.SetParent(transform,false);plate.transform.localScale=Vector3.one*PlateSize;
                var renderer=plate.GetComponent<MeshRenderer>();renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
                // Each plate gets its own material so its colour can be set every frame; OnDestroy
                // frees these materials.
                _materials[i]=MagicMaterials.New(Hex(),_color);renderer.sharedMaterial=_materials[i];_plates[i]=plate.transform;
            }
            Place();
        }
        private void Update(){if(_plates!=null){_angle+=Spin*Time.deltaTime;Place();}}
        private void Place()
        {
            // Worked example: 0.1 s after a hit, hit is 1-0.1/0.35≈0.71 and alpha is about
            // 0.32+0.48×0.71≈0.66. After 0.35 s it is back to 0.32.
            float hit=Mathf.Clamp01(1f-(Time.time-_hitAt)/HitFade);var color=new Color(_color.r,_color.g,_color.b,Mathf.Lerp(PlateAlpha,HitAlpha,hit));
            for(int i=0;i<_plates.Length;i++)
            {
                // Plates sit 60 degrees apart and the ring turns 55 degrees per second. The pulse
                // bobs each plate by up to 0.18, with a different phase per plate.
                float angle=(_angle+i*360f/_plates.Length)*Mathf.Deg2Rad,pulse=Mathf.Sin(Time.time*1.6f+i)*.18f;
                var outward=new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle));
                _plates[i].localPosition=outward*_radius+Vector3.up*((i%2==0?HitFade:-HitFade)+pulse);
                // Points each plate's forward axis at the shell's centre, using the shell's world
                // rotation.
                _plates[i].rotation=Quaternion.LookRotation(-(transform.rotation*outward));
                var material=_materials[i];if(material.HasProperty("_TintColor"))material.SetColor("_TintColor",color);if(material.HasProperty("_Color"))material.SetColor("_Color",color);
            }
        }
        /// <summary>
        /// The Unity null check skips a shell that was already destroyed when the death event
        /// fires.
        /// </summary>
        private void Died(){if(this!=null)Destroy(gameObject);}
        private void OnDestroy()
        {
            if(_actor!=null)_actor.m_onDeath-=Died;
            if(_materials!=null)foreach(var material in _materials)if(material!=null)Destroy(material);
        }
        private static Texture2D Hex()
        {
            if(_hex!=null)return _hex;
            _hex=new Texture2D(64,64,TextureFormat.RGBA32,false){name="MT_BarrierHex",hideFlags=HideFlags.HideAndDontSave};
            for(int y=0;y<64;y++)for(int x=0;x<64;x++)
            {
                // Each pixel centre is mapped to -1..1 and folded to its absolute value; d then
                // grows outward from the middle in a six-sided shape.
                float ux=Mathf.Abs((x+.5f)/64f*2f-1f),uy=Mathf.Abs((y+.5f)/64f*2f-1f),d=Mathf.Max(ux*.866f+uy*.5f,uy);
                // The bright rim peaks at d=0.88 and fades to nothing 0.08 to either side, with a
                // faint 0.22 fill inside. The centre pixel gets only the fill.
                float edge=Mathf.Clamp01(1f-Mathf.Abs(d-.88f)/.08f),fill=d<.88f?.22f:0f;
                _hex.SetPixel(x,y,new Color(1,1,1,Mathf.Max(edge,fill)));
            }
            _hex.Apply();return _hex;
        }
    }
}
