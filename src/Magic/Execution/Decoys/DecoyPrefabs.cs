/*
 * Builds two networked decoy prefabs, an earth decoy and a water mirage, by cloning the Dverger
 * humanoid and turning it into a motionless target with a player body. Register returns without
 * registering anything if PrefabManager is missing, the Foundation body service is unavailable or
 * the source is not a Humanoid. Each clone gets the player body first. Then its AI, loot, taming
 * and speech components are stripped, its stats and effects are neutralised, and it is handed to
 * PrefabManager. The two variants differ only in display name, ZNetView persistence and whether
 * DecoyLook is added.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using Jotunn.Entities; using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Decoys;
internal static class DecoyPrefabs
{
    internal const string EarthPrefabName = "MT_Magic_EarthDecoy";
    internal const string MiragePrefabName = "MT_Magic_WaterMirage";
    internal static void Register()
    {
        if (PrefabManager.Instance == null) return;
        if (!MTFoundationPlugin.TryGetNpcHumanoidVisuals(out var visuals)) { Debug.LogWarning("[MT.Magic] Decoys require Foundation's player body service."); return; }
        GameObject source = PrefabManager.Instance.GetPrefab("Dverger");
        if (source == null || source.GetComponent<Humanoid>() == null) return;
        Register(source, visuals, EarthPrefabName, false);
        Register(source, visuals, MiragePrefabName, true);
    }
    private static void Register(GameObject source, INpcHumanoidVisualService visuals, string name, bool mirage)
    {
        // An existing prefab under this name makes the call a no-op, so repeated registration
        // never creates duplicate clones.
        if (PrefabManager.Instance.GetPrefab(name) != null) return;
        var prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
        // If the body cannot be applied, the half-built clone is destroyed, so nothing unusable is
        // registered under the name.
        if (!visuals.ApplyPlayerBody(prefab)) { Debug.LogWarning("[MT.Magic] Could not prepare player body for " + name + "."); Object.DestroyImmediate(prefab); return; }
        Remove<BaseAI>(prefab); Remove<CharacterDrop>(prefab); Remove<Tameable>(prefab);
        Remove<DropOnDestroyed>(prefab); Remove<RandomSpeak>(prefab); Remove<NpcTalk>(prefab);
        var humanoid = prefab.GetComponent<Humanoid>();
        humanoid.m_name = mirage ? "$mtmagic_spell_water_mirage_name" : "$mtmagic_spell_earth_decoy_name";
        humanoid.m_faction = Character.Faction.Players;
        // A health value of 100000 keeps ordinary damage from killing the decoy quickly; zero walk
        // and run speed keep it in place.
        humanoid.m_health = 100000f;
        humanoid.m_hideHud = true; humanoid.m_boss = false; humanoid.m_bossEvent = ""; humanoid.m_speed = 0f; humanoid.m_runSpeed = 0f;
        // Emptying every item array stops the clone from spawning with Dverger gear.
        humanoid.m_defaultItems = System.Array.Empty<GameObject>();
        humanoid.m_randomWeapon = System.Array.Empty<GameObject>();
        humanoid.m_randomArmor = System.Array.Empty<GameObject>();
        humanoid.m_randomShield = System.Array.Empty<GameObject>();
        humanoid.m_randomSets = System.Array.Empty<Humanoid.ItemSet>();
        humanoid.m_randomItems = System.Array.Empty<Humanoid.RandomItem>();
        // Fresh empty effect lists silence the source's death, hit, jump, equip, pickup and drop
        // effects.
        humanoid.m_deathEffects = new EffectList(); humanoid.m_hitEffects = new EffectList(); humanoid.m_critHitEffects = new EffectList(); humanoid.m_backstabHitEffects = new EffectList(); humanoid.m_jumpEffects = new EffectList(); humanoid.m_equipEffects = new EffectList(); humanoid.m_pickupEffects = new EffectList(); humanoid.m_dropEffects = new EffectList();
        var capsule = prefab.GetComponent<CapsuleCollider>();
        // A capsule 1.8 high with radius 0.3, centred at 0.9 on the Y axis (direction 1), spans
        // from the feet to head height.
        if (capsule != null) { capsule.height = 1.8f; capsule.radius = 0.3f; capsule.center = Vector3.up * 0.9f; capsule.direction = 1; }
        var body = prefab.GetComponent<Rigidbody>(); if (body != null) body.constraints = RigidbodyConstraints.FreezeAll;
        // Earth decoys are saved with the world; mirages are not persistent.
        var zNet = prefab.GetComponent<ZNetView>(); if (zNet != null) zNet.m_persistent = !mirage;
        prefab.AddComponent<DecoyInstance>();
        if (!mirage) prefab.AddComponent<DecoyLook>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
    }
    /// <summary>
    /// Passing true also reaches inactive children, and DestroyImmediate removes the components
    /// before the prefab is registered instead of at the end of the frame.
    /// </summary>
    private static void Remove<T>(GameObject prefab) where T : Component { foreach (var item in prefab.GetComponentsInChildren<T>(true)) Object.DestroyImmediate(item); }
}
