/*
 * Drives MT Trade end to end inside the shared game host. Each test spawns Haldor, a bank counter
 * or a bare networked stall ahead of the player, works the market or bank window through
 * reflection, then checks the player's inventory and custom data and the merchant's ZDO. Internal
 * types of the MT assembly are found by name through TradeType, Call and Get, while public ones
 * such as TradeApi, BankApi and BankLedger are called directly. The constructor resets the fixture
 * and snapshots the player's custom data. Dispose closes both windows, empties the inventory,
 * restores that snapshot and destroys every spawned object, so each test starts from the same
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Trade.Bank;
using PRIRONOR.Trade.Market;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Valuation;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Trade: the market at a trader, its store, trades, haggling, orders, the bank, the career, coins and NPC buying.</summary>
    [Collection("host")]
    public sealed class TradeTests : IDisposable
    {
        /// <summary>
        /// The binding set reaches private and static members as well as public instance ones,
        /// which the reflection helpers need for the window internals.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The MT assembly is loaded by name once for the class, and every internal type is looked
        /// up in it.
        /// </summary>
        private static readonly Assembly Mt = Assembly.Load("MT");
        private readonly HostFixture _f;
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// A copy of the player's custom data taken before the test changes it; Dispose writes it
        /// back after clearing.
        /// </summary>
        private readonly Dictionary<string, string> _data;

        public TradeTests(HostFixture fixture)
        {
            _f = fixture;
            // Reset runs first so the shared host is in its base state before this test touches
            // the player.
            _f.Reset();
            _data = new Dictionary<string, string>(Me.m_customData);
            // MT Guild Trade lets only guild members to the bank counter.
            Me.m_customData["PRIRONOR.Guild.v2.Membership"] = "1";
            // The adventurer name goes with the membership key, and both are undone when Dispose
            // restores the snapshot.
            Me.m_customData["PRIRONOR.Guild.v2.AdventurerName"] = "Rolf";
            // The player stands on fixed ground so that merchants spawned at Ahead are 2 m in
            // front, within reach of hover and interact.
            Me.transform.position = Ground;
            // An empty inventory makes the coin and item counts asserted below exact.
            Me.GetInventory().RemoveAll();
        }

        public void Dispose()
        {
            // Both windows are singletons reached through their static Instance; closing them as a
            // user dismissal leaves none open for the next test.
            foreach (string window in new[] { "Runtime.MarketTradeWindow", "Bank.BankWindow" })
                Call(Get(TradeType(window), "Instance"), "Close", FocusCloseReason.UserDismissed);
            Me.GetInventory().RemoveAll();
            // The data is cleared before the snapshot is copied back, so keys that a test added
            // are dropped and not just overwritten.
            Me.m_customData.Clear();
            foreach (var pair in _data) Me.m_customData[pair.Key] = pair.Value;
            // The Unity null check skips objects that were already destroyed during the test.
            foreach (GameObject go in _spawned) if (go) ZNetScene.instance.Destroy(go);
            // The short wait lets the destruction take effect before the next test's constructor
            // runs.
            _f.Run("wait 0.1");
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>Where the player stands; merchants are placed 2 m ahead of it.</summary>
        private static Vector3 Ground => new Vector3(0f, ZoneSystem.instance.m_waterLevel + 4f, 0f);

        private static Vector3 Ahead => Ground + new Vector3(0f, 0f, 2f);

        /// <summary>
        /// Passing a Type calls a static method; any other object calls an instance method found on
        /// its runtime type.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            (target as Type ?? target.GetType()).GetMethod(method, Any).Invoke(target is Type ? null : target, args);

        /// <summary>
        /// Reads a property of that name if the type has one and otherwise a field, statically when
        /// given a Type.
        /// </summary>
        private static object Get(object target, string member)
        {
            Type type = target as Type ?? target.GetType();
            object self = target is Type ? null : target;
            PropertyInfo property = type.GetProperty(member, Any);
            return property != null ? property.GetValue(self) : type.GetField(member, Any).GetValue(self);
        }

        /// <summary>
        /// The throwing lookup makes a type name that does not resolve fail the test at once
        /// instead of yielding null.
        /// </summary>
        private static Type TradeType(string name) => Mt.GetType("PRIRONOR.Trade." + name, true);

        /// <summary>
        /// Instantiating the prefab registers it with the net scene, and the 0.1 s wait lets its
        /// components start before the test uses it.
        /// </summary>
        private GameObject Spawn(string prefab, Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            _spawned.Add(go);
            _f.Run("wait 0.1");
            return go;
        }

        private GameObject Trader() => Spawn("Haldor", Ahead);

        /// <summary>Haldor's seeded cash: his wares and the teleport scroll (60) that MT Teleport adds to them.</summary>
        private const int SeedCash = 1680;

        private static void Give(string item, int amount) => Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);

        /// <summary>
        /// Counts by the shared name token, e.g. FishingBait becomes $item_fishingbait, the name
        /// under which the inventory groups the item.
        /// </summary>
        private static int Count(string item) => Me.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The store keeps its state as a text record in the merchant's ZDO, which Stock and Cash
        /// parse with the store's own loader.
        /// </summary>
        private static string State(GameObject merchant) => Zdo(merchant).GetString("mt_trade_store_state_v1");

        private static object Window => Get(TradeType("Runtime.MarketTradeWindow"), "Instance");

        private static object Bank => Get(TradeType("Bank.BankWindow"), "Instance");

        /// <summary>
        /// A field reference to the network clock, so a test can move time forward and put it back
        /// in a finally block.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNet, double> NetTime = AccessTools.FieldRefAccess<ZNet, double>("m_netTime");

        /// <summary>A merchant of another plugin: a networked stall given a profile through the public API.</summary>
        private GameObject Stall(MerchantProfile profile)
        {
            // A plain object with only a ZNetView becomes a merchant solely through
            // ConfigureMerchant; no trader prefab is involved.
            var go = new GameObject("MerchantStall");
            go.transform.position = Ahead;
            go.AddComponent<ZNetView>();
            _spawned.Add(go);
            TradeApi.ConfigureMerchant(go, profile);
            return go;
        }

        /// <summary>
        /// A profile with 500 cash and one offer of AmberPearl at 4, whose acceptance test takes
        /// only items of the Valuable category; each caller picks the favoured categories.
        /// </summary>
        private static MerchantProfile PearlBuyer(params TradeItemCategory[] favoured) =>
            new MerchantProfile("test_pearls", 500, new[] { new MerchantOffer("AmberPearl", 4) },
                item => TradeItemValue.CategoryOf(item) == TradeItemCategory.Valuable, favoured, 0.5f);

        private static Dictionary<string, int> Stock(GameObject merchant)
        {
            // Asserting that the record parses makes a broken state fail here instead of as a
            // missing key later.
            Assert.True(Load(State(merchant), out _, out var stock));
            return stock;
        }

        private static int Cash(GameObject merchant)
        {
            Assert.True(Load(State(merchant), out int cash, out _));
            return cash;
        }

        private static bool Load(string text, out int cash, out Dictionary<string, int> stock)
        {
            // TryLoad's second parameter is an out parameter, and reflection writes the loaded
            // state back into args[1].
            object[] args = { text, null };
            bool ok = (bool)Call(TradeType("Market.MarketStoreStatePersistence"), "TryLoad", args);
            cash = ok ? (int)Get(args[1], "Cash") : 0;
            // Each stock entry is read by reflection into a map from item id to quantity; when
            // loading fails, cash is 0 and stock is null.
            stock = ok ? ((IEnumerable)Get(args[1], "Stock")).Cast<object>().ToDictionary(e => (string)Get(e, "ItemId"), e => (int)Get(e, "Quantity")) : null;
            return ok;
        }

        /// <summary>
        /// Bank keys in custom data are kept per world: the name, a dot and the world UID.
        /// </summary>
        private static string Key(string name) => name + "." + ZNet.instance.GetWorldUID();

        /// <summary>The market row of the item on the buy (0) or sell (1) tab, with the quantity set, as the window's list selects it.</summary>
        private static object Row(int mode, string item, int quantity)
        {
            // The entries are read after SetMode so they belong to the chosen tab, 0 for buying
            // and 1 for selling.
            Call(Window, "SetMode", mode);
            var rows = ((IList)Get(Window, "CurrentEntries")).Cast<object>().ToList();
            int index = rows.FindIndex(r => (string)Get(r, "ItemId") == item);
            Assert.True(index >= 0, item + " is not listed");
            // Setting the private selection and quantity fields puts the window in the state a
            // click on the row and the quantity control would leave.
            Window.GetType().GetField("_selected", Any).SetValue(Window, index);
            Window.GetType().GetField("_quantity", Any).SetValue(Window, quantity);
            return rows[index];
        }

        /// <summary>The tab's Buy or Sell button.</summary>
        private string Submit(int mode, string item, int quantity)
        {
            object row = Row(mode, item, quantity);
            // The log length before the trade marks where the lines that the trade produces begin.
            int from = _f.Host.Log.Count;
            // SubmitTrade returns whether the trade was taken; a false here fails the test before
            // any waiting.
            Assert.True((bool)Call(Window, "SubmitTrade", row));
            _f.Run("wait 0.1");
            // The messages logged by the trade and the current screen text are joined so that
            // callers can assert on either.
            return string.Join("\n", _f.Host.Log.Skip(from)) + _f.Run("screen");
        }

        [Fact]
        public void AltUseOnATraderOpensTheMarketWindowAndPlainUseDoesNot()
        {
            Trader();
            // Hovering shows the Alt plus Use prompt for the market action.
            Assert.Contains("Alt + $KEY_Use</b></color>] market_open_action", _f.Run("hover Haldor"));
            // Plain Use does not open the market; only the Alt variant below does.
            Assert.DoesNotContain("screen: market_title", _f.Run("interact Haldor", "screen"));
            string shown = _f.Run("interact alt Haldor", "screen");
            Assert.Contains("screen: market_title", shown);
            Assert.Contains("screen: $item_fishingbait", shown);
            // Escape closes the market window and must not bring up the game menu in its place.
            Assert.DoesNotContain("screen: market_title", _f.Run("key Escape", "screen"));
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void TheStoreIsSeededFromTheTradersItemsAndCirculatesTowardThemDaily()
        {
            GameObject haldor = Trader();
            // A fresh store's record begins with its fixed header, followed by the seeded cash.
            Assert.StartsWith("MTS1|1|" + SeedCash + "|", State(haldor));
            // The seeded stock is Haldor's wares plus MT_PergaminoGremio; the keys are sorted so
            // the order inside the record does not matter.
            Assert.Equal(new[] { "BeltStrength", "FishingBait", "FishingRod", "MT_PergaminoGremio", "YmirRemains" }, Stock(haldor).Keys.OrderBy(k => k));
            Give("Coins", 200);
            _f.Run("interact alt Haldor");
            // Buying 10 of the 20 bait lowers his stock to 10 and raises his cash by 100, at 10
            // coins each.
            Submit(0, "FishingBait", 10);
            double now = NetTime(ZNet.instance);
            // The boss key adds Thunderstone to what he is meant to stock.
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            try
            {
                // Moving the network clock two day lengths ahead makes the next opening apply two
                // daily circulation steps.
                NetTime(ZNet.instance) = now + 2 * EnvMan.instance.m_dayLengthSec;
                _f.Run("interact alt Haldor");
                // The bait goes back from 10 to 15, toward the seeded 20.
                Assert.Equal(15, Stock(haldor)["FishingBait"]);
                Assert.Equal(1, Stock(haldor)["Thunderstone"]);
                Assert.Equal(SeedCash + 77, Cash(haldor)); // two days, each a quarter of the way from SeedCash + 100 toward his base cash (SeedCash + 50 with the Thunderstone)
            }
            finally
            {
                // The clock and the key are put back even if an assertion fails, because the host
                // is shared with later tests.
                NetTime(ZNet.instance) = now;
                ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
            }
        }

        [Fact]
        public void AMerchantsDemandFollowsTheBiomeHeStandsIn()
        {
            // At z 1150 from the origin and at home height, the merchant stands where building
            // wood is plentiful.
            GameObject haldor = Spawn("Haldor", new Vector3(0f, _f.Home.y, 1150f));
            object store = haldor.GetComponent(TradeType("Runtime.MarketTraderStore"));
            Assert.Equal("market_demand_plenty", Call(store, "DemandReason", "Wood")); // building wood in the Black Forest
        }

        [Fact]
        public void TheSnapshotBringsTheMerchantsCashStockAndPricesToTheWindow()
        {
            Trader();
            // The window shows his cash with a thousands separator and each ware's price on the
            // line after its name; Thunderstone is missing without the boss key.
            string shown = _f.Run("interact alt Haldor", "screen");
            Assert.Contains("screen: 1,680", shown);
            foreach (string line in new[] { "$item_ymirremains\nscreen: 120", "$item_fishingrod\nscreen: 350", "$item_beltstrength\nscreen: 950" })
                Assert.Contains("screen: " + line, shown);
            Assert.DoesNotContain("thunderstone", shown);
        }

        [Fact]
        public void BuyingAndSellingMoveItemsAndCoinsAndSettleTheStoredState()
        {
            GameObject haldor = Trader();
            Give("Coins", 100);
            Give("AmberPearl", 3);
            _f.Run("interact alt Haldor");
            // Three bait cost 30, 10 each, leaving 70 of the 100 coins.
            Assert.Contains("screen: market_trade_completed", Submit(0, "FishingBait", 3));
            Assert.Equal(3, Count("FishingBait"));
            Assert.Equal(70, Count("Coins"));
            // Two pearls sell for 10, 5 each, bringing the coins to 80, and Haldor takes pearls
            // into stock although he had none.
            Assert.Contains("screen: market_trade_completed", Submit(1, "AmberPearl", 2));
            Assert.Equal(1, Count("AmberPearl"));
            Assert.Equal(80, Count("Coins"));
            // His cash gains the 30 paid in and loses the 10 paid out, and his bait falls from 20
            // to 17.
            Assert.Equal(SeedCash + 30 - 10, Cash(haldor));
            Assert.Equal(17, Stock(haldor)["FishingBait"]);
            Assert.Equal(2, Stock(haldor)["AmberPearl"]);
            // Once a trade is settled, no receipt is left in the player's data.
            Assert.False(Me.m_customData.ContainsKey("mt_trade_receipt_v1"));
        }

        [Fact]
        public void AnUnsettledReceiptBlocksNewTradesAndIsReplayedWhenTheWindowOpens()
        {
            Trader();
            Give("Coins", 100);
            // A receipt for an operation that was never settled is placed in the player's data,
            // with its text fields Base64 encoded.
            Me.m_customData["mt_trade_receipt_v1"] = "MTR1|0|" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("lost-op")) +
                "|1001|" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("FishingBait")) + "|0|1|10|1";
            _f.Run("interact alt Haldor");
            // Opening the window replays the receipt and reports the trade as failed.
            Assert.Contains("screen: market_trade_failed", _f.Run("screen"));
            // While the receipt stands, SubmitTrade refuses new trades and no coins leave the
            // inventory.
            Assert.False((bool)Call(Window, "SubmitTrade", Row(0, "FishingBait", 1)));
            Assert.Equal(100, Count("Coins"));
        }

        [Fact]
        public void AHaggledSaleIsPaidAtTheCounterOffer()
        {
            GameObject haldor = Trader();
            // Haldor's ZDO is given trust 2 for player 1001, the ID under which the bank credits
            // this player's account.
            Zdo(haldor).Set("mt_trade_trust_v1", "1001=2");
            Give("SilverNecklace", 1);
            _f.Run("interact alt Haldor");
            // Haggling on the necklace's sell row produces a counter offer of 17, which the
            // following Submit then pays.
            Call(Window, "PerformHaggle", Row(1, "SilverNecklace", 1));
            Assert.Contains("screen: I can offer 17 each, 17 coins in all.", _f.Run("screen"));
            Assert.Contains("screen: market_trade_completed", Submit(1, "SilverNecklace", 1));
            Assert.Equal(17, Count("Coins"));
            // The 17 coins come out of Haldor's cash.
            Assert.Equal(SeedCash - 17, Cash(haldor));
        }

        [Fact]
        public void HaggleOutcomesFollowTrustAndAnOverdueLoanForbidsHaggling()
        {
            // With no trust, an offer 2 under a 12 ask is rejected at the offer, and 8 under a 58
            // ask draws a counter of 53; with full trust the ask of 58 is accepted.
            Assert.Equal((HaggleOutcome.Rejected, 10), Haggle(10, 12, 0f));
            Assert.Equal((HaggleOutcome.CounterOffer, 53), Haggle(50, 58, 0f));
            Assert.Equal((HaggleOutcome.Accepted, 58), Haggle(50, 58, 1f));
            Trader();
            Give("SilverNecklace", 1);
            // A bank record for this world is written whose loan is overdue once the clock moves
            // an hour ahead, and haggling is then refused with bank_loan_overdue.
            Me.m_customData[Key("MT.Trade.v2.Bank")] = "MTBK1|0|-1|100|10|0|0";
            double now = NetTime(ZNet.instance);
            NetTime(ZNet.instance) = now + 3600.0;
            try
            {
                _f.Run("interact alt Haldor");
                Call(Window, "PerformHaggle", Row(1, "SilverNecklace", 1));
                Assert.Contains("screen: bank_loan_overdue", _f.Run("screen"));
            }
            finally { NetTime(ZNet.instance) = now; }
        }

        /// <summary>
        /// Calls the haggling rules directly with zero for the last two arguments and returns the
        /// outcome with its agreed price.
        /// </summary>
        private static (HaggleOutcome, int) Haggle(int offer, int ask, float trust)
        {
            object e = Call(TradeType("Market.MarketHagglingRules"), "Evaluate", offer, ask, trust, 0, 0f);
            return ((HaggleOutcome)Get(e, "Outcome"), (int)Get(e, "AgreedPrice"));
        }

        [Fact]
        public void DeliveringABulkOrderPaysThePremiumAndEarnsTrust()
        {
            // Five pearls sold to the profile buyer make a bulk delivery: it pays 30, 6 each
            // against the listed 4, and it writes trust 1 for player 1001 and a bulk record naming
            // that player.
            GameObject stall = Stall(PearlBuyer());
            Give("AmberPearl", 5);
            Assert.True(TradeApi.OpenMerchant(stall, Me));
            Assert.Contains("screen: market_trade_completed", Submit(1, "AmberPearl", 5));
            Assert.Equal(30, Count("Coins"));
            Assert.Equal("1001=1", Zdo(stall).GetString("mt_trade_trust_v1"));
            Assert.Contains("|5|5|1001", Zdo(stall).GetString("mt_trade_bulk_v1"));
        }

        [Fact]
        public void AProfileSaleOutsideItsFavouredCategoriesSettlesAtTheAffinityPrice()
        {
            // With only weapons favoured, the buyer pays 3 for one pearl, below the listed 4, and
            // its cash drops from 500 to 497.
            GameObject stall = Stall(PearlBuyer(TradeItemCategory.Weapon));
            Give("AmberPearl", 10);
            Assert.True(TradeApi.OpenMerchant(stall, Me));
            Assert.Contains("screen: market_trade_completed", Submit(1, "AmberPearl", 1));
            Assert.Equal(3, Count("Coins"));
            Assert.Equal(497, Cash(stall));
        }

        [Fact]
        public void TheBankCounterDepositsWithdrawsLendsAndLogs()
        {
            // The counter opens because the constructor made the player a guild member.
            Spawn("MT_Banco", Ahead);
            Give("Coins", 200);
            Assert.Contains("screen: bank_title", _f.Run("interact MT_Banco", "screen"));
            // The type command enters the amount in the counter's field; Operate with true
            // deposits it and with false withdraws it.
            _f.Run("type 150");
            Call(Bank, "Operate", true);
            _f.Run("type 50");
            Call(Bank, "Operate", false);
            // 150 deposited and 50 withdrawn leave 100 in the bank and 100 in hand.
            Assert.Equal((100, 100), (BankApi.Balance(Me), Count("Coins")));
            Call(Bank, "SelectPage", Enum.Parse(TradeType("Bank.BankWindow").GetNestedType("Page", Any), "Loan"));
            _f.Run("type 1000");
            // A loan of 1000 is asked for and then confirmed: the debt becomes 1100 while 1000 is
            // paid out, bringing the coins to 1100.
            Call(Bank, "AskLoan");
            Call(Bank, "ConfirmLoan");
            Assert.Equal((1100, 1100), (BankApi.Debt(Me), Count("Coins")));
            // The coins land in stacks of the configured size (4000), set on the coin when the item database woke.
            Assert.Equal(new[] { 1100 }, Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_coins").Select(i => i.m_stack));
            // Repaying 1100 clears the debt and every coin in hand.
            Call(Bank, "Repay", 1100);
            Assert.Equal((0, 0), (BankApi.Debt(Me), Count("Coins")));
            // The log is read newest first.
            Assert.Equal(new[] { BankMovementKind.Repay, BankMovementKind.Borrow, BankMovementKind.Withdraw, BankMovementKind.Deposit },
                BankHistory.Read(Me.m_customData[Key("MT.Trade.v2.BankLog")]).Select(m => m.Kind));
            // The movements page then lists the borrowing.
            Call(Bank, "SelectPage", Enum.Parse(TradeType("Bank.BankWindow").GetNestedType("Page", Any), "Movements"));
            Assert.Contains("screen: bank_move_borrow", _f.Run("screen"));
        }

        [Fact]
        public void TheBankLedgerChargesCustodyMonthlyAndLendsOnceUpToTheLimit()
        {
            // The fee day moves in 30-day steps: by day 75 two steps have passed, so it moves to
            // 60 and 20 coins are taken from 1000.
            var ledger = new BankLedger { Balance = 1000, FeeDay = 0 };
            Assert.Equal(20, ledger.ChargeCustody(75));
            Assert.Equal((980, 60L), (ledger.Balance, ledger.FeeDay));
            // The limit is 5000: 5001 is refused, while 5000 is lent with a debt of 5500 due on
            // day 30.
            Assert.False(ledger.TryBorrow(5001, 0));
            Assert.True(ledger.TryBorrow(5000, 0));
            Assert.Equal((5500, 30L), (ledger.TotalDebt, ledger.LoanDueDay));
            // A second loan is refused while one is open, and day 31 is past the due day.
            Assert.False(ledger.TryBorrow(10, 0));
            Assert.True(ledger.IsOverdue(31));
        }

        [Fact]
        public void CreditsPayIntoTheAccountOnceAndAccessGatesCloseTheCounter()
        {
            Spawn("MT_Banco", Ahead);
            // A credit is paid once per operation name: the repeated call still returns true, but
            // the balance stays 40 and only one Credit movement is logged.
            Assert.True(BankApi.TryCreditPlayer(1001, "rent-7", 40));
            Assert.True(BankApi.TryCreditPlayer(1001, "rent-7", 40));
            Assert.Equal(40, BankApi.Balance(Me));
            Assert.Equal(BankMovementKind.Credit, BankHistory.Read(Me.m_customData[Key("MT.Trade.v2.BankLog")]).Single().Kind);
            // An access gate that refuses everyone keeps the counter closed while it is
            // registered; disposing it opens the counter again.
            using (BankAccess.Register(p => false))
                Assert.DoesNotContain("screen: bank_title", _f.Run("interact MT_Banco", "screen"));
            Assert.Contains("screen: bank_title", _f.Run("interact MT_Banco", "screen"));
        }

        [Fact]
        public void SalesEarnCareerXpAndSupplierAgreementsAreSignedAndDeliveredThroughMerchantTalk()
        {
            GameObject stall = Stall(PearlBuyer());
            Give("AmberPearl", 2);
            // 3495 XP is just below the next level, so the 12 XP from this sale crosses it.
            Me.m_customData["MT.Trade.Career.Xp"] = "3495";
            // A guild whose rank is unknown, as with no guild plugin: the career is not held at the guild's gate.
            TradeApi.RegisterGuildLink(p => -1, p => 0);
            try
            {
                Assert.True(TradeApi.OpenMerchant(stall, Me));
                // Two pearls sell for 12 coins and lift the career to level 4.
                Assert.Contains("[Message Center] Merchant level up: career_level_4!", Submit(1, "AmberPearl", 2));
                Assert.Equal("3507", Me.m_customData["MT.Trade.Career.Xp"]);
                // Level 4 opens a supplier agreement for 5 pearls at 12 each, with 3 deliveries at
                // one every 4 days.
                Assert.Matches(@"^Agreement signed: 5 .+ at 12 coins each, 3 deliveries, one every 4 days\.$", Choose(stall, "career_offer"));
                Give("AmberPearl", 5);
                // Delivering the 5 pearls pays 5 × 12 = 60 and leaves none, for 72 coins together
                // with the 12 from the sale.
                Assert.Matches(@"^Delivered 5 .+: 60 coins\. career_window_done", Choose(stall, "career_deliver"));
                Assert.Equal((0, 12 + 60), (Count("AmberPearl"), Count("Coins")));
            }
            finally { RelinkGuild(); }
            // The trade journal provider is still registered after the guild link is put back.
            Assert.True(MTFoundationPlugin.TryGetJournal(out var journal) && journal.TryGetProvider("trade_merchant", out _));
        }

        /// <summary>Picks the merchant's talk option as the conversation window does.</summary>
        private string Choose(GameObject merchant, string title)
        {
            // Collects the options as the talk window would, requires the chosen one to be
            // available, and returns its spoken line followed by any messages it logged.
            var options = new List<ConversationOption>();
            TradeApi.CollectMerchantTalk(merchant, Me, options, 10);
            ConversationOption option = options.Single(o => o.Title == title);
            Assert.True(option.Available, title + ": " + option.Status);
            int from = _f.Host.Log.Count;
            string said = option.Choose(Me);
            return said + string.Join("\n", _f.Host.Log.Skip(from));
        }

        [Fact]
        public void ALinkedGuildRankHoldsTheCareerLevelAndRewardsDeliveries()
        {
            // 5000 XP is above level 4, yet with a linked guild rank of 1 agreements stay closed,
            // so the rank holds the career level down.
            Me.m_customData["MT.Trade.Career.Xp"] = "5000";
            GameObject stall = Stall(PearlBuyer());
            using (TradeApi.RegisterGuildLink(p => 1, p => 7))
            {
                var options = new List<ConversationOption>();
                TradeApi.CollectMerchantTalk(stall, Me, options, 10);
                Assert.Equal("Agreements open at level career_level_4.", options.Single(o => o.Title == "career_offer").Status);
                // A supplier delivery pays the 7 that the linked reward function returns.
                Assert.Equal(7, TradeApi.RewardSupplierDelivery(Me));
            }
            // Disposing the link leaves no rank, shown as -1.
            Assert.Equal(-1, TradeApi.GuildRankOf(Me));
            RelinkGuild();
        }

        /// <summary>Puts back the Guild's link that a test's own replaced: its integration enabled anew links the guild again.</summary>
        private static void RelinkGuild()
        {
            // The guild trade plugin is found by its ID in the BepInEx chain loader, and turning
            // it off and on runs its disable and enable handlers.
            var integration = (Behaviour)BepInEx.Bootstrap.Chainloader.PluginInfos["elriren.mt.guild.trade"].Instance;
            integration.enabled = false;
            integration.enabled = true;
        }

        [Fact]
        public void CoinsStackToTheConfiguredSizeAndWeight()
        {
            // A coin spawned and picked up with dev commands on shows the shared stack size and
            // weight.
            _f.Run("devcommands", "spawn Coins", "wait 0.1", "interact Coins", "devcommands");
            ItemDrop.ItemData.SharedData shared = Me.GetInventory().GetAllItems().Single().m_shared;
            Assert.Equal((4000, 0.005f), (shared.m_maxStackSize, shared.m_weight));
            // Changing the private config entry updates the coin prefab at once, and the finally
            // block puts 4000 back.
            var size = (BepInEx.Configuration.ConfigEntry<int>)Get(TradeType("Valuation.CoinStack"), "_size");
            size.Value = 5000;
            try { Assert.Equal(5000, ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize); }
            finally { size.Value = 4000; }
        }

        [Fact]
        public void CompanionsBuyAtTheNearestStoreWithinTheirRadius()
        {
            GameObject haldor = Trader();
            // With a 35 coin budget at 10 each, only 3 of the 5 bait are bought, for 30.
            Assert.True(TradeApi.TryNpcBuyNear(Ground, 15f, "FishingBait", 5, 35, out int bought, out int spent));
            Assert.Equal((3, 30), (bought, spent));
            (int, int) done = (-1, -1);
            // The callback has already run by the time the call returns, so done holds 2 bought
            // for 20.
            Assert.True(TradeApi.TryNpcBuyNearAsync(Ground, 15f, "FishingBait", 2, 100, (b, s) => done = (b, s)));
            Assert.Equal((2, 20), done);
            // NPC purchases are recorded in the merchant's ZDO, and his bait falls from 20 to 15.
            Assert.Contains("npc:", Zdo(haldor).GetString("MT_Trade_NpcPurchaseLedger"));
            Assert.Equal(15, Stock(haldor)["FishingBait"]);
            // 50 m to the east no store lies within 15 m, so the call fails.
            Assert.False(TradeApi.TryNpcBuyNear(Ground + new Vector3(50f, 0f, 0f), 15f, "FishingBait", 5, 100, out _, out _));
        }
    }
}
