/*
 * Builds two familiar prefabs from the game's Hatchling prefab and registers them with Jotunn's
 * PrefabManager. It first takes the first idle sound clip found on the Raven prefab as RavenCall.
 * Each clone loses its AI, drops, taming, level effects, visible renderers and audio, gets flying
 * stats, a small capsule and gravity-free physics, and gains FamiliarFlight and FamiliarView. If
 * PrefabManager or Hatchling is unavailable, nothing is created.
 */
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Object=UnityEngine.Object;

namespace PRIRONOR.Magic.Execution.Utility
{
    internal static class FamiliarPrefabs
    {
        internal const string FairyName="MT_Magic_HealingFairy";
        internal const string RavenName="MT_Magic_ScoutRaven";

        internal static AudioClip RavenCall{get;private set;}

        internal static void Register()
        {
            if(PrefabManager.Instance==null) return;
            GameObject rp=PrefabManager.Instance.GetPrefab("Raven");
            Raven raven=rp!=null?rp.GetComponent<Raven>():null;
            // RavenCall stays null if no idle effect has a ZSFX with clips.
            if(raven!=null&&raven.m_idleEffect!=null)
                foreach(EffectList.EffectData e in raven.m_idleEffect.m_effectPrefabs)
                {
                    ZSFX z=e.m_prefab!=null?e.m_prefab.GetComponent<ZSFX>():null;
                    if(z==null||z.m_audioClips==null||z.m_audioClips.Length==0) continue;
                    RavenCall=z.m_audioClips[0];
                    break;
                }
            GameObject source=PrefabManager.Instance.GetPrefab("Hatchling");
            if(source==null) return;
            Create(source,FairyName,false);
            Create(source,RavenName,true);
        }

        private static void Create(GameObject source,string name,bool raven)
        {
            // An existing prefab with this name is left alone, so calling Register again does not
            // create duplicates.
            if(PrefabManager.Instance.GetPrefab(name)!=null) return;
            GameObject root=PrefabManager.Instance.CreateClonedPrefab(name,source);
            // DestroyImmediate is used because this is a prefab and not a live scene object. The
            // components are removed from the root and all children, including inactive ones.
            Remove<BaseAI>(root);Remove<CharacterDrop>(root);Remove<Tameable>(root);
            Remove<DropOnDestroyed>(root);Remove<LevelEffects>(root);
            // The renderers are hidden, but the animators are kept running with AlwaysAnimate,
            // which animates even objects that are not visible.
            foreach(Renderer r in root.GetComponentsInChildren<Renderer>(true)) r.enabled=false;
            foreach(Animator a in root.GetComponentsInChildren<Animator>(true))
            {
                a.applyRootMotion=false;
                a.enabled=true;
                a.cullingMode=AnimatorCullingMode.AlwaysAnimate;
            }
            foreach(AudioSource a in root.GetComponentsInChildren<AudioSource>(true)) a.enabled=false;
            foreach(ZSFX z in root.GetComponentsInChildren<ZSFX>(true)) z.enabled=false;
            Character body=root.GetComponent<Character>();
            body.m_name=raven?"$mtmagic_spell_hada_sanadora_name":"$mtmagic_spell_hada_sanadora_name";
            body.m_faction=Character.Faction.Players;
            body.m_health=raven?25f:60f;
            body.m_hideHud=true;body.m_boss=false;body.m_bossEvent=string.Empty;
            body.m_defeatSetGlobalKey=string.Empty;
            // Setting the fast speed equal to the slow speed gives the familiar one flight speed:
            // 8 for the raven and 6 for the fairy.
            body.m_flying=true;body.m_flySlowSpeed=raven?8f:6f;body.m_flyFastSpeed=body.m_flySlowSpeed;
            // Fresh empty lists drop the effects inherited from the source creature.
            body.m_flyingContinuousEffect=new EffectList();body.m_deathEffects=new EffectList();
            body.m_hitEffects=new EffectList();body.m_waterEffects=new EffectList();
            body.m_tolerateSmoke=true;body.m_tolerateWater=true;
            CapsuleCollider capsule=root.GetComponent<CapsuleCollider>();
            if(capsule!=null){capsule.radius=0.25f;capsule.height=0.65f;capsule.center=Vector3.zero;}
            Rigidbody body2=root.GetComponent<Rigidbody>();
            // With no gravity the body floats wherever it is steered, and continuous detection
            // keeps fast movement from tunnelling through colliders.
            if(body2!=null){body2.mass=2f;body2.useGravity=false;
                            body2.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;}
            root.GetComponent<ZNetView>().m_persistent=false;
            root.AddComponent<FamiliarFlight>();
            root.AddComponent<Presentation.Utility.FamiliarView>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(root,false));
        }

        private static void Remove<T>(GameObject root) where T:Component
        {
            foreach(T item in root.GetComponentsInChildren<T>(true)) Object.DestroyImmediate(item);
        }
    }
}
