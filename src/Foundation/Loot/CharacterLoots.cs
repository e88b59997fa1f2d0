/*
 * Routes creature loot through CreatureLoot. The transpiler points the single Character.GetLevel
 * call in CharacterDrop.GenerateDropList at CreatureLoot.NativeLevel. The postfix then hands the
 * generated list to CreatureLoot.Resolve through a context. When the context asks for stacked
 * drops, the list is marked in a weak table. DropItems then finds the mark, removes it, merges
 * entries of the same prefab and spawns them as stacks instead of running the vanilla drop code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Foundation.Public.Loot;

namespace PRIRONOR.Foundation.Loot;

[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class CreatureLootGenerationPatch
{
    [HarmonyPriority(Priority.First)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo native = AccessTools.Method(typeof(Character), nameof(Character.GetLevel));
        MethodInfo replacement = AccessTools.Method(typeof(CreatureLoot), nameof(CreatureLoot.NativeLevel));
        int replaced = 0;
        int already = 0;
        int seen = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            seen++;
            if (instruction.Calls(replacement)) { already++; }
            if (instruction.Calls(native))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }
            yield return instruction;
        }
        // The method body must hold exactly one level call, either still native or already
        // pointing at the replacement. Zero or two such calls means the body no longer matches, so
        // patching fails with the counts in the message.
        if (replaced + already != 1)
        {
            throw new InvalidOperationException("CharacterDrop.GenerateDropList level call changed; review loot integration (found " + replaced + " native, " + already + " already patched, " + seen + " instructions).");
        }
    }

    private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
    {
        if (__instance == null || __result == null) { return; }
        Character character = __instance.GetComponent<Character>();
        if (character == null) { return; }
        CreatureLootContext context = new(character, Utils.GetPrefabName(__instance.gameObject), __result);
        CreatureLoot.Resolve(context);
        if (context.StackDrops) { CreatureLootStackPatch.Mark(__result); }
    }
}

[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
internal static class CreatureLootStackPatch
{
    /// <summary>
    /// Weak keys let a marked list that never reaches DropItems be collected together with its
    /// marker.
    /// </summary>
    private static readonly ConditionalWeakTable<List<KeyValuePair<GameObject, int>>, Marker> Stacked = new();

    internal static void Mark(List<KeyValuePair<GameObject, int>> drops) => Stacked.GetValue(drops, CreateMarker);
    private static Marker CreateMarker(List<KeyValuePair<GameObject, int>> drops) => new();

    private static bool Prefix(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated)
    {
        // Lists that were never marked go to vanilla DropItems because this returns true.
        if (drops == null || !Stacked.TryGetValue(drops, out _)) { return true; }
        // The mark is removed before spawning, so dropping the same list again later uses the
        // vanilla path.
        Stacked.Remove(drops);
        Dictionary<GameObject, long> totals = new();
        for (int i = 0; i < drops.Count; i++)
        {
            KeyValuePair<GameObject, int> drop = drops[i];
            if (drop.Key == null || drop.Value <= 0) { continue; }
            // Totals are summed as long, and null prefabs or counts of zero or less are skipped;
            // for example, entries (A,3), (A,5) and (B,1) become A=8 and B=1.
            totals.TryGetValue(drop.Key, out long count);
            totals[drop.Key] = count + drop.Value;
        }
        foreach (KeyValuePair<GameObject, long> drop in totals)
        {
            Spawn(drop.Key, drop.Value, centerPos, dropArea, cheated);
        }
        // Returning false skips the vanilla DropItems, because every merged total has already been
        // spawned above.
        return false;
    }

    private static void Spawn(GameObject prefab, long count, Vector3 center, float area, bool cheated)
    {
        ItemDrop itemPrefab = prefab.GetComponent<ItemDrop>();
        long remaining = count;
        while (remaining > 0)
        {
            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            Vector3 position = center + UnityEngine.Random.insideUnitSphere * area;
            GameObject instance;
            if (itemPrefab != null)
            {
                ItemDrop.ItemData data = itemPrefab.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_worldLevel = (byte)Game.m_worldLevel;
                data.m_cheated = cheated;
                // Each pass spawns one stack, with its size chosen by LootStackRules.NextAmount
                // from the remainder and the item's max stack size, at a fresh random point and
                // rotation. The loop runs until the remainder reaches zero.
                int amount = LootStackRules.NextAmount(remaining, data.m_shared.m_maxStackSize);
                instance = ItemDrop.DropItem(data, amount, position, rotation).gameObject;
                remaining -= amount;
            }
            else
            {
                // A prefab without ItemDrop has no stack size, so each unit is spawned as a
                // separate instance.
                instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                remaining--;
            }
            Rigidbody body = instance.GetComponent<Rigidbody>();
            // This continue skips only the push, since remaining was already reduced above.
            if (body == null) { continue; }
            Vector3 impulse = UnityEngine.Random.insideUnitSphere;
            // Folding y to a non-negative value makes the random push of speed 5 never point
            // downward.
            impulse.y = Mathf.Abs(impulse.y);
            body.AddForce(impulse * 5f, ForceMode.VelocityChange);
        }
    }

    private sealed class Marker
    {
    }
}
