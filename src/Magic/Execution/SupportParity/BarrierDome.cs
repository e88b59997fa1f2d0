/*
 * Keeps a shared list of timed spherical zones that push hostile creatures out and destroy the
 * projectiles they fire inside. Cast adds a zone locally and broadcasts it over a routed RPC, and
 * receiving peers validate the values and add their own copy. A persistent enforcer object calls
 * Tick every frame to expire zones and relocate owned blocked characters. A Harmony prefix on
 * Projectile.FixedUpdate removes owned projectiles from blocked owners that fly into any zone. The
 * ZNet.Awake postfix registers the RPC once the routed RPC system exists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Runtime;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    [HarmonyPatch(typeof(ZNet),"Awake")]
    internal static class BarrierDomeRpcPatch
    {
        private static void Postfix(){ElementalVfxRpc.Initialize();BarrierDome.Initialize();}
    }
    [HarmonyPatch(typeof(Projectile),"FixedUpdate")]
    internal static class BarrierDomeProjectilePatch
    {
        /// <summary>
        /// These refs read the projectile's m_nview and m_owner fields by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile,ZNetView> View=AccessTools.FieldRefAccess<Projectile,ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Projectile,Character> Owner=AccessTools.FieldRefAccess<Projectile,Character>("m_owner");
        private static bool Prefix(Projectile __instance)
        {
            if(!BarrierDome.Any)return true;ZNetView view=View(__instance);
            if(view==null||!view.IsValid()||!view.IsOwner())return true;Character owner=Owner(__instance);
            if(owner==null||!BarrierDome.Blocked(owner))return true;
            Vector3 center;float radius;if(!BarrierDome.Inside(__instance.transform.position,.3f,out center,out radius))return true;
            // Returning false skips the original FixedUpdate for the projectile just destroyed.
            MagicFx.Visual("fx_StaffShield_Hit",__instance.transform.position,1f);view.Destroy();return false;
        }
    }
    internal sealed class BarrierDomeEnforcer : MonoBehaviour
    {
        private void Update(){using(MagicProfiler.Measure("BarrierDome.Tick")) BarrierDome.Tick();}
    }
    /// <summary>Short-lived shared containment field. Players, tamed allies and passive animals pass through.</summary>
    internal static class BarrierDome
    {
        private const string Endpoint="MT_Magic_BarrierDome_v1";
        private sealed class Zone{ public Vector3 Center;public float Radius,Until;}
        private static readonly List<Zone> Zones=new List<Zone>();
        private static ZRoutedRpc _router;
        private static BarrierDomeEnforcer _enforcer;
        internal static bool Any=>Zones.Count>0;
        internal static void Initialize()
        {
            // The identity check prevents double registration. A new router instance registers
            // again and drops zones left over from the earlier session.
            ZRoutedRpc router=ZRoutedRpc.instance;if(router==null||router==_router)return;
            router.Register<Vector3,float,float>(Endpoint,Receive);_router=router;Zones.Clear();
        }
        internal static void Cast(Vector3 center,float radius,float seconds)
        {
            Initialize();Add(center,radius,seconds);
            // Receive ignores the message when it comes back from this session's own ID, so the
            // caster does not add a second zone.
            if(_router!=null){MagicProfiler.CountRpc();_router.InvokeRoutedRPC(0L,Endpoint,center,radius,seconds);}
        }
        private static void Receive(long sender,Vector3 center,float radius,float seconds)
        {
            if(ZDOMan.instance!=null&&sender==ZDOMan.GetSessionID())return;
            // Remote values must have a radius from 1 to 30 and a duration above 0 up to 600
            // seconds, and NaN is rejected. A local Cast is not range-checked.
            if(float.IsNaN(radius)||radius<1f||radius>30f||float.IsNaN(seconds)||seconds<=0f||seconds>600f)return;Add(center,radius,seconds);
        }
        private static void Add(Vector3 center,float radius,float seconds)
        {
            Zones.Add(new Zone{Center=center,Radius=radius,Until=Time.time+seconds});
            // The enforcer is created once and kept across scene loads so Tick keeps running.
            if(_enforcer==null){GameObject go=new GameObject("MT_Magic_BarrierDomes");UnityEngine.Object.DontDestroyOnLoad(go);_enforcer=go.AddComponent<BarrierDomeEnforcer>();}
            if(!ElementalVfxRpc.Headless)BarrierDomeVisual.Create(center,radius,seconds);
        }
        internal static bool Blocked(Character c)
        {return c!=null&&!c.IsPlayer()&&!c.IsTamed()&&!c.IsDead()&&c.GetFaction()!=Character.Faction.Players&&c.GetFaction()!=Character.Faction.AnimalsVeg;}
        internal static bool Inside(Vector3 point,float margin,out Vector3 center,out float radius)
        {
            // The first zone in list order that contains the point wins. The margin widens the
            // test, so a radius of 5 with a margin of 0.6 matches within 5.6.
            for(int i=0;i<Zones.Count;i++){Zone z=Zones[i];if((point-z.Center).sqrMagnitude<(z.Radius+margin)*(z.Radius+margin)){center=z.Center;radius=z.Radius;return true;}}
            center=Vector3.zero;radius=0f;return false;
        }
        internal static void Tick()
        {
            // Iterates backwards so RemoveAt does not skip entries.
            float now=Time.time;for(int i=Zones.Count-1;i>=0;i--)if(now>=Zones[i].Until)Zones.RemoveAt(i);if(Zones.Count==0)return;
            List<Character> active=MagicQuery.All;
            for(int i=0;i<active.Count;i++)
            {
                // Only the owning peer moves a character, so peers never fight over its position.
                Character c=active[i];if(!Blocked(c)||!c.IsOwner())continue;Vector3 p=c.transform.position;Vector3 z;float r;
                // Pushes horizontally away from the centre, and falls back to the character's
                // forward direction when it stands almost at the centre.
                if(!Inside(p,.6f,out z,out r))continue;Vector3 outward=p-z;outward.y=0f;if(outward.sqrMagnitude<.01f)outward=c.transform.forward;outward.Normalize();
                // Example: centre (0,0,0), r=5, character at x=2 gives a target at x=6.2 with its
                // height kept.
                Vector3 target=z+outward*(r+1.2f);target.y=p.y;
                float ground;if(ZoneSystem.instance!=null&&ZoneSystem.instance.GetGroundHeight(target,out ground)&&ground>target.y)target.y=ground;
                // The Rigidbody position is set too, and the outward and upward velocity carries
                // the character clear of the edge.
                c.transform.position=target;Rigidbody body=c.GetComponent<Rigidbody>();if(body!=null){body.position=target;body.velocity=outward*6f+Vector3.up*2f;}
            }
        }
        internal static void Cleanup(){Zones.Clear();}
    }
}
