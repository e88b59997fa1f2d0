/*
 * Holds the flash spell's effects and the once-per-day rest spell. A shadow or ghost caught by a
 * flash gets a FlashShadowDispel timer. The owner stores an end time in the network object's data
 * and broadcasts it, other peers attach it when the RPC arrives or when the creature is restored,
 * and when the time runs out the owner removes the creature, with ghosts dropping their loot
 * first. FlashWave grows a front for 1.5 seconds and blinds each enemy once as the front reaches
 * it. MagicRestorativeSleep lets the local player restore once per world day, but not within 8
 * seconds of combat, which a prefix on Character.Damage records.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal static class FlashGhostDispel
    {
        internal static bool IsGhost(Character character)
        {
            // Case-insensitive match for "Ghost" or "Wraith" in either the prefab name or the
            // instance name.
            if(character==null)return false;
            const System.StringComparison ordinal=System.StringComparison.OrdinalIgnoreCase;
            string prefab=Utils.GetPrefabName(character.gameObject);string name=character.name;
            return !string.IsNullOrEmpty(prefab)&&(prefab.IndexOf("Ghost",ordinal)>=0||prefab.IndexOf("Wraith",ordinal)>=0)
                || !string.IsNullOrEmpty(name)&&(name.IndexOf("Ghost",ordinal)>=0||name.IndexOf("Wraith",ordinal)>=0);
        }
    }

    internal sealed class FlashShadowDispel:MonoBehaviour
    {
        internal const string RpcName="MT_Magic_ShadowDispel_v1";
        private const string EndKey="mt_magic_shadow_dispel_end";
        private ZNetView _view;private long _ends;
        internal static bool IsShadow(Character actor){return actor!=null&&(PRIRONOR.Creatures.KnifeVeilRules.IsShadow(Utils.GetPrefabName(actor.gameObject))||FlashGhostDispel.IsGhost(actor));}
        internal static bool Begin(Character actor,ZNetView view)
        {
            // Only the owner of a valid network object starts the dispel.
            if(!IsShadow(actor)||view==null||!view.IsValid()||!view.IsOwner()||ZNet.instance==null)return false;
            long ends=view.GetZDO().GetLong(EndKey,0L);
            // An end time already stored is reused, so repeated flashes do not extend it.
            // Otherwise the end is now plus 2 s in milliseconds, e.g. 100 s gives 102000.
            if(ends==0L){ends=(long)((ZNet.instance.GetTimeSeconds()+2d)*1000d);view.GetZDO().Set(EndKey,ends);}
            // Attaches the timer locally, then sends the end time to every peer.
            Attach(actor,view,ends);view.InvokeRPC(ZNetView.Everybody,RpcName,ends);
            return true;
        }
        /// <summary>
        /// Rebuilds the timer from stored data when the creature is loaded again; a stored 0 means
        /// no dispel is running.
        /// </summary>
        internal static void Restore(Character actor,ZNetView view)
        {
            if(view==null||!view.IsValid()||!IsShadow(actor))return;
            long ends=view.GetZDO().GetLong(EndKey,0L);
            if(ends>0L)Attach(actor,view,ends);
        }
        internal static void Receive(Character actor,ZNetView view,long sender,long ends)
        {
            // Accepts the end time only from the object's current owner, and only if it is
            // positive and no more than 3 seconds past the current network time.
            if(view==null||!view.IsValid()||view.GetZDO().GetOwner()!=sender||ZNet.instance==null||ends<=0L||ends/1000d>ZNet.instance.GetTimeSeconds()+3d||!IsShadow(actor))return;
            Attach(actor,view,ends);
        }
        private static void Attach(Character actor,ZNetView view,long ends)
        {
            // One timer per creature; later calls keep the first end time.
            if(actor.GetComponent<FlashShadowDispel>()!=null)return;
            var timer=actor.gameObject.AddComponent<FlashShadowDispel>();timer._view=view;timer._ends=ends;
            if(FlashGhostDispel.IsGhost(actor))
            {
                var ai=actor.GetComponent<BaseAI>();
                // Ghosts stop acting and stop emitting particles while the dispel runs.
                if(ai!=null)ai.enabled=false;
                foreach(var particle in actor.GetComponentsInChildren<ParticleSystem>())particle.Stop(true,ParticleSystemStopBehavior.StopEmitting);
            }
            // Visuals are skipped on a headless instance.
            if(!ElementalVfxRpc.Headless)ShadowDispelView.Show(actor,ends);
        }
        private void Update()
        {
            // Only the owner ends the dispel, once network time reaches the end time.
            if(_view==null||!_view.IsValid()||ZNet.instance==null||!_view.IsOwner()||ZNet.instance.GetTimeSeconds()*1000d<_ends)return;
            // Ghosts drop their loot 0.75 above their position before they are removed.
            if(FlashGhostDispel.IsGhost(GetComponent<Character>())){CharacterDrop drop=GetComponent<CharacterDrop>();if(drop!=null)CharacterDrop.DropItems(drop.GenerateDropList(),transform.position+Vector3.up*.75f,.5f,false);}
            if(ZNetScene.instance!=null)ZNetScene.instance.Destroy(gameObject);
        }
    }

    internal sealed class FlashWave:MonoBehaviour
    {
        private Player _caster;private Vector3 _origin;private float _radius,_slow,_started;private Character[] _targets;private bool[] _hit;
        internal static void Start(Player caster,Vector3 origin,float radius,float slow)
        {
            var wave=new GameObject("MT_FlashWave").AddComponent<FlashWave>();
            wave._caster=caster;wave._origin=origin;wave._radius=radius;wave._slow=slow;wave._started=Time.time;
            // Candidates are copied when the wave starts, so characters that appear later are not
            // hit; _hit marks each index once.
            var actors=PRIRONOR.Magic.Runtime.MagicQuery.All;wave._targets=new Character[actors.Count];actors.CopyTo(wave._targets);wave._hit=new bool[actors.Count];
        }
        private void Update()
        {
            float elapsed=Time.time-_started,front=PRIRONOR.Magic.Definitions.SupportParityRules.FlashFront(_radius,elapsed);
            if(_caster!=null)for(int i=0;i<_targets.Length;i++)
            {
                var target=_targets[i];
                if(_hit[i]||!MagicFx.IsValidTarget(_caster,target)||!SupportSpellTargets.IsEnemy(_caster,target))continue;
                // A target counts as reached when the front touches its body: the front plus the
                // larger of its radius and half its height.
                float reach=front+Mathf.Max(target.GetRadius(),.5f*target.GetHeight());
                if((target.GetCenterPoint()-_origin).sqrMagnitude>reach*reach)continue;
                // Sends a Flash operation with the Blind status and the slow strength through
                // SupportTargetAuthority.
                _hit[i]=true;SupportTargetAuthority.Send(_caster,target,SupportOperation.Flash,SupportStatusKind.Blind,0f,_slow);
            }
            // The wave ends after 1.5 s, or as soon as the caster is gone.
            if(_caster==null||elapsed>=1.5f)Destroy(gameObject);
        }
    }

    internal static class MagicRestorativeSleep
    {
        /// <summary>
        /// _lastCombat starts far in the past, so the spell is allowed right after loading.
        /// </summary>
        private const string DayKey="PRIRONOR.Magia.SuenoReparador.Dia";private static float _lastCombat=-999f;
        internal static bool TryApply(Player player,float factor)
        {
            if(player==null||player!=Player.m_localPlayer||player.m_customData==null||ZNet.instance==null||EnvMan.instance==null||PRIRONOR.Foundation.Public.Resources.BodyRestorationRegistry.Current==null)return false;
            // The spell is refused within 8 s of the last recorded combat.
            if(Time.time-_lastCombat<8f){player.Message(MessageHud.MessageType.Center,PRIRONOR.Magic.Localization.Tr.Get("magia_sleep_spell_in_combat"));return false;}
            // The day key joins the world id and the day number, so either a new world or a new
            // day allows the spell again.
            string day=ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)+"/"+EnvMan.instance.GetDay().ToString(CultureInfo.InvariantCulture);
            string value;if(player.m_customData.TryGetValue(DayKey,out value)&&value==day){player.Message(MessageHud.MessageType.Center,PRIRONOR.Magic.Localization.Tr.Get("magia_sleep_spell_cooldown"));return false;}
            // The use is recorded only after the restore succeeds, so a failed restore does not
            // spend the day.
            if(!PRIRONOR.Foundation.Public.Resources.BodyRestorationRegistry.Current.TryRestore(player.GetPlayerID(),factor))return false;
            player.m_customData[DayKey]=day;player.Message(MessageHud.MessageType.Center,PRIRONOR.Magic.Localization.Tr.Get("magia_sleep_spell_used"));
            return true;
        }
        internal static void Combat(Character victim,HitData hit)
        {
            var player=Player.m_localPlayer;if(player==null||hit==null||hit.GetTotalDamage()<=0f)return;
            var attacker=hit.GetAttacker();
            // Combat means the local player takes damage, or deals damage to an enemy; && binds
            // tighter than ||.
            if(victim==player||attacker==player&&victim!=null&&BaseAI.IsEnemy(player,victim))_lastCombat=Time.time;
        }
    }

    [HarmonyPatch(typeof(Character),"Damage")]
    internal static class MagicRestCombatPatch
    {
        /// <summary>
        /// Runs before every Character.Damage call, for every character.
        /// </summary>
        private static void Prefix(Character __instance,HitData hit){MagicRestorativeSleep.Combat(__instance,hit);}
    }

}
