/*
 * Supplies one merchant profile per guild service kind: Armory, Scroll, and a material profile for
 * every other kind. Each profile is built on first request and cached in a static field, so all
 * stands of a kind share one instance. Offers are built through the O helper with an item id, a
 * stock and an optional key. Each profile ends with an item predicate based on trade categories.
 */
namespace PRIRONOR.Guild.Trade;

using PRIRONOR.Guild.World;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Valuation;
using UnityEngine;

internal static class GuildMerchantProfiles
{
    /// <summary>
    /// These key strings are passed as the third argument of many offers below; offers without one
    /// get the default "".
    /// </summary>
    private const string Eikthyr = "defeated_eikthyr";
    private const string Elder = "defeated_gdking";
    private const string Moder = "defeated_dragon";
    private const string Yagluth = "defeated_goblinking";
    private const string Bonemass = "defeated_bonemass";
    private const string Queen = "defeated_queen";
    private static MerchantProfile _material;
    private static MerchantProfile _armory;
    private static MerchantProfile _scroll;

    /// <summary>
    /// The default branch means any kind other than Armory or Scroll, including future kinds,
    /// receives the material profile.
    /// </summary>
    internal static MerchantProfile For(GuildServiceKind kind)
    {
        switch (kind)
        {
            case GuildServiceKind.Armory:
                return _armory ?? (_armory = Armory());
            case GuildServiceKind.Scroll:
                return _scroll ?? (_scroll = Scroll());
            default:
                return _material ?? (_material = Material());
        }
    }

    /// <summary>
    /// A short helper so the offer tables stay one line per group; the key defaults to "".
    /// </summary>
    private static MerchantOffer O(string id, int stock, string key = "")
    {
        return new MerchantOffer(id, stock, key);
    }

    private static MerchantProfile Material()
    {
        // Material profile predicate admits items whose trade category is Material.
        return new MerchantProfile("gremio_general", 800, new[]
        {
            O("Wood", 200), O("Stone", 200), O("Resin", 60), O("Flint", 40),
            O("LeatherScraps", 40), O("DeerHide", 30), O("Torch", 20),
            O("Feathers", 40), O("BoneFragments", 30),
            O("FineWood", 80, Eikthyr), O("RoundLog", 60, Eikthyr),
            O("CopperOre", 30, Eikthyr), O("TinOre", 30, Eikthyr),
            O("Copper", 30, Eikthyr), O("Tin", 30, Eikthyr),
            O("Bronze", 20, Eikthyr), O("BronzeNails", 80, Eikthyr),
            O("SurtlingCore", 10, Eikthyr), O("Coal", 60, Eikthyr),
            O("IronScrap", 30, Elder), O("Iron", 25, Elder),
            O("IronNails", 80, Elder), O("ElderBark", 40, Elder),
            O("Chain", 8, Elder), O("Guck", 10, Elder),
            O("SilverOre", 20, Bonemass), O("Crystal", 20, Bonemass),
            O("Obsidian", 30, Bonemass), O("Silver", 20, Moder),
            O("Tar", 30, Moder), O("Flax", 30, Moder),
            O("LinenThread", 20, Moder), O("BlackMetalScrap", 20, Moder),
            O("BlackMetal", 20, Yagluth), O("BlackMarble", 80, Yagluth),
            O("YggdrasilWood", 40, Yagluth), O("Sap", 10, Yagluth),
            O("Grausten", 80, Queen), O("Blackwood", 40, Queen),
            O("FlametalNew", 10, Queen)
        }, item => TradeItemValue.CategoryOf(item) == TradeItemCategory.Material);
    }

    private static MerchantProfile Armory()
    {
        // Armory predicate admits weapons, armor, ammo and potions; its stock mixes gear, meads
        // and MT_ items.
        return new MerchantProfile("gremio_armeria", 1200, new[]
        {
            O("KnifeFlint", 2), O("SpearFlint", 2), O("AxeFlint", 2),
            O("Bow", 2), O("ShieldWood", 2), O("ArmorLeatherChest", 2),
            O("ArmorLeatherLegs", 2), O("HelmetLeather", 2),
            O("ArrowFlint", 100), O("ArrowFire", 60),
            O("MeadHealthMinor", 8), O("MeadStaminaMinor", 8),
            O("SwordBronze", 2, Eikthyr), O("AxeBronze", 2, Eikthyr),
            O("MaceBronze", 2, Eikthyr), O("SpearBronze", 2, Eikthyr),
            O("BowFineWood", 2, Eikthyr), O("ShieldBronzeBuckler", 2, Eikthyr),
            O("ArmorBronzeChest", 2, Eikthyr), O("ArmorBronzeLegs", 2, Eikthyr),
            O("HelmetBronze", 2, Eikthyr), O("ArrowBronze", 100, Eikthyr),
            O("MeadPoisonResist", 4, Eikthyr),
            O("SwordIron", 2, Elder), O("AxeIron", 2, Elder),
            O("MaceIron", 2, Elder), O("Battleaxe", 1, Elder),
            O("BowHuntsman", 2, Elder), O("ShieldBanded", 2, Elder),
            O("ArmorIronChest", 2, Elder), O("ArmorIronLegs", 2, Elder),
            O("HelmetIron", 2, Elder), O("ArrowIron", 100, Elder),
            O("MeadHealthMedium", 4, Elder), O("MeadStaminaMedium", 4, Elder),
            O("MeadFrostResist", 4, Elder),
            O("MeadHealthMajor", 4, Yagluth),
            O("SwordSilver", 1, Moder), O("MaceSilver", 1, Moder),
            O("ShieldSilver", 1, Moder), O("ArmorWolfChest", 1, Moder),
            O("ArmorWolfLegs", 1, Moder), O("HelmetDrake", 1, Moder),
            O("ArrowSilver", 100, Moder),
            O("MT_VaritaAprendiz", 2), O("MT_BastonAprendiz", 2, Eikthyr),
            O("MT_BastonAdepto", 1, Elder), O("MT_BastonMaestro", 1, Moder),
            O("MT_PergaminoCuracion", 6), O("MT_PergaminoEstamina", 6),
            O("MT_PergaminoDesintoxicacion", 4, Eikthyr),
            O("MT_PergaminoGremio", 6)
        }, item =>
        {
            var category = TradeItemValue.CategoryOf(item);
            return category == TradeItemCategory.Weapon
                || category == TradeItemCategory.Armor
                || category == TradeItemCategory.Ammo
                || category == TradeItemCategory.Potion;
        });
    }

    private static MerchantProfile Scroll()
    {
        // The scroll profile stocks only MT_PergaminoGremio, and its predicate rejects every item.
        return new MerchantProfile("gremio_pergaminos", 200, new[]
        {
            O("MT_PergaminoGremio", 12)
        }, item => false);
    }
}
