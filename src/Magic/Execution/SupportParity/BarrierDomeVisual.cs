/*
 * Spawns the pale blue dome visual by passing its colour to HoneycombDomeVisual. The component's
 * Update scales its own object in and out over the zone's lifetime and then destroys it.
 * ForceField finds and caches the first loaded material whose name contains "forcefield" or
 * "force_field".
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    /// <summary>Barrier dome visual: a pale blue honeycomb dome that grows in and collapses.</summary>
    internal sealed class BarrierDomeVisual : MonoBehaviour
    {
        private const bool ClearOnly=true;
        private static Material _vanilla;
        private static bool _searched;
        private float _born,_until,_radius;
        internal static void Create(Vector3 center,float radius,float seconds)
        {
            HoneycombDomeVisual.Create(center, radius, seconds, new Color(.45f,.75f,1f,1f));
        }
        private static Material ForceField()
        {
            // The early return also needs a found material, so a failed search runs again on the
            // next call.
            if(_searched&&_vanilla!=null)return _vanilla;_searched=true;
            Material[] all=UnityEngine.Resources.FindObjectsOfTypeAll<Material>();
            for(int i=0;i<all.Length;i++)
            {
                string n=all[i]!=null?all[i].name.ToLowerInvariant():"";
                if(n.Contains("forcefield")||n.Contains("force_field")){_vanilla=all[i];break;}
            }
            return _vanilla;
        }
        private void Update()
        {
            float now=Time.time;
            // Grows over the first 0.8 s and collapses over the last second, and the scale follows
            // whichever factor is smaller. Example: radius 5 at 0.4 s gives SmoothStep of 0.5, so
            // the scale is 5.
            float grow=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((now-_born)/.8f));
            float collapse=Mathf.Clamp01((_until-now)/1f);
            transform.localScale=Vector3.one*_radius*2f*Mathf.Min(grow,collapse);
            if(now>=_until)Destroy(gameObject);
        }
    }
}
