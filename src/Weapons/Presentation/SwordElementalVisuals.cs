/*
 * Plays the sound and, when slash effects are enabled, the visuals for sword elemental hits: a
 * swamp smoke burst, a lightning strike with ground branches, an ice ground burst and a wrath
 * shock with earth spikes. Each effect method plays its audio before the SlashEffects check, so
 * sound still plays when visuals are off. Visual objects are built from line renderers under a
 * temporary root GameObject that is destroyed after a fraction of a second. Random angles and
 * offsets make each effect look different, and WrathSpikes turns a sword skill level into a spike
 * count that Wrath accepts.
 */
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace PRIRONOR.Weapons.Presentation
{
    internal static class SwordElementalVisuals
    {
        static readonly Color Poison = new Color(0.50f,0.85f,0.12f);
        static readonly Color Lightning = new Color(0.55f,0.85f,1f);
        static readonly Color Frost = new Color(0.65f,0.90f,1f);
        static readonly Color Fire = new Color(0.15f,1f,0.3f);
        /// <summary>
        /// Upper bound on spikes, used both by WrathSpikes and by the clamp inside Wrath.
        /// </summary>
        public const int MaxWrathSpikes = 6;

        public static void Swamp(Vector3 point, float radius)
        {
            SwordSourceAudio.Play(point, "rotura");
            if (!SwordPresentationConfig.SlashEffects) return;
            SwordBowVisuals.ColoredSmoke(point,radius,1.4f,new Color(0.30f,0.48f,0.08f));
            SwordGroundBurstVisual.Show(point,radius,false);
        }

/// <summary>Shows a lightning bolt striking the point, with branches spreading over the ground.</summary>
        public static void Thunder(Vector3 point)
        {
            SwordSourceAudio.Play(point, "trueno");
            if (!SwordPresentationConfig.SlashEffects) return;
            var root=new GameObject("MT_RayoTecnica");
            var bolt=SwordVisualResources.NewLine(root.transform,true,AnimationCurve.Constant(0f,1f,0.16f));
            bolt.positionCount=10; bolt.startColor=bolt.endColor=Lightning;
            // Points run from 8 units above the target down to it (i=0 gives y=8, i=9 gives y=0).
            // Every point but the last is jittered sideways, so the bolt zigzags but always ends
            // exactly on the target.
            for(var i=0;i<10;i++){ var y=8f*(1f-i/9f); var jitter=i==9?Vector3.zero:new Vector3(UnityEngine.Random.Range(-.55f,.55f),0,UnityEngine.Random.Range(-.55f,.55f)); bolt.SetPosition(i,point+Vector3.up*y+jitter); }
            UnityEngine.Object.Destroy(root,0.22f);
            SwordPassiveVisuals.Flash(point+Vector3.up*0.2f,Lightning);
            GroundBranches(point + Vector3.up * 0.08f);
        }

        internal static void GroundBranches(Vector3 point)
        {
            var root = new GameObject("MT_RayoSuelo");
            // Random.Range with int bounds excludes the upper bound, so 5 to 7 branches are drawn,
            // spread evenly around a random base angle with ±18° of jitter each.
            int count = UnityEngine.Random.Range(5, 8);
            float baseAngle = UnityEngine.Random.value * 360f;
            for (int i = 0; i < count; i++)
            {
                float angle = (baseAngle + i * 360f / count + UnityEngine.Random.Range(-18f, 18f)) * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 lateral = new Vector3(-direction.z, 0f, direction.x);
                float length = UnityEngine.Random.Range(2.2f, 3.6f);
                var branch = SwordVisualResources.NewLine(root.transform, true, AnimationCurve.Linear(0f, 0.09f, 1f, 0.02f));
                branch.positionCount = 8;
                branch.startColor = Color.Lerp(Lightning, Color.white, 0.5f);
                branch.endColor = Lightning;
                for (int p = 0; p < branch.positionCount; p++)
                {
                    float t = p / (branch.positionCount - 1f);
                    // The first point has no sideways offset, so each branch starts at the strike
                    // point. Sideways wander grows along the branch, from 0.4 times the random
                    // offset near the start to 1.4 times at the tip.
                    float side = p == 0 ? 0f : UnityEngine.Random.Range(-0.35f, 0.35f) * (0.4f + t);
                    branch.SetPosition(p, point + direction * (length * t) + lateral * side + Vector3.up * UnityEngine.Random.Range(0f, 0.08f));
                }
                if (UnityEngine.Random.value < 0.6f)
                {
                    var fork = SwordVisualResources.NewLine(root.transform, true, AnimationCurve.Linear(0f, 0.05f, 1f, 0.01f));
                    fork.positionCount = 4; fork.startColor = fork.endColor = Lightning;
                    // Point 4 of 8 sits at t = 4/7, a little past the middle of the branch, where
                    // the optional fork starts.
                    Vector3 origin = branch.GetPosition(4);
                    Vector3 forkDirection = (direction + lateral * (UnityEngine.Random.value < 0.5f ? -0.8f : 0.8f)).normalized;
                    for (int p = 0; p < 4; p++) fork.SetPosition(p, origin + forkDirection * (1.1f * p / 3f) + lateral * UnityEngine.Random.Range(-0.15f, 0.15f));
                }
            }
            UnityEngine.Object.Destroy(root, 0.30f);
        }
        public static void Ice(Vector3 center,float radius,Transform follow=null)
        {
            SwordSourceAudio.Play(center, "hielo");
            SwordGroundBurstVisual.Show(center,radius,true);
        }
        /// <summary>
        /// Example: skill 60 gives 2 + floor(2.4) = 4 spikes, skill 100 gives 6, and skill 200
        /// would give 10 but is clamped to 6. A negative skill counts as 0, which gives 2.
        /// </summary>
        public static int WrathSpikes(float swordSkill)=>Mathf.Clamp(2+Mathf.FloorToInt(Mathf.Max(0f,swordSkill)/25f),2,MaxWrathSpikes);

        public static void Wrath(Vector3 feet,float radius,int spikes=4,bool opening=true)
        {
            // Headless servers skip even the earth impact here, unlike the other methods, which
            // still play audio.
            if(GUIManager.IsHeadless()) return;
            PRIRONOR.Weapons.Clubs.ClubEarthFx.Impact(feet,true);
            if(!SwordPresentationConfig.SlashEffects) return;
            // Scale follows radius/5 clamped to 0.6..1.6. Radius 5 gives 1, and radius 2 gives
            // 0.4, which is raised to 0.6.
            float scale=Mathf.Clamp(radius/5f,.6f,1.6f); float heading=UnityEngine.Random.value*90f;
            if(opening) SwordVanillaFx.SpawnInert("Fader_WallOfFire_AOE",feet,Quaternion.Euler(0,heading,0),scale*.5f,2.5f);
            ClubShockRing.Play(feet,radius,opening?.7f:.4f,opening?2:0,true);
            if(opening) PRIRONOR.Weapons.Clubs.ClubEarthFx.Sweep(feet,radius*.7f,1); else PRIRONOR.Weapons.Clubs.ClubEarthFx.Debris(feet,radius*.5f,8);
            GameCamera.instance?.AddShake(feet,12,.45f,false);
            // Opening casts allow up to MaxWrathSpikes spikes and follow-ups at most 2. With 4
            // spikes the step is 90°, and each spike is jittered by up to ±22.5° and placed at
            // 55–85% of the radius.
            spikes=Mathf.Clamp(spikes,1,opening?MaxWrathSpikes:2); float step=360f/spikes;
            for(int i=0;i<spikes;i++){float a=(heading+i*step+UnityEngine.Random.Range(-step*.25f,step*.25f))*Mathf.Deg2Rad;
                SwordEarthSpikeVisual.Create(feet+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*radius*UnityEngine.Random.Range(.55f,.85f),.45f*scale,UnityEngine.Random.Range(1.8f,2.6f)*scale,2.2f,14,true,true);}}
    }
}
