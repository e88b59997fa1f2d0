/*
 * Holds the two fixed merchant profiles for Seven Powers merchants and picks one by merchant kind.
 * Each offer names an item, a quantity and, for gated stock, one of the key constants below.
 */
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Valuation;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Trade
{
    internal static class PowersMerchantProfiles
    {
        private const string Eikthyr = "defeated_eikthyr", Elder = "defeated_gdking", Moder = "defeated_dragon", Yagluth = "defeated_goblinking";
        /// <summary>
        /// Only Armorer maps to the armorer profile; every other kind falls back to the collector
        /// profile.
        /// </summary>
        internal static MerchantProfile For(PowersMerchantKind kind) => kind == PowersMerchantKind.Armorer ? Armorer : Collector;

        /// <summary>
        /// The item filter accepts only Trophy or Valuable categories; SilverNecklace and
        /// Thunderstone are gated behind the Elder key.
        /// </summary>
        private static readonly MerchantProfile Collector = new MerchantProfile("potencias_coleccionista", 3000,
            new[] { new MerchantOffer("Amber",10), new MerchantOffer("AmberPearl",6), new MerchantOffer("Ruby",4), new MerchantOffer("SilverNecklace",3,Elder), new MerchantOffer("Thunderstone",1,Elder) },
            item => TradeItemValue.CategoryOf(item) == TradeItemCategory.Trophy || TradeItemValue.CategoryOf(item) == TradeItemCategory.Valuable,
            new[] { TradeItemCategory.Trophy, TradeItemCategory.Valuable }, 0.6f);

        /// <summary>
        /// Stock unlocks in tiers by key, from bronze gear under Eikthyr to blackmetal under
        /// Yagluth; the item filter also accepts Material and Valuable, beyond the three categories
        /// listed after it.
        /// </summary>
        private static readonly MerchantProfile Armorer = new MerchantProfile("gremio_armero", 1500,
            new[] { new MerchantOffer("ShieldBronzeBuckler",2,Eikthyr), new MerchantOffer("HelmetBronze",2,Eikthyr), new MerchantOffer("SwordIron",2,Elder), new MerchantOffer("MaceIron",2,Elder), new MerchantOffer("ShieldBanded",2,Elder),
                    new MerchantOffer("ArrowIron",150,Elder), new MerchantOffer("SwordSilver",1,Moder), new MerchantOffer("ArrowSilver",150,Moder), new MerchantOffer("SwordBlackmetal",1,Yagluth), new MerchantOffer("ArrowNeedle",150,Yagluth) },
            item => { var k = TradeItemValue.CategoryOf(item); return k == TradeItemCategory.Weapon || k == TradeItemCategory.Armor || k == TradeItemCategory.Ammo
                || k == TradeItemCategory.Material || k == TradeItemCategory.Valuable; },
            new[] { TradeItemCategory.Weapon, TradeItemCategory.Armor, TradeItemCategory.Ammo }, 0.5f);
    }
}
