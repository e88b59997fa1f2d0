/*
 * Shows weapon technique effects on the acting character's owner and mirrors them to other peers.
 * TryPresent checks the actor and flattens the direction. Multi-pulse techniques are scheduled on
 * a SwordVisualSequence, and the rest are sent once. Send draws the effect locally and then
 * broadcasts a 36-byte package over a routed RPC. Receive checks the sender, the package size and
 * its values before drawing the same effect. The handler is registered from a Game.Start postfix
 * and again whenever ZRoutedRpc.instance changes.
 */
using HarmonyLib;
using System;
using System.IO;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques.Rules;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class SwordFamilyPresentation
    {
        /// <summary>
        /// Name of the routed RPC, so peers must use the same string to receive each other's
        /// effects.
        /// </summary>
        const string Rpc="MT_Sword_FamilyPresentation_v3";
        sealed class Definition
        {
            internal readonly string Id;
            internal readonly float Range;
            internal readonly Color Color;
            internal readonly int Pulses;
            internal Definition(string id,float range,Color color,int pulses){Id=id;Range=range;Color=color;Pulses=pulses;}
        }
        /// <summary>
        /// The array index is what goes over the network, so all peers need the same order.
        /// Inserting or reordering entries makes a peer draw the wrong technique for another peer's
        /// index.
        /// </summary>
        static readonly Definition[] Definitions=
        {
            new Definition("spear_lunge",8,new Color(.7f,.9f,1),1), new Definition("spear_vault",3.5f,new Color(.6f,1,.75f),1), new Definition("club_quake",4,new Color(1,.6f,.2f),1),
            new Definition("club_spin",3,new Color(1,.75f,.35f),3),
            new Definition("axe_cleave",4,new Color(1,.4f,.3f),3),
            new Definition("axe_whirl",3.5f,new Color(1,.3f,.25f),3),
            new Definition("knife_dance",3,new Color(.75f,.55f,1),4),
            new Definition("knife_fan",12,new Color(.8f,.7f,1),5),
            new Definition("atgeir_sweep",4.5f,new Color(1,.95f,.55f),2),
            new Definition("atgeir_gale",12,new Color(.8f,1,.9f),1),
            new Definition("spear_guard",3.5f,new Color(.55f,.85f,1),6),
            new Definition("spear_dragon",3.5f,new Color(.45f,.75f,1),1),
            new Definition("club_stand",1.2f,new Color(1,.7f,.3f),1),
            new Definition("club_crush",2.4f,new Color(1,.55f,.2f),3),
            new Definition("axe_thirst",10,new Color(.9f,.15f,.2f),1),
            new Definition("axe_boomerang",14,new Color(1,.35f,.3f),1),
            new Definition("knife_parry",5,new Color(.7f,.45f,1),1),
            new Definition("atgeir_mill",3.2f,new Color(1,.9f,.6f),6),
            new Definition("atgeir_reap",3.2f,new Color(.75f,1,.85f),4),
            new Definition("bow_piercing",12f,new Color(.32f,.88f,.38f),1)
        };
        /// <summary>
        /// Remembers which router instance already has the handler, so each new ZRoutedRpc instance
        /// registers it exactly once.
        /// </summary>
        static ZRoutedRpc _router;
        internal static void Register()
        {
            if(ZRoutedRpc.instance==null||ReferenceEquals(_router,ZRoutedRpc.instance)) return;
            _router=ZRoutedRpc.instance;
            _router.Register<ZDOID,ZPackage>(Rpc,Receive);
        }
        /// <summary>
        /// Linear search by id that returns -1 when the id is unknown, which every caller treats as
        /// rejection.
        /// </summary>
        static int Index(string id)
        {
            for(var i=0;i<Definitions.Length;i++) if(Definitions[i].Id==id) return i;
            return -1;
        }
        internal static bool TryPresent(Humanoid actor,string id,Vector3 direction)
        {
            int index=Index(id);if(index<0||actor==null||!actor.IsOwner()||actor.IsDead())return false;
            // Near-zero directions are rejected. Others are flattened onto the horizontal plane
            // and normalized, so all effects travel level with the ground.
            if(direction.sqrMagnitude<.001f)return false;direction=Vector3.ProjectOnPlane(direction,Vector3.up).normalized;
            if(!(actor is Player)) HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(actor);
            // Only ids in this list fire repeated pulses. Any other id sends a single pulse 0,
            // whatever its Pulses value is.
            Definition definition=Definitions[index]; var need=id=="club_spin"||id=="axe_whirl"||id=="knife_dance"||id=="atgeir_mill"||id=="atgeir_reap"||id=="spear_guard"||id=="club_crush"||id=="axe_cleave"||id=="atgeir_sweep";
            // Pulses are spaced by a per-id interval. For example, atgeir_mill fires 6 pulses at
            // 0, 0.4, … 2.0 s. The pulse index is copied into captured so each closure keeps its
            // own value. Each callback rechecks that the actor is alive and still owned, and sends
            // its current position.
            if(need){float interval=id=="knife_dance"?.12f:id=="atgeir_mill"?.4f:id=="atgeir_reap"?.3f:id=="spear_guard"?.5f:id=="club_crush"?.18f:id=="axe_cleave"?.22f:id=="atgeir_sweep"?.28f:.35f;var sequence=SwordVisualSequence.Create();for(int pulse=0;pulse<definition.Pulses;pulse++){int captured=pulse;sequence.At(interval*pulse,()=>{if(actor!=null&&!actor.IsDead()&&actor.IsOwner())Send(actor,id,actor.transform.position,direction,definition.Range,captured);});}}
            else Send(actor,id,actor.transform.position,direction,definition.Range,0);
            return true;
        }
        /// <summary>
        /// The effect is drawn locally before the broadcast, and Receive drops packages from the
        /// local UID, so the owner never sees it twice.
        /// </summary>
        internal static void Send(Humanoid actor,string id,Vector3 position,Vector3 direction,float range,int pulse)
        {
            int index=Index(id);if(index<0||actor==null||!actor.IsOwner())return;
            Show(actor,Definitions[index],position,direction,range,pulse);
            if(ZRoutedRpc.instance==null)return;Register();
            // Payload is int 4 + two Vector3 12 each + float 4 + int 4 = 36 bytes, matching the
            // exact size Receive requires. The read order there must match this write order.
            var data=new ZPackage();data.Write(index);data.Write(position);data.Write(direction);data.Write(range);data.Write(pulse);
            SwordProfiler.CountRpc();
            // Target 0 broadcasts to all peers. The actor's ZDOID lets receivers find the
            // character.
            ZRoutedRpc.instance.InvokeRoutedRPC(0,Rpc,actor.GetZDOID(),data);
        }
        static void Receive(long sender,ZDOID id,ZPackage data)
        {
            if(data==null||data.Size()!=36||ZNet.instance==null||sender==ZNet.GetUID())return;
            GameObject instance=ZNetScene.instance!=null?ZNetScene.instance.FindInstance(id):null;
            ZNetView view=instance!=null?instance.GetComponent<ZNetView>():null;var actor=instance!=null?instance.GetComponent<Humanoid>():null;
            // The package is accepted only if the sender owns the character's ZDO, so a peer can
            // only present effects for characters it controls.
            if(actor==null||actor.IsDead()||view==null||view.GetZDO()==null||view.GetZDO().GetOwner()!=sender)return;
            int index,pulse;Vector3 position,direction;float range;
            try{index=data.ReadInt();position=data.ReadVector3();direction=data.ReadVector3();range=data.ReadSingle();pulse=data.ReadInt();}
            catch(EndOfStreamException){return;}
            // Rejects unknown indices, pulses outside 0..7, positions more than 4 units (16
            // squared) from where the receiver sees the actor, and anything
            // SwordPresentationRules.ValidWave refuses.
            if(index<0||index>=Definitions.Length||pulse<0||pulse>7||(position-actor.transform.position).sqrMagnitude>16||!SwordPresentationRules.ValidWave(position.x,position.y,position.z,direction.x,direction.y,direction.z,range,24,1))return;
            Show(actor,Definitions[index],position,direction,range,pulse);
        }
        static Vector3 End(Vector3 origin,Vector3 direction,float range)
        {
            // Returns the first obstacle hit along the ray, or the full-range point if nothing is
            // in the way, so lunges and boomerangs stop at walls.
            if(!Physics.Raycast(origin,direction,out RaycastHit hit,range,SwordVisualResources.Obstacles,QueryTriggerInteraction.Ignore))return origin+direction*range;return hit.point;
        }
        static void Show(Humanoid actor,Definition d,Vector3 feet,Vector3 forward,float range,int pulse)
        {
            // Headless servers and peers with slash effects disabled draw nothing. Most effects
            // start at chest height, 1.1 units above the feet.
            if(GUIManager.IsHeadless()||!SwordPresentationConfig.SlashEffects)return;Vector3 center=feet+Vector3.up*1.1f;Color c=d.Color;
            switch(d.Id)
            {
                case "club_quake":ClubGravityPulseRpc.Show(feet,range,true);break;
                case "club_spin":ClubEarthWaveFx.PlayLandslideSweep(feet,range,pulse);ClubEarthFx.Swing(feet+Vector3.up);break;
                case "bow_piercing":SwordWindTrails.Fan(center,forward,range,7,c,1);SwordBowWind.Trail(center,center+forward*range,12);PRIRONOR.Visuals.AirWarp.Burst(center,forward,range*.6f,.5f,35,.9f);break;
                case "club_stand":ClubBubbleVisual.Expand(feet,range);ClubRockPool.SpawnGravityRocks(feet,range,false,3);break;
                case "club_crush":ClubEarthWaveFx.PlayEarthTear(feet,forward,2.5f*(pulse+1),pulse);ClubEarthFx.Impact(feet+forward*(2.5f*(pulse+1)),pulse==0);break;
                // axe_cleave draws its first and last pulses straight ahead and alternates odd
                // pulses at -22° and even ones at +22° in between. With 3 pulses that gives 0°,
                // -22°, then a straight final cleave flagged as the finisher.
                case "axe_cleave":int total=d.Pulses;Vector3 cleaveDirection=Quaternion.AngleAxis(pulse==0||pulse>=total-1?0:pulse%2==1?-22:22,Vector3.up)*forward;int orientation=pulse==0||pulse>=total-1?0:pulse%2==1?-1:1;WeaponArtLooks.AxeCleave(center,cleaveDirection,range,orientation,pulse>=total-1);break;case "axe_whirl":WeaponArtLooks.AxeWhirl(feet,range,pulse);break;case "axe_thirst":WeaponArtLooks.AxeThirstAbsorb(feet);break;
                case "axe_boomerang":Vector3 end=End(center,forward,range);WeaponArtLooks.AxeBoomerang(center,end,false);WeaponArtLooks.AxeBoomerang(end,center,true);break;
                case "knife_dance":WeaponArtLooks.KnifeDance(center,forward,range,pulse);break;case "knife_fan":WeaponArtLooks.KnifeFan(center,forward,range);break;case "knife_parry":WeaponArtLooks.KnifeParry(center,forward);break;case "atgeir_gale":WeaponArtLooks.AtgeirGale(center,forward,range);break;
                case "atgeir_mill":WeaponArtLooks.AtgeirMill(center,forward,range,pulse);break;case "atgeir_reap":WeaponArtLooks.AtgeirReap(center,forward,range,pulse);break;case "atgeir_sweep":WeaponArtLooks.AtgeirSweep(feet,forward,range,pulse);break;case "spear_lunge":WeaponArtLooks.SpearLunge(center,End(center,forward,range));break;case "spear_guard":WeaponArtLooks.SpearGuard(center,forward,range,pulse);break;case "spear_vault":WeaponArtLooks.SpearVault(center,forward,range);break;case "spear_dragon":WeaponArtLooks.SpearDragonRise(feet);WeaponArtLooks.SpearDragonImpact(feet+forward*1.5f,range);break;
                    }
        }
    }
    /// <summary>
    /// Registers the RPC handler once the game has started. Register also guards against
    /// registering twice on the same router.
    /// </summary>
    [HarmonyPatch(typeof(Game),"Start")]
    internal static class SwordFamilyPresentationRegistration
    {
        static void Postfix()=>SwordFamilyPresentation.Register();
    }
}
