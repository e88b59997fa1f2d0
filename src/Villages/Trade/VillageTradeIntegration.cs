/*
 * Supplies village market trading: while enabled it registers with the villages API as the trade
 * bridge, which then calls back to configure a market, open it for a player and add its talk
 * options. All markets share one lazily built profile of foods, drinks and materials, some gated
 * behind the Eikthyr or Swamp key.
 */
using BepInEx;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Valuation;
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Kernel;

namespace PRIRONOR.Villages.Trade
{
    [BepInPlugin(Guid, "MT Villages Trade", Version)]
    [BepInDependency("elriren.mt.villages", "0.1.17")]
    [BepInDependency(
        "elriren.mt.trade",
        BepInDependency.DependencyFlags.HardDependency)]
    public sealed class VillageTradeIntegration : BaseUnityPlugin, PRIRONOR.Villages.Public.IVillageTradeBridge
    {
        public const string Guid = "elriren.mt.villages.trade", Version = "0.1.2";
        private const string Eikthyr = "defeated_eikthyr", Swamp = "defeated_gdking";
        private IDisposable _registration;
        /// <summary>
        /// Keeping the registration lets OnDisable withdraw the bridge; disposing and nulling it
        /// keeps a repeated disable harmless.
        /// </summary>
        private void OnEnable() => _registration = PRIRONOR.Villages.Public.VillagesApi.RegisterTrade(this);
        private void OnDisable() { _registration?.Dispose(); _registration = null; }
        /// <summary>
        /// Every configured market receives the same cached profile instance.
        /// </summary>
        public void Configure(GameObject villageMarket) => TradeApi.ConfigureMerchant(villageMarket, Profile());
        public bool Open(GameObject villageMarket, Player player) => TradeApi.OpenMerchant(villageMarket, player);
        public void CollectTalk(GameObject villageMarket, Player player, List<ConversationOption> options)
            => TradeApi.CollectMerchantTalk(villageMarket, player, options, 4);

        /// <summary>
        /// Offers created without a key take the parameter default and are not tied to Eikthyr or
        /// Swamp.
        /// </summary>
        private static MerchantOffer O(string id, int stock, string key = "") => new MerchantOffer(id, stock, key);
        private static MerchantProfile _profile;
        /// <summary>
        /// Built on the first call and reused afterwards; its item filter accepts only the Food,
        /// Potion, Material and Trophy categories.
        /// </summary>
        private static MerchantProfile Profile() => _profile ?? (_profile = new MerchantProfile("village_market", 600, new[] {
            O("Raspberry",20), O("Blueberries",15), O("Mushroom",12), O("Honey",6), O("Dandelion",10), O("Thistle",8,Eikthyr),
            O("Entrails",10), O("NeckTail",10), O("CarrotSeeds",8), O("Carrot",10,Swamp), O("TurnipSeeds",8,Swamp), O("Turnip",10,Swamp),
            O("CookedMeat",10), O("NeckTailGrilled",8), O("QueensJam",6,Eikthyr), O("BoarJerky",6,Eikthyr), O("CarrotSoup",5,Swamp),
            O("TurnipStew",5,Swamp), O("MeadHealthMinor",4,Eikthyr), O("MeadStaminaMinor",4,Eikthyr), O("MeadTasty",3,Eikthyr),
            O("MeadPoisonResist",2,Swamp), O("Wood",60), O("Resin",20), O("FineWood",20,Eikthyr), O("RoundLog",20,Eikthyr),
            O("LeatherScraps",15), O("DeerHide",10), O("Feathers",15), O("RawMeat",8) },
            item => { var k = TradeItemValue.CategoryOf(item); return k == TradeItemCategory.Food || k == TradeItemCategory.Potion
                || k == TradeItemCategory.Material || k == TradeItemCategory.Trophy; }));
    }
}
