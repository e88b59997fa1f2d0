/*
 * Draws seven spectral daggers that orbit a followed transform and, on demand, fly out to a point
 * and back. Strike picks blades round-robin and records each flight's start and end. Update,
 * called every frame by the aura, places each blade on its orbit or along its strike path and
 * toggles visibility. When the mesh or material cannot be loaded, no root is made and every method
 * does nothing.
 */
using System.Reflection;
using UnityEngine;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Sword;

namespace PRIRONOR.Weapons.Knives
{
    internal sealed class KnifeDanceShards
    {
        /// <summary>
        /// Strike timing is 0.16 s out and 0.22 s back, so a blade stays busy for 0.38 s.
        /// </summary>
        private const int Count=7; private const float Flight=.16f, Return=.22f;
        /// <summary>
        /// One material is created once and shared by all instances.
        /// </summary>
        private static Material _material;
        private readonly GameObject _root; private readonly Transform _follow; private readonly Transform[] _blades=new Transform[Count];
        private readonly Vector3[] _from=new Vector3[Count],_end=new Vector3[Count];
        private readonly float[] _started=new float[Count]; private readonly bool[] _striking=new bool[Count];
        private int _next;
        internal KnifeDanceShards(Transform follow)
        {
            _follow=follow;
            var mesh=SwordEmbeddedModel.LoadGeometry(typeof(KnifeDanceShards).Assembly,"knife_dance_spectral");
            if (mesh==null) return;
            if (_material==null) _material=SwordVisualResources.Counted(GhostSilhouette.Create(new Color(.75f,.4f,1f,.65f)));
            if (_material==null) { Debug.LogWarning("PRIRONOR.Weapons: spectral dagger material unavailable."); return; }
            _root=new GameObject("MT_SpectralDaggerDance");
            for (int i=0;i<Count;i++)
            {
                var blade=new GameObject("SpectralDagger"); blade.transform.SetParent(_root.transform,false);
                blade.AddComponent<MeshFilter>().sharedMesh=mesh;
                var renderer=blade.AddComponent<MeshRenderer>(); renderer.sharedMaterial=_material;
                renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
                _blades[i]=blade.transform;
            }
            // Places the blades on their orbit at once instead of leaving them at the root's
            // origin until the first frame.
            Update(true);
        }
        internal void Strike(Vector3 point)
        {
            if (_root==null||_follow==null||!_root.activeSelf) return;
            // Blades are used round-robin; after index 6 the next strike uses 0, so an eighth
            // strike within 0.38 s retargets a blade mid-flight.
            int index=_next; _next=(_next+1)%Count;
            _from[index]=_blades[index].position; _end[index]=point; _started[index]=Time.time; _striking[index]=true;
        }
        internal void Update(bool visible)
        {
            if (_root==null) return;
            if (_root.activeSelf!=visible) _root.SetActive(visible);
            if (!visible||_follow==null) return;
            float now=Time.time;
            for (int i=0;i<Count;i++)
            {
                // Even blades orbit at 0.9 rad/s and odd ones at -0.7, starting evenly spaced.
                // Their radius is 1.1, and their heights are 0.85, 1.13 or 1.41 with a 0.08 bob.
                float angle=now*(i%2==0?.9f:-.7f)+i*Mathf.PI*2f/Count;
                var ring=_follow.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*1.1f+Vector3.up*(.85f+i%3*.28f+Mathf.Sin(now*1.7f+i)*.08f);
                if (_striking[i])
                {
                    // The outbound leg eases in with p squared. The return smooth-steps from the
                    // point to the blade's orbit slot, which keeps moving during the return.
                    float age=now-_started[i], p=age<Flight?age/Flight:(age-Flight)/Return;
                    var at=age<Flight?Vector3.Lerp(_from[i],_end[i],p*p):Vector3.Lerp(_end[i],ring,Mathf.SmoothStep(0,1,p));
                    var direction=age<Flight?_end[i]-_from[i]:ring-_end[i]; _blades[i].position=at;
                    // Rotation is kept from the previous frame when the path direction is nearly
                    // zero, since LookRotation cannot use it.
                    if (direction.sqrMagnitude>.001f) _blades[i].rotation=Quaternion.LookRotation(direction);
                    if (age>=Flight+Return) _striking[i]=false;
                }
                else { _blades[i].position=ring; _blades[i].rotation=Quaternion.LookRotation(new Vector3(-Mathf.Sin(angle),.5f,Mathf.Cos(angle))); }
            }
        }
        internal void Destroy() { if (_root!=null) UnityEngine.Object.Destroy(_root); }
    }
}
