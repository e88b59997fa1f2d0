/*
 * Counts and removes coin items by name, treating a null inventory as empty and refusing any
 * removal larger than the current count.
 */
namespace PRIRONOR.Companions.Backpack;

internal static class Coins
{
	internal const string Name = "$item_coins";

	internal static int Count(Inventory inventory)
	{
		if (inventory == null)
			return 0;
		return inventory.CountItems(Name, -1, true);
	}

	internal static bool Remove(Inventory inventory, int amount)
	{
		if (inventory == null || amount < 0)
			return false;
		if (Count(inventory) < amount)
			return false;
		// A zero amount succeeds without touching the inventory.
		if (amount > 0)
			inventory.RemoveItem(Name, amount, -1, true);
		return true;
	}
}
