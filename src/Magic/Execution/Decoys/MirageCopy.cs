/*
 * Makes a spawned decoy look like its caster. It copies the model, hair, beard and colours into
 * the decoy's VisEquipment and gives the decoy single copies of the caster's equipped items. Dress
 * acts only on the client that owns the decoy's ZNetView, so the dressing happens once. The
 * appearance values are private Player fields read through reflection handles resolved once; if a
 * field is missing, its handle is null and that part is skipped.
 */
using PRIRONOR.Foundation.Public.Npc;
using System.Collections.Generic; using System.Reflection; using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Decoys;
internal static class MirageCopy
{
    private static readonly FieldInfo HairField = AccessTools.Field(typeof(Player), "m_hairItem");
    private static readonly FieldInfo BeardField = AccessTools.Field(typeof(Player), "m_beardItem");
    private static readonly FieldInfo SkinField = AccessTools.Field(typeof(Player), "m_skinColor");
    private static readonly FieldInfo HairColorField = AccessTools.Field(typeof(Player), "m_hairColor");
    internal static void Dress(Player caster, Humanoid decoy)
    {
        if (caster == null || decoy == null) return;
        var view = decoy.GetComponent<ZNetView>(); if (view == null || !view.IsValid() || !view.IsOwner()) return;
        CopyLook(caster, decoy.GetComponent<VisEquipment>()); CopyEquipment(caster, decoy);
    }
    private static void CopyLook(Player caster, VisEquipment vis)
    {
        if (vis == null) return;
        vis.SetModel(caster.GetPlayerModel());
        // VisEquipment takes stable hashes of item names; an empty or missing name leaves the
        // decoy's default hair or beard.
        string hair = HairField?.GetValue(caster) as string; if (hair != null && hair.Length > 0) vis.SetHairItem(hair.GetStableHashCode());
        string beard = BeardField?.GetValue(caster) as string; if (beard != null && beard.Length > 0) vis.SetBeardItem(beard.GetStableHashCode());
        // The pattern match skips the colour when the field is absent or does not hold a Vector3.
        if (SkinField?.GetValue(caster) is Vector3 skin) vis.SetSkinColor(skin);
        if (HairColorField?.GetValue(caster) is Vector3 color) vis.SetHairColor(color);
    }
    /// <summary>
    /// A scratch list shared by every call; it is cleared on entry and again on exit so no item
    /// references outlive a cast.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>(12);
    private static void CopyEquipment(Player caster, Humanoid decoy)
    {
        var sourceInventory = caster.GetInventory(); var decoyInventory = decoy.GetInventory(); if (sourceInventory == null || decoyInventory == null) return;
        Worn.Clear(); Worn.AddRange(sourceInventory.GetEquippedItems());
        // Adds the items ValheimAi reports for the caster's right and left hands; AddHidden skips
        // null entries and any item already in the equipped list.
        AddHidden(ValheimAi.HiddenRightItem(caster)); AddHidden(ValheimAi.HiddenLeftItem(caster));
        for (int i = 0; i < Worn.Count; i++)
        {
            // Entries without a drop prefab, items that cannot be equipped and ammo are not
            // copied.
            var item = Worn[i]; if (item?.m_dropPrefab == null || !item.IsEquipable() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) continue;
            // Each clone is a stack of one, and it is equipped only if the decoy's inventory
            // accepted it, so a refused item leaves that slot empty.
            var copy = item.Clone(); copy.m_stack = 1; if (decoyInventory.AddItem(copy)) decoy.EquipItem(copy, false);
        }
        Worn.Clear();
    }

    private static void AddHidden(ItemDrop.ItemData item) { if (item != null && !Worn.Contains(item)) Worn.Add(item); }
}
