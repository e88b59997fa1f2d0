/*
 * Replaces an NPC prefab's visual with a copy of the player's visual and rewires its components to
 * use that copy. ApplyPlayerBody clones the player's "Visual" child under the NPC and copies
 * VisEquipment's serialized fields onto the NPC. It then rebinds the Humanoid and FootStep fields
 * that pointed into the old visual, and only after that deletes the old visual. ApplyHumanBody
 * runs ApplyPlayerBody first, then shares the player's effect, animation and swim settings and the
 * Dverger's sounds with the NPC. Marker components make both methods return true without redoing
 * the work when called again on the same prefab.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc;

/// <summary>
/// Copies the player's visual hierarchy and VisEquipment setup onto an NPC prefab and rebinds the
/// Humanoid and FootStep references that pointed into the NPC's previous visual. Human bodies also
/// receive the player's effects, animations and swimming values and a Dverger voice.
/// </summary>
internal sealed class NpcHumanoidVisualService : INpcHumanoidVisualService
{
    /// <summary>
    /// Used both to find the player's and the NPC's visual child and to rename the clone, so the
    /// copy takes the old visual's place by name.
    /// </summary>
    private const string PlayerVisualName = "Visual";

    private readonly ManualLogSource _logger;

    internal NpcHumanoidVisualService(ManualLogSource logger)
    {
        _logger = logger;
    }

    public bool ApplyPlayerBody(GameObject npcPrefab)
    {
        if (npcPrefab == null)
            return false;
        // The marker makes repeat calls succeed without cloning a second visual.
        if (npcPrefab.GetComponent<NpcPlayerBodyMarker>() != null)
            return true;

        GameObject playerPrefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("Player") : null;
        Transform playerVisual = playerPrefab != null ? playerPrefab.transform.Find(PlayerVisualName) : null;
        // Looked up before the clone exists, so this is the NPC's own visual and not the new copy.
        Transform npcVisual = npcPrefab.transform.Find(PlayerVisualName);
        if (playerVisual == null ||
            playerPrefab.GetComponent<VisEquipment>() == null ||
            npcPrefab.GetComponent<Humanoid>() == null)
        {
            _logger?.LogWarning("Could not apply the player body to an NPC prefab: Player visual or Humanoid is missing.");
            return false;
        }

        GameObject playerModel = Object.Instantiate(playerVisual.gameObject, npcPrefab.transform, false);
        // Instantiate appends "(Clone)" to the name; renaming keeps later Find("Visual") lookups
        // working.
        playerModel.name = PlayerVisualName;
        playerModel.transform.localPosition = playerVisual.localPosition;
        playerModel.transform.localRotation = playerVisual.localRotation;
        playerModel.transform.localScale = playerVisual.localScale;

        VisEquipment sourceVisual = playerPrefab.GetComponent<VisEquipment>();
        VisEquipment destinationVisual = npcPrefab.GetComponent<VisEquipment>();
        if (destinationVisual == null)
            destinationVisual = npcPrefab.AddComponent<VisEquipment>();
        // The player's VisEquipment fields are copied with every reference into the player's
        // visual redirected to the matching child of the clone.
        CopySerializedFields(sourceVisual, destinationVisual, playerVisual, playerModel.transform);
        // Set after the copy so it is true whatever the player's serialized value is.
        destinationVisual.m_isPlayer = true;

        RebindVisualReferences(playerPrefab.GetComponent<Humanoid>(), npcPrefab.GetComponent<Humanoid>(), npcVisual, playerVisual, playerModel.transform);
        RebindVisualReferences(playerPrefab.GetComponent<FootStep>(), npcPrefab.GetComponent<FootStep>(), npcVisual, playerVisual, playerModel.transform);
        // This must come after both rebind calls, because they detect stale fields by walking up
        // from each reference to the old visual. DestroyImmediate removes the old visual at once
        // rather than at frame end.
        if (npcVisual != null)
            Object.DestroyImmediate(npcVisual.gameObject);
        npcPrefab.AddComponent<NpcPlayerBodyMarker>();
        return true;
    }

    public bool ApplyHumanBody(GameObject npcPrefab)
    {
        // The human traits rely on the player body, so a failed body swap stops here.
        if (!ApplyPlayerBody(npcPrefab))
            return false;
        if (npcPrefab.GetComponent<NpcHumanTraitsMarker>() != null)
            return true;

        GameObject playerPrefab = PrefabManager.Instance.GetPrefab("Player");
        Humanoid humanoid = npcPrefab.GetComponent<Humanoid>();
        Humanoid playerHumanoid = playerPrefab != null ? playerPrefab.GetComponent<Humanoid>() : null;
        if (humanoid != null && playerHumanoid != null)
        {
            // These effect lists are assigned by reference, so the NPC and the player prefab share
            // the same objects.
            humanoid.m_unarmedWeapon = playerHumanoid.m_unarmedWeapon;
            humanoid.m_hitEffects = playerHumanoid.m_hitEffects;
            humanoid.m_critHitEffects = playerHumanoid.m_critHitEffects;
            humanoid.m_backstabHitEffects = playerHumanoid.m_backstabHitEffects;
            humanoid.m_deathEffects = playerHumanoid.m_deathEffects;
            humanoid.m_jumpEffects = playerHumanoid.m_jumpEffects;
            humanoid.m_equipEffects = playerHumanoid.m_equipEffects;
            humanoid.m_pickupEffects = playerHumanoid.m_pickupEffects;
            humanoid.m_dropEffects = playerHumanoid.m_dropEffects;
            // Set to true here, not copied from the player, so the NPC can swim whatever the
            // player's value is.
            humanoid.m_canSwim = true;
            humanoid.m_swimDepth = playerHumanoid.m_swimDepth;
            humanoid.m_swimSpeed = playerHumanoid.m_swimSpeed;
            humanoid.m_swimTurnSpeed = playerHumanoid.m_swimTurnSpeed;
            humanoid.m_swimAcceleration = playerHumanoid.m_swimAcceleration;
        }

        Animator animator = npcPrefab.GetComponentInChildren<Animator>(true);
        Animator playerAnimator = playerPrefab != null ? playerPrefab.GetComponentInChildren<Animator>(true) : null;
        if (animator != null && playerAnimator != null)
            animator.runtimeAnimatorController = playerAnimator.runtimeAnimatorController;

        FootStep footStep = npcPrefab.GetComponent<FootStep>();
        FootStep playerFootStep = playerPrefab != null ? playerPrefab.GetComponent<FootStep>() : null;
        if (footStep != null && playerFootStep != null)
            footStep.m_effects = playerFootStep.m_effects;

        BaseAI baseAi = npcPrefab.GetComponent<BaseAI>();
        if (baseAi != null)
        {
            // Lets the NPC enter water, matching the swim values set above.
            baseAi.m_avoidWater = false;
            GameObject dvergerPrefab = PrefabManager.Instance.GetPrefab("Dverger");
            BaseAI dvergerAi = dvergerPrefab != null ? dvergerPrefab.GetComponent<BaseAI>() : null;
            // When no Dverger prefab or BaseAI is found, empty EffectLists replace the NPC's
            // original monster sounds rather than leaving them in place.
            baseAi.m_idleSound = dvergerAi != null ? dvergerAi.m_idleSound : new EffectList();
            baseAi.m_alertedEffects = dvergerAi != null ? dvergerAi.m_alertedEffects : new EffectList();
            if (dvergerAi != null)
            {
                baseAi.m_idleSoundInterval = dvergerAi.m_idleSoundInterval;
                baseAi.m_idleSoundChance = dvergerAi.m_idleSoundChance;
            }
            else
                _logger?.LogWarning("Dverger voice is unavailable for " + npcPrefab.name + "; monster sounds were removed.");

            MonsterAI monsterAi = baseAi as MonsterAI;
            MonsterAI dvergerMonsterAi = dvergerAi as MonsterAI;
            if (monsterAi != null)
            {
                // Only MonsterAI has wake and sleep effects; these fall back to empty lists when
                // the Dverger's AI is not a MonsterAI.
                monsterAi.m_wakeupEffects = dvergerMonsterAi != null ? dvergerMonsterAi.m_wakeupEffects : new EffectList();
                monsterAi.m_sleepEffects = dvergerMonsterAi != null ? dvergerMonsterAi.m_sleepEffects : new EffectList();
            }
        }

        // The GetComponent checks avoid adding a second copy of a component the prefab may already
        // carry.
        if (npcPrefab.GetComponent<NpcHumanAppearance>() == null)
            npcPrefab.AddComponent<NpcHumanAppearance>();
        npcPrefab.AddComponent<NpcHumanTraitsMarker>();
        if (npcPrefab.GetComponent<NpcSpeechVoice>() == null)
            npcPrefab.AddComponent<NpcSpeechVoice>();
        return true;
    }

    /// <summary>
    /// Copies a field only when the destination's type has the field's declaring type as itself or
    /// a base. Example: a field declared on VisEquipment copies onto another VisEquipment.
    /// </summary>
    private static void CopySerializedFields(Component source, Component destination, Transform sourceVisual, Transform copiedVisual)
    {
        if (source == null || destination == null)
            return;
        foreach (FieldInfo field in GetSerializedFields(source.GetType()))
        {
            if (field.DeclaringType == null || !field.DeclaringType.IsAssignableFrom(destination.GetType()))
                continue;

            object value = field.GetValue(source);
            field.SetValue(destination, Remap(value, field.FieldType, sourceVisual, copiedVisual));
        }
    }

    /// <summary>
    /// Copies a field from the player component only if the NPC's current value points somewhere
    /// inside oldVisual. Every other field keeps its NPC value. When the NPC had no visual child,
    /// nothing is rebound.
    /// </summary>
    private static void RebindVisualReferences(
        Component playerComponent,
        Component npcComponent,
        Transform oldVisual,
        Transform playerVisual,
        Transform copiedVisual)
    {
        if (playerComponent == null || npcComponent == null || oldVisual == null)
            return;

        foreach (FieldInfo field in GetSerializedFields(npcComponent.GetType()))
        {
            if (field.DeclaringType == null || !field.DeclaringType.IsAssignableFrom(playerComponent.GetType()) ||
                !ReferencesHierarchy(field.GetValue(npcComponent), field.FieldType, oldVisual))
                continue;

            object value = field.GetValue(playerComponent);
            field.SetValue(npcComponent, Remap(value, field.FieldType, playerVisual, copiedVisual));
        }
    }

    /// <summary>
    /// Walks from the concrete type up to, but not into, MonoBehaviour. DeclaredOnly makes each
    /// level list only its own fields, so an inherited field is yielded once. Public fields, and
    /// non-public ones marked SerializeField, are yielded.
    /// </summary>
    private static IEnumerable<FieldInfo> GetSerializedFields(System.Type componentType)
    {
        for (System.Type type = componentType; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (field.IsPublic || System.Attribute.IsDefined(field, typeof(SerializeField), true))
                    yield return field;
            }
        }
    }

    /// <summary>
    /// A reference whose path under sourceRoot is found under destinationRoot is swapped for its
    /// counterpart. A reference outside sourceRoot, or with no counterpart, is returned unchanged.
    /// </summary>
    private static object Remap(object value, System.Type valueType, Transform sourceRoot, Transform destinationRoot)
    {
        if (value == null)
            return null;
        if (value is Transform sourceTransform)
        {
            Transform remapped = FindEquivalent(sourceRoot, destinationRoot, sourceTransform);
            return remapped != null ? (object)remapped : sourceTransform;
        }
        if (value is Component sourceComponent)
        {
            Transform remapped = FindEquivalent(sourceRoot, destinationRoot, sourceComponent.transform);
            // Looks up a component of the same runtime type on the matching transform of the copy.
            return remapped != null ? (object)remapped.GetComponent(sourceComponent.GetType()) : sourceComponent;
        }
        if (value is GameObject sourceObject)
        {
            Transform remapped = FindEquivalent(sourceRoot, destinationRoot, sourceObject.transform);
            return remapped != null ? (object)remapped.gameObject : sourceObject;
        }
        // Only List<T> of components or GameObjects is rebuilt element by element into a new list.
        // Lists of any other item type come back as the same instance.
        if (value is IList sourceList && valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(List<>))
        {
            System.Type itemType = valueType.GetGenericArguments()[0];
            if (!typeof(Component).IsAssignableFrom(itemType) && itemType != typeof(GameObject))
                return value;
            IList remappedList = (IList)System.Activator.CreateInstance(valueType);
            foreach (object item in sourceList)
                remappedList.Add(Remap(item, itemType, sourceRoot, destinationRoot));
            return remappedList;
        }
        // Arrays of components or GameObjects are rebuilt in the same way; all other arrays are
        // returned as is.
        if (valueType.IsArray && value is System.Array sourceArray)
        {
            System.Type itemType = valueType.GetElementType();
            if (!typeof(Component).IsAssignableFrom(itemType) && itemType != typeof(GameObject))
                return value;
            System.Array remappedArray = System.Array.CreateInstance(itemType, sourceArray.Length);
            for (int i = 0; i < sourceArray.Length; i++)
                remappedArray.SetValue(Remap(sourceArray.GetValue(i), itemType, sourceRoot, destinationRoot), i);
            return remappedArray;
        }

        return value;
    }

    /// <summary>
    /// Only single Transform, Component or GameObject values and arrays of them are inspected. Any
    /// other value, lists included, counts as not pointing into root.
    /// </summary>
    private static bool ReferencesHierarchy(object value, System.Type valueType, Transform root)
    {
        if (value is Transform transform)
            return GetRelativePath(root, transform) != null;
        if (value is Component component)
            return GetRelativePath(root, component.transform) != null;
        if (value is GameObject gameObject)
            return GetRelativePath(root, gameObject.transform) != null;
        if (value is System.Array array)
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (ReferencesHierarchy(array.GetValue(i), valueType.GetElementType(), root))
                    return true;
            }
        }
        return false;
    }

    private static Transform FindEquivalent(Transform sourceRoot, Transform destinationRoot, Transform source)
    {
        string relative = GetRelativePath(sourceRoot, source);
        if (relative == null)
            return null;
        // An empty path means the source is the root itself, so it maps to the destination root.
        if (relative.Length == 0)
            return destinationRoot;
        // Transform.Find follows the path level by level and takes the first child with a matching
        // name at each step. Siblings with duplicate names therefore all map to the first one.
        return destinationRoot.Find(relative);
    }

    /// <summary>
    /// Climbs from target toward root, collecting names without root's own. Example: target
    /// Visual/Armature/Hips with root Visual collects ["Hips","Armature"], reversed and joined as
    /// "Armature/Hips". target == root gives "", and a root that is not an ancestor gives null.
    /// </summary>
    private static string GetRelativePath(Transform root, Transform target)
    {
        if (root == null || target == null)
            return null;

        List<string> reversed = new List<string>();
        for (Transform current = target; current != null; current = current.parent)
        {
            if (current == root)
            {
                reversed.Reverse();
                return string.Join("/", reversed.ToArray());
            }
            reversed.Add(current.name);
        }
        return null;
    }
}
