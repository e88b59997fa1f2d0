/*
 * Predicates used before routing a hotbar key to an action slot: whether the player currently
 * accepts input, whether the held item counts as bare hands, and whether the player holds
 * something treated as a weapon.
 */
using System;
using HarmonyLib;

namespace PRIRONOR.Hud.Bar;

internal static class HotbarInputHelper
{
    /// <summary>
    /// Bound once to the non-public Player.TakeInput; the null-conditional call in
    /// CanPlayerTakeInput treats a null delegate as input allowed.
    /// </summary>
    private static readonly Func<Player, bool> PlayerTakeInput =
        AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

    public static bool CanPlayerTakeInput(Player player)
    {
        if (player is null)
            return false;
        // Both a null delegate and an exception from the call yield true, so a failing check never
        // blocks input; only a null player yields false.
        try
        {
            return PlayerTakeInput?.Invoke(player) ?? true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Counts as bare hands when there is no item, no shared data, or an Unarmed-skill item not in
    /// the player's inventory; with a null player every Unarmed item counts.
    /// </summary>
    public static bool IsBareHands(Player player, ItemDrop.ItemData weapon)
    {
        return weapon is null
            || weapon.m_shared is null
            || (weapon.m_shared.m_skillType == Skills.SkillType.Unarmed
                && (player is null || !player.GetInventory().ContainsItem(weapon)));
    }

    public static bool IsPlayerArmed(Player player)
    {
        if (player is null || player.IsDead())
            return false;
        var weapon = player.GetCurrentWeapon();
        if (weapon is null || weapon.m_shared is null)
            return false;
        // An item that uses durability and is worn down to zero counts as unarmed.
        if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f)
            return false;
        var type = weapon.m_shared.m_skillType;

        // Unarmed-skill items that the inventory holds count as armed; bare hands do not.
        if (type == Skills.SkillType.Unarmed)
            return !IsBareHands(player, weapon);

        // Hammer and hoe are equipped weapons, but their primary action is
        // build placement. Never redirect them to a Light-Weapon skill.
        if (weapon.m_shared.m_buildPieces != null)
            return false;

        // Besides the listed skill types, an item whose drop prefab name starts with "Staff",
        // "MT_Varita" or "MT_Baston", ignoring case, counts as armed whatever its skill type.
        return type == Skills.SkillType.Swords
            || type == Skills.SkillType.Knives
            || type == Skills.SkillType.Clubs
            || type == Skills.SkillType.Polearms
            || type == Skills.SkillType.Spears
            || type == Skills.SkillType.Axes
            || type == Skills.SkillType.Bows
            || type == Skills.SkillType.Crossbows
            || type == Skills.SkillType.ElementalMagic
            || type == Skills.SkillType.BloodMagic
            || (weapon.m_dropPrefab != null
                && (weapon.m_dropPrefab.name.StartsWith("Staff", StringComparison.OrdinalIgnoreCase)
                    || weapon.m_dropPrefab.name.StartsWith("MT_Varita", StringComparison.OrdinalIgnoreCase)
                    || weapon.m_dropPrefab.name.StartsWith("MT_Baston", StringComparison.OrdinalIgnoreCase)));
    }

}
