/*
 * Keeps each companion's purse, consumable bag, gifted gear, stage upgrades, torch fuel and wage
 * contract as values on its ZDO, so whichever client owns the companion can rebuild its state from
 * the ZDO alone. The owner's tick hands out the starting kit once, equips the companion for its
 * stage or gifts, drinks potions, buys potions or a torch, and upgrades worn gear on separate
 * timers. Gifts, trades and wages begin on the player's client, which takes the items from that
 * player first. They then run on the owner, directly or by RPC, where the sender and distance are
 * checked again. On death the coins, bag and a share of the gear are spawned on the ground and the
 * ZDO values are cleared.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Companions.Hiring;
using PRIRONOR.Companions.Party;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Orders;
using PRIRONOR.Companions.Public;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.Backpack
{
    // Personal loadout per companion, carried on its ZDO so it survives everywhere it does.
    // The owner keeps the bag: the player feeds it coins and gear, it drinks and buys on its
    // own and it dies carrying everything, so coins, a gift, a set bought with the companion's
    // own coins and the stage kit are there to be recovered again.

    internal sealed class CompanionBackpack : MonoBehaviour
    {
        private const string GiftRpc = "MT_CompanionGift";
        private const string WageRpc = "MT_CompanionWage";
        internal const int MaxTradeLines = 16;
        /// <summary>
        /// Coins a corpse is worth: what the purse holds, or the guaranteed amount for the starting
        /// purse, rank and equipment stage if that is larger. A companion carrying 5 with a
        /// guarantee of 20 is worth 20.
        /// </summary>
        internal int CorpseGold => Mathf.Max(Gold, BackpackRules.GuaranteedGold(StartingGold, _companion != null ? _companion.Rank : 0, EquipmentStage));

        /// <summary>
        /// Empties the purse, gifts and bag on the ZDO without spawning anything, for when the
        /// corpse's contents are moved some other way. Only the owner writes, so a non-owner call
        /// leaves everything in place. The inventory is not touched.
        /// </summary>
        internal void CommitCorpseTransfer()
        {
            ZDO zdo = Zdo;
            if (zdo == null || !IsOwner) return;
            zdo.Set(CompanionKeys.Gold, 0);
            zdo.Set(CompanionKeys.Gifted, string.Empty);
            _bag.Clear();
            SaveBag();
        }

        /// <summary>
        /// Falls back to a certain drop (1) while no config entry is bound.
        /// </summary>
        internal static float EquipmentDropChance => EquipmentDropChanceConfig is { } configured ? configured.Value : 1f;
        internal static float WeaponDropChance => EquipmentDropChance;
        private const string CoinsPrefab = "Coins";
        private const string TorchPrefab = "Torch";
        /// <summary>
        /// Seconds between drink checks; this tick also records torch fuel.
        /// </summary>
        private const float ConsumeEvery = 0.5f;
        /// <summary>
        /// Seconds between stage checks; also the antidote cooldown, and doubled gives the
        /// 60-second shopping interval.
        /// </summary>
        private const float StageCheckEvery = 30f;
        private const float WageCheckEvery = 5f;
        /// <summary>
        /// Window after a wage is sent in which no further wage check runs, so the ZDO can catch up
        /// with the payment.
        /// </summary>
        private const float WagePendingSeconds = 10f;
        private ZNetView _view;
        private Humanoid _body;
        private CompanionNpc _companion;
        /// <summary>
        /// Last bag string parsed into _bag; Bag() parses again only when the ZDO string differs
        /// from it.
        /// </summary>
        private string _bagRead;
        /// <summary>
        /// Set after the first owner tick has run the kit, equip and torch setup; cleared whenever
        /// ownership is lost so that setup runs again.
        /// </summary>
        private bool _equippedAsOwner;

        [SerializeField] internal int StartingGold = 20;
        [SerializeField] internal bool AutoEquipment = true;
        internal static BepInEx.Configuration.ConfigEntry<float> EquipmentDropChanceConfig;
        /// <summary>
        /// Guards against a second drop in the same session even before the ZDO flag is seen.
        /// </summary>
        private bool _droppedOnDeath;
        private float _nextConsume;
        private float _nextStageCheck;
        private float _nextShopping;
        private const float ShoppingTimeout = 12f;
        /// <summary>
        /// Time.time until which a purchase counts as pending; zero means no purchase is
        /// outstanding. The 12-second timeout lets a new attempt start if a callback never arrives.
        /// </summary>
        private float _shoppingUntil;
        private float _nextWageCheck;
        private float _wagePendingUntil;
        /// <summary>
        /// Set by ConfigureExternal; with a profile this component ticks itself in Update, skips
        /// auto equipment and upgrades, and asks the profile who may give.
        /// </summary>
        private NpcBackpackProfile _external;
        private bool _externalDeathSubscribed;
        private bool _giftRpcRegistered;

        // What the companion carries, prefab to count, never persisted as objects: the ZDO
        // holds one string, so an item that no longer exists simply reads as empty.
        private readonly Dictionary<string, int> _bag = new(16);
        private static readonly int PoisonHash = "Poison".GetStableHashCode();
        private float _lastConsumed = -999f;
        internal const string TradeRpc = "MT_CompanionTrade";
        internal const string TradeReturnRpc = "MT_CompanionTradeReturn";
        private bool _tradeRpcRegistered;
        private static readonly int TorchIssuedKey = "PRIRONOR.Companions.TravelTorchIssued".GetStableHashCode();
        private static readonly int TorchDurabilityKey = "PRIRONOR.Companions.TravelTorchDurability".GetStableHashCode();
        // Gifted gear, kept beside the bag on the ZDO: the prefabs and the quality each one
        // was handed over at.
        private readonly List<string> _gifted = new(8);
        private readonly List<int> _giftedQuality = new(8);
        // The paid-at stamp that has already been paid for, so a wage still travelling is not
        // paid twice.
        private long _paidFor = -1L;
        // The week that already has a warning, so a player who did not pay is warned once and
        // not every few seconds.
        private long _warnedFor = -1L;

        // Stage equipment the companion has had upgraded, prefab to quality, kept apart from
        // the gifts.
        private readonly List<string> _stageUp = new(8);
        private readonly List<int> _stageUpQuality = new(8);
        private float _nextUpgrade;
        private readonly List<ItemDrop.ItemData> _upgradeItems = new(8);
        private readonly List<int> _upgradeQualities = new(8);
        private readonly List<int> _upgradeCosts = new(8);
        private readonly List<bool> _upgradeEligible = new(8);

        /// <summary>
        /// Gift categories chosen by KindOf; they decide how much of a stack Accepts takes and
        /// where ReceiveGift stores it.
        /// </summary>
        internal enum GiftKind
        {
            None,
            Gold,
            Equipment,
            Supply
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            _companion = GetComponent<CompanionNpc>();
        }

        /// <summary>
        /// Null when there is no valid network view, so every ZDO read or write below does nothing
        /// until the view is valid.
        /// </summary>
        private ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;
        private bool IsOwner => _view != null && _view.IsValid() && _view.IsOwner();
        /// <summary>
        /// Reads zero when no ZDO is available.
        /// </summary>
        internal int Gold => Zdo?.GetInt(CompanionKeys.Gold) ?? 0;
        internal int Potions => BackpackRules.Count(Bag(), BackpackRules.HealthPotions);

        // Adventurers are equipped by their rank; everyone else follows the world's stage.
        internal int EquipmentStage
        {
            get
            {
                if (_companion != null && _companion.IsAdventurer)
                    return StrengthRules.RankEquipmentStage[StrengthRules.ClampRank(_companion.Rank)];
                return CompanionWorld.Stage();
            }
        }

        // The stamp stored on the ZDO once the companion is equipped for its stage.
        internal int EquipmentMark => EquipmentStage + 400;
        internal int DailyWage()
        {
            // A waged companion with no CompanionNpc is priced as an adventurer; only adventurers
            // apply the rank price factor, everyone else uses 1.
            return HiringRules.DailyWage(_companion != null ? _companion.Job : CompanionJob.Adventurer, CompanionWorld.Stage(), _companion != null && _companion.IsAdventurer ? StrengthRules.RankPriceOf(_companion.Rank) : 1f);
        }

        internal void RegisterRpc(ZNetView view)
        {
            // Registration runs once per component: both ConfigureExternal and Start can reach
            // here, and the flag stops a second registration of the same RPC names.
            if (_giftRpcRegistered) return;
            view.Register<long, string, int, int>(GiftRpc, OnGiftRpc);
            view.Register<long, int, long, long>(WageRpc, OnWageRpc);
            RegisterTradeRpc(view);
            _giftRpcRegistered = true;
        }

        /// <summary>
        /// Returns the shared cached dictionary; callers that change it must call SaveBag,
        /// otherwise the ZDO string keeps the old contents and the next change to it overwrites
        /// theirs.
        /// </summary>
        internal Dictionary<string, int> Bag()
        {
            string stored = Zdo?.GetString(CompanionKeys.Bag, string.Empty) ?? string.Empty;
            // The reference check makes the common unchanged case cheap; the value check catches
            // an equal string held in a different instance.
            if (!ReferenceEquals(stored, _bagRead) && stored != _bagRead)
            {
                BackpackRules.ReadInto(stored, _bag);
                _bagRead = stored;
            }
            return _bag;
        }

        private void SaveBag()
        {
            // Caching the written string as the last read stops the next Bag() call from parsing
            // again what was just written.
            _bagRead = BackpackRules.Write(_bag);
            Zdo?.Set(CompanionKeys.Bag, _bagRead);
        }

        private void AddGold(int amount)
        {
            ZDO zdo = Zdo;
            if (zdo is not null)
                zdo.Set(CompanionKeys.Gold, BackpackRules.AddGold(zdo.GetInt(CompanionKeys.Gold, 0), amount));
        }

        internal string Summary()
        {
            string text = Tr.Get("npc_bag", Gold, Potions);
            if (_companion != null && _companion.RequiresWages)
                text += " · " + Tr.Get("npc_wage_info", Zdo is { } zdo ? BackpackRules.FrozenWeeklyWage(zdo.GetInt(CompanionKeys.ContractWage, 0), BackpackRules.WeeklyWage(DailyWage())) : BackpackRules.WeeklyWage(DailyWage()));
            string upgraded = Zdo?.GetString(CompanionKeys.LastUpgrade, string.Empty) ?? string.Empty;
            // The last upgrade appears only after TryUpgrade has stored a "prefab@quality" value.
            if (upgraded.Length > 0) text += " · " + UpgradeSummary(upgraded);
            return text;
        }

        internal string Workdays()
        {
            ZDO zdo = Zdo;
            // Returns null for companions without wages, before the first contract stamp and
            // without a ZDO, so the caller can omit the line.
            if (_companion == null || !_companion.RequiresWages || zdo is null) return null;
            long paidAt = zdo.GetLong(CompanionKeys.PaidAt, 0L);
            // An older contract without a hire stamp counts its periods from the last payment
            // instead.
            long hiredAt = zdo.GetLong(CompanionKeys.HiredAt, paidAt);
            if (paidAt == 0L) return null;
            double now = CompanionWorld.Now();
            float day = CompanionWorld.DaySeconds();
            return Tr.Get("npc_workdays", BackpackRules.PeriodsOwed(hiredAt, now, day), BackpackRules.DaysUntilPayment(paidAt, now, day));
        }

        /// <summary>
        /// Does nothing for a dead or bodiless companion. Each job runs on its own timer measured
        /// in Time.time: drinking every 0.5 s, shopping every 60 s, upgrades every 20 s and stage
        /// checks every 30 s.
        /// </summary>
        internal void OwnerTick(float now)
        {
            if (_body == null || _body.IsDead()) return;
            // Runs once per ownership: the starting kit must come before NeedsEquip, and the torch
            // is prepared after equipping because Equip empties the inventory.
            if (!_equippedAsOwner)
            {
                StartingKit();
                if (NeedsEquip()) Equip();
                PrepareTravelTorch();
                _equippedAsOwner = true;
            }
            if (now >= _nextConsume)
            {
                _nextConsume = now + ConsumeEvery;
                SaveTravelTorch();
                Consume(now);
            }
            if (now >= _nextShopping)
            {
                // The timer is moved before the attempt, so a failed or refused purchase waits a
                // full interval.
                _nextShopping = now + StageCheckEvery * 2f;
                TryRestock();
            }
            if (now >= _nextUpgrade)
            {
                _nextUpgrade = now + 20f;
                TryUpgrade();
            }
            // Companions with gifted gear are never re-equipped by stage here, so a change in
            // world stage cannot replace what a player handed over.
            if (AutoEquipment && now >= _nextStageCheck)
            {
                _nextStageCheck = now + StageCheckEvery;
                ZDO zdo = Zdo;
                if (zdo is not null && string.IsNullOrEmpty(zdo.GetString(CompanionKeys.Gifted, string.Empty))
                    && zdo.GetInt(CompanionKeys.EquippedStage, -1) != EquipmentMark)
                    Equip();
            }
        }

        /// <summary>
        /// Only backpacks with an external profile tick themselves; without one Update does
        /// nothing, and OwnerTick only runs when something calls it.
        /// </summary>
        private void Update()
        {
            if (_external is null) return;
            if (IsOwner)
            {
                OwnerTick(Time.time);
                return;
            }
            // Runs every frame on non-owners, which keeps the equip flag cleared so the setup runs
            // again once ownership returns.
            OwnershipLost();
        }

        /// <summary>
        /// Unlike the auto path this does not empty the inventory. Each gifted piece replaces only
        /// the held items with the same slot kind, so other items the profile's body carries stay.
        /// </summary>
        private void EquipExternal()
        {
            Inventory inventory = _body.GetInventory();
            for (int index = 0; index < _gifted.Count; index++)
            {
                // A caster's disallowed weapon in slot kinds 0 or 5 is added unequipped, and only
                // when none of its kind is held yet, so it cannot push out the staff.
                if (IsCasterAdventurer() && !MageEquipmentRules.IsAllowedWeapon(_gifted[index])
                    && (SlotKindOf(_gifted[index]) == 0 || SlotKindOf(_gifted[index]) == 5))
                {
                    Give(_gifted[index], _giftedQuality[index], false);
                    continue;
                }
                int slot = SlotKindOf(_gifted[index]);
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                // Walks backwards because matching items are removed from the list being iterated.
                for (int held = items.Count - 1; held >= 0; held--)
                {
                    ItemDrop.ItemData item = items[held];
                    if (item?.m_dropPrefab != null && SlotKindOf(item.m_dropPrefab.name) == slot)
                    {
                        _body.UnequipItem(item, false);
                        inventory.RemoveItem(item);
                    }
                }
                Give(_gifted[index], _giftedQuality[index]);
            }
        }

        // Adventurers carry one torch; its remaining fuel is kept on the ZDO so a torch that
        // has burned out is not replaced for free.
        internal ItemDrop.ItemData TravelTorch { get; private set; }

        /// <summary>
        /// Only for the owner of an adventurer. Finds the torch already carried; otherwise gives
        /// one when none was ever issued or the recorded fuel is above zero. With restoreFuel, a
        /// torch issued earlier is capped at the recorded fuel: a fresh torch with a record of 12.5
        /// keeps 12.5.
        /// </summary>
        private void PrepareTravelTorch(bool restoreFuel = true)
        {
            if (_companion == null || !_companion.IsAdventurer || !IsOwner || Zdo is null) return;
            Inventory inventory = _body.GetInventory();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            TravelTorch = null;
            for (int index = 0; index < items.Count; index++)
                if (items[index]?.m_dropPrefab != null && items[index].m_dropPrefab.name == TorchPrefab) { TravelTorch = items[index]; break; }

            // The fuel reads -1 when nothing is recorded; the cap below applies only to a record
            // of zero or more.
            bool issued = Zdo.GetBool(TorchIssuedKey, false);
            float remainingDurability = Zdo.GetFloat(TorchDurabilityKey, -1f);
            if (TravelTorch is null && (!issued || remainingDurability > 0f))
            {
                // A torch is handed out once; after that only one with fuel left on record is
                // given back.
                Give(TorchPrefab, 1, false);
                items = inventory.GetAllItems();
                for (int index = 0; index < items.Count; index++)
                    if (items[index]?.m_dropPrefab != null && items[index].m_dropPrefab.name == TorchPrefab) { TravelTorch = items[index]; break; }
            }
            if (TravelTorch is null) return;
            if (restoreFuel && issued && remainingDurability >= 0f)
                TravelTorch.m_durability = Mathf.Min(TravelTorch.m_durability, remainingDurability);
            // Marking it issued means a torch that later burns to zero is not replaced by the
            // check above.
            Zdo.Set(TorchIssuedKey, true);
            SaveTravelTorch();
        }

        internal void SaveTravelTorch()
        {
            if (!IsOwner || TravelTorch is null || _body == null || Zdo is null) return;
            // A torch no longer in the inventory counts as burned out, so dropping or losing it
            // records zero fuel.
            float remaining = _body.GetInventory().ContainsItem(TravelTorch) ? Mathf.Max(0f, TravelTorch.m_durability) : 0f;
            // Written only on change, to avoid a ZDO change every half second.
            if (Zdo.GetFloat(TorchDurabilityKey, -1f) != remaining) Zdo.Set(TorchDurabilityKey, remaining);
            // Dropping the reference at zero lets the night restock see that the companion has no
            // torch.
            if (remaining <= 0f) TravelTorch = null;
        }

        /// <summary>
        /// Returns true whenever it took the turn: a purchase started or finished, or one is still
        /// pending. TryRestock then skips potions until the torch is settled. Returns false when no
        /// torch is needed: not an adventurer, a torch is carried, it is day, or there is no prefab
        /// or room.
        /// </summary>
        private bool TryRestockTravelTorch(INpcSupplyProvider provider, int gold)
        {
            if (_companion == null || !_companion.IsAdventurer || TravelTorch is not null || !EnvMan.IsNight())
                return false;
            GameObject torch = ObjectDB.instance?.GetItemPrefab(TorchPrefab);
            if (torch == null || !_body.GetInventory().CanAddItem(torch, 1)) return false;
            if (Time.time < _shoppingUntil) return true;
            try
            {
                if (provider is INpcSupplyAsyncProvider async)
                {
                    // The deadline is set before the call so that a callback arriving immediately
                    // can clear it.
                    _shoppingUntil = Time.time + ShoppingTimeout;
                    bool accepted = async.TryBeginBuy(_body, TorchPrefab, 1, gold, ReceiveTravelTorch);
                    // A purchase the provider refused clears the deadline so the next turn can try
                    // again.
                    if (!accepted) _shoppingUntil = 0f;
                    return accepted;
                }
                else if (provider.TryBuy(_body, TorchPrefab, 1, gold, out int bought, out int spent))
                {
                    ReceiveTravelTorch(bought, spent);
                    return bought > 0;
                }
            }
            catch (System.Exception failure)
            {
                // Clears the deadline so the next shopping turn is not blocked for the whole
                // timeout.
                _shoppingUntil = 0f;
                Debug.LogException(failure);
            }
            return false;
        }

        /// <summary>
        /// Charges and gives only for exactly one torch at a positive price the purse can cover,
        /// still owned and alive. Fuel is not restored from the record, so a bought torch keeps its
        /// full fuel instead of being capped at the zero left by the old one.
        /// </summary>
        private void ReceiveTravelTorch(int bought, int spent)
        {
            _shoppingUntil = 0f;
            if (bought != 1 || spent <= 0 || spent > Gold || !IsOwner || _body == null || _body.IsDead()) return;
            AddGold(-spent);
            Give(TorchPrefab, 1, false);
            PrepareTravelTorch(false);
        }

        private void RegisterTradeRpc(ZNetView view)
        {
            // The return handler takes no sender check and puts the package into the local
            // player's inventory.
            if (_tradeRpcRegistered || view == null) return;
            view.Register<long, ZPackage>(TradeRpc, OnTradeRpc);
            view.Register<ZPackage>(TradeReturnRpc, (_, package) => ReceiveIntoLocalPlayer(package));
            _tradeRpcRegistered = true;
        }

        /// <summary>
        /// Runs on the trading player's client. It checks and packs the trade, takes the given
        /// coins and items from that player, and then applies it on the owner. The message reports
        /// the trade as sent; if the owner cannot meet it, the given goods come back through the
        /// return RPC.
        /// </summary>
        internal bool SendTrade(Player player, List<ItemDrop.ItemData> give, List<int> giveCounts, int giveGold, List<TradeLine> receive, int receiveGold, out string message)
        {
            message = null;
            if (player == null || player != Player.m_localPlayer || _view == null || !_view.IsValid() || !CanReceiveFrom(player)) return false;
            // The 16-line cap matches what ApplyTrade and ReceiveIntoLocalPlayer read, so the same
            // lines are sent and read.
            if (give.Count > MaxTradeLines || receive.Count > MaxTradeLines) return false;
            Inventory inventory = player.GetInventory();
            if (giveGold > 0 && inventory.CountItems("$item_coins") < giveGold) { message = Tr.Get("trade_no_gold"); return false; }
            for (int index = 0; index < give.Count; index++)
                if (!inventory.ContainsItem(give[index]) || give[index].m_stack < giveCounts[index]) { message = Tr.Get("trade_changed"); return false; }

            // Layout: give gold, give line count, then prefab, count and quality per line; then
            // receive gold, receive line count, then prefab and count per line. ApplyTrade reads
            // fields in this order.
            ZPackage request = new();
            request.Write(giveGold);
            request.Write(give.Count);
            for (int index = 0; index < give.Count; index++)
            {
                request.Write(give[index].m_dropPrefab.name);
                request.Write(giveCounts[index]);
                request.Write(give[index].m_quality);
            }
            request.Write(receiveGold);
            request.Write(receive.Count);
            for (int index = 0; index < receive.Count; index++)
            {
                request.Write(receive[index].Prefab);
                request.Write(receive[index].Count);
            }

            // Removed before sending so the owner gives back what it received, and the player
            // cannot end up with both.
            if (giveGold > 0) inventory.RemoveItem("$item_coins", giveGold);
            for (int index = 0; index < give.Count; index++) inventory.RemoveItem(give[index], giveCounts[index]);
            if (IsOwner)
            {
                // A package is read from its current position, so it has to be rewound after
                // writing before it can be read locally.
                request.SetPos(0);
                ApplyTrade(player.GetPlayerID(), request, ZNet.GetUID());
            }
            else
                _view.InvokeRPC(TradeRpc, player.GetPlayerID(), request);
            message = Tr.Get("trade_done", _body != null ? _body.GetHoverName() : string.Empty);
            return true;
        }

        private void OnTradeRpc(long sender, long playerId, ZPackage package)
        {
            // Only the owner acts, and a package over 4096 bytes is ignored before it is read.
            if (!IsOwner || package == null || package.Size() > 4096) return;
            Player player = Player.GetPlayer(playerId);
            ZNetView playerView = player != null ? player.GetComponent<ZNetView>() : null;
            // The sender must own the named player's ZDO, that player must be allowed to give, and
            // must stand within 5 units (25 squared) of the companion.
            if (playerView == null || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender || !CanReceiveFrom(player)
                || (player.transform.position - transform.position).sqrMagnitude > 25f)
                return;
            ApplyTrade(playerId, package, sender);
        }

        /// <summary>
        /// All requested lines must be in the bag in full, and the requested gold in the purse, or
        /// nothing changes and the given goods are sent back. Otherwise the gifts and gold go in,
        /// then the requested items and coins leave the bag and purse. Both replies use the
        /// ReceiveIntoLocalPlayer layout: gold, line count, then prefab, count and quality.
        /// </summary>
        private void ApplyTrade(long playerId, ZPackage package, long playerPeer)
        {
            List<TradeLine> give = new();
            List<TradeLine> receive = new();
            int giveGold;
            int receiveGold;
            try
            {
                giveGold = package.ReadInt();
                int giveCount = package.ReadInt();
                for (int index = 0; index < giveCount && index < MaxTradeLines; index++)
                    give.Add(new TradeLine { Prefab = package.ReadString(), Count = package.ReadInt(), Quality = package.ReadInt() });
                receiveGold = package.ReadInt();
                int receiveCount = package.ReadInt();
                for (int index = 0; index < receiveCount && index < MaxTradeLines; index++)
                    receive.Add(new TradeLine { Prefab = package.ReadString(), Count = package.ReadInt(), Quality = 1 });
            }
            catch (System.Exception) { return; }

            Dictionary<string, int> bag = Bag();
            bool paid = giveGold >= 0 && receiveGold >= 0 && receiveGold <= Gold && _body != null && !_body.IsDead();
            for (int index = 0; paid && index < receive.Count; index++)
            {
                // A zero or negative count fails the check, so a request cannot add to the bag.
                bool owned = receive[index].Count > 0 && bag.TryGetValue(receive[index].Prefab, out int count) && count >= receive[index].Count;
                paid = owned;
            }
            ZPackage response = new();
            if (!paid)
            {
                response.Write(giveGold);
                response.Write(give.Count);
                for (int index = 0; index < give.Count; index++) { response.Write(give[index].Prefab); response.Write(give[index].Count); response.Write(give[index].Quality); }
                // When the trader is this same client the reply is read locally after rewinding,
                // not sent as an RPC.
                if (playerPeer == ZNet.GetUID()) { response.SetPos(0); ReceiveIntoLocalPlayer(response); }
                else _view.InvokeRPC(playerPeer, TradeReturnRpc, response);
                return;
            }

            if (giveGold > 0) AddGold(giveGold);
            for (int index = 0; index < give.Count; index++)
                if (give[index].Count > 0 && give[index].Count <= 10000)
                    ReceiveGift(playerId, give[index].Prefab, give[index].Count, Mathf.Clamp(give[index].Quality, 1, 100));
            if (receiveGold > 0) AddGold(-receiveGold);
            // Read again because supply gifts went through Bag and SaveBag.
            bag = Bag();
            for (int index = 0; index < receive.Count; index++)
                if (bag.TryGetValue(receive[index].Prefab, out int count))
                {
                    // A prefab counted 5 and asked for 3 leaves 2; asked for 5 the entry is
                    // removed rather than kept at zero.
                    if (count - receive[index].Count <= 0) bag.Remove(receive[index].Prefab);
                    else bag[receive[index].Prefab] = count - receive[index].Count;
                }
            SaveBag();
            response.Write(receiveGold);
            response.Write(receive.Count);
            for (int index = 0; index < receive.Count; index++) { response.Write(receive[index].Prefab); response.Write(receive[index].Count); response.Write(1); }
            if (playerPeer == ZNet.GetUID()) { response.SetPos(0); ReceiveIntoLocalPlayer(response); }
            else _view.InvokeRPC(playerPeer, TradeReturnRpc, response);
        }

        /// <summary>
        /// Puts a trade reply or refund into whoever is the local player, gold first as coins and
        /// then up to 16 item lines. A package that cannot be read is dropped after whatever was
        /// added before the failure.
        /// </summary>
        private static void ReceiveIntoLocalPlayer(ZPackage package)
        {
            Player player = Player.m_localPlayer;
            if (player == null || package == null || ObjectDB.instance == null) return;
            try
            {
                int gold = package.ReadInt();
                if (gold > 0) Put(player, CoinsPrefab, gold, 1);
                int count = package.ReadInt();
                for (int index = 0; index < count && index < MaxTradeLines; index++)
                    Put(player, package.ReadString(), package.ReadInt(), package.ReadInt());
            }
            catch (System.Exception) { }
        }

        private static void Put(Player player, string prefabName, int count, int quality)
        {
            // Counts of zero, less, or above 100000 are ignored.
            if (string.IsNullOrEmpty(prefabName) || count <= 0 || count > 100000) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            int remaining = count, stackMax = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // Splits the count into full stacks: 250 with a maximum stack of 100 goes in as 100,
            // 100 and 50. A stack that does not fit is spawned just above the player.
            while (remaining > 0)
            {
                int stack = Mathf.Min(remaining, stackMax); remaining -= stack;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = stack; item.m_quality = Mathf.Clamp(quality, 1, 100); item.m_dropPrefab = prefab; item.m_durability = item.GetMaxDurability();
                if (!player.GetInventory().AddItem(item)) Drop(prefabName, stack, item.m_quality, player.transform.position + Vector3.up);
            }
        }

        /// <summary>
        /// Rebuilds the inventory from scratch. It uses the gifted gear when there is any,
        /// otherwise the stage loadout for job, identity seed and role at the quality of any stage
        /// upgrade. Then it makes sure a weapon is in hand, adds backup items and stamps the stage
        /// mark. An external profile only swaps its gifted slots.
        /// </summary>
        internal void Equip()
        {
            ZDO zdo = Zdo;
            if (_body == null || zdo is null || ObjectDB.instance == null) return;
            GiftRules.ReadInto(zdo.GetString(CompanionKeys.Gifted), _gifted, _giftedQuality);
            if (_external is not null)
            {
                EquipExternal();
                EnsureCasterStaff(EquipmentStage);
                return;
            }
            // With auto equipment off and no gifts, nothing would replace the inventory, so it is
            // left as it is.
            if (!AutoEquipment && _gifted.Count == 0) return;
            int stage = EquipmentStage;
            Inventory inventory = _body.GetInventory();
            _companion?.StopTravelLight();
            // Fuel is recorded before the wipe; PrepareTravelTorch at the end then restores a
            // torch with that fuel instead of a full one.
            SaveTravelTorch();
            _body.UnequipAllItems();
            inventory.RemoveAll();

            if (_gifted.Count > 0)
            {
                // The player's own gear goes in as it was handed over, with no stage bump.
                for (int index = 0; index < _gifted.Count; index++)
                    Give(_gifted[index], _giftedQuality[index]);
                EnsureCasterStaff(stage);
            }
            else
            {
                // The same seed and role always give the same loadout, so a companion looks the
                // same on every client and after every re-equip.
                string[] names = EquipmentRules.Loadout(_companion.Job, stage, CompanionIdentity.Seed(zdo), zdo.GetInt(CompanionKeys.Role, -1));
                GiftRules.ReadInto(zdo.GetString(CompanionKeys.StageUpgrades), _stageUp, _stageUpQuality);
                for (int index = 0; index < names.Length; index++)
                    Give(names[index], UpgradeRules.QualityOf(_stageUp, _stageUpQuality, names[index]));
                EnsureCasterStaff(stage);
            }

            // There may be nothing usable in his hand for the stage he is at, and a guard with
            // a fist is worse than a guard with a used weapon a tier behind him.
            for (int settle = stage - 1; settle >= 0 && !HasHandItem(); settle--)
                Give(EquipmentRules.Loadout(_companion.Job, settle, CompanionIdentity.Seed(zdo), zdo.GetInt(CompanionKeys.Role, -1))[0], 1);

            if (_gifted.Count == 0)
            {
                // Backup items go in unequipped, and only one of each kind.
                string[] backup = EquipmentRules.Backup(_companion.Job, stage, CompanionIdentity.Seed(zdo), zdo.GetInt(CompanionKeys.Role, -1));
                for (int index = 0; index < backup.Length; index++)
                    Give(backup[index], 1, false);
            }

            // Same value as EquipmentMark, so the stage check and NeedsEquip see this stage as
            // done.
            zdo.Set(CompanionKeys.EquippedStage, stage + 400);
            PrepareTravelTorch();
        }

        // "Already carrying something" means a hand that works, not a hand that is full.
        private bool HasHandItem()
        {
            List<ItemDrop.ItemData> items = _body.GetInventory().GetAllItems();
            for (int index = 0; index < items.Count; index++)
            {
                ItemDrop.ItemData item = items[index];
                // A caster holding a weapon it may not use still counts as empty-handed, so
                // EnsureCasterStaff and the settle loop go on to give a staff.
                if (IsHandWeapon(item.m_shared.m_itemType)) { if (IsCasterAdventurer() && !MageEquipmentRules.IsAllowedWeapon(item.m_dropPrefab != null ? item.m_dropPrefab.name : null)) continue; return true; }
            }
            return false;
        }

        private bool IsCasterAdventurer()
        {
            // A spell profile that allows only staffs makes any body a caster; otherwise only
            // adventurers whose role, resolved from the stored role and identity seed, is
            // staff-only.
            if (_body != null && (_body.GetComponent<NpcSpellCastingProfile>()?.StaffOnly ?? false))
                return true;
            ZDO zdo = Zdo;
            return _companion != null && _companion.Job == CompanionJob.Adventurer && zdo != null
                && MageEquipmentRules.IsStaffOnlyRole(EquipmentRules.ResolveRole(zdo.GetInt(CompanionKeys.Role, -1), CompanionIdentity.Seed(zdo)));
        }

        private void EnsureCasterStaff(int stage)
        {
            // Non-casters and casters already holding a usable weapon are left alone.
            if (!IsCasterAdventurer() || HasHandItem()) return;
            Give(MageEquipmentRules.StaffForStage(stage), 1);
            // A fixed fallback staff for when the stage's staff gave nothing usable, for instance
            // an unknown prefab.
            if (!HasHandItem()) Give("StaffFireball", 1);
        }

        private void Give(string prefabName, int quality)
        {
            Give(prefabName, quality, true);
        }

        // An item that is not to be equipped is only added when none of its kind is carried yet.
        private void Give(string prefabName, int quality, bool equip)
        {
            // The torch never goes straight into the hand; its light is handled apart from this.
            if (prefabName == TorchPrefab) equip = false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            if (IsCasterAdventurer() && (IsHandWeapon(drop.m_itemData.m_shared.m_itemType) || drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) && !MageEquipmentRules.IsAllowedWeapon(prefabName))
                equip = false;

            // A non-equipped item is not added twice when an item with the same shared name is
            // already carried.
            if (!equip && _body.GetInventory().HaveItem(drop.m_itemData.m_shared.m_name))
                return;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = Mathf.Max(1, quality);
            // Stackable items arrive as a stack of their maximum size, at most 100; everything
            // else as one.
            item.m_stack = item.m_shared.m_maxStackSize > 1 ? Mathf.Min(100, item.m_shared.m_maxStackSize) : 1;
            item.m_durability = item.GetMaxDurability();

            // Adventurers wear a linen cape in a colour taken from their identity seed.
            if (prefabName == "CapeLinen")
            {
                if (_companion != null && _companion.Job == CompanionJob.Adventurer && Zdo != null)
                {
                    int id = CompanionIdentity.Seed(Zdo);
                    // Six colours: a seed of -17 gives 17 mod 6, colour 5. Everyone else gets
                    // colour 0.
                    item.m_variant = Mathf.Abs(id) % 6;
                }
                else item.m_variant = 0;
            }

            if (!_body.GetInventory().AddItem(item)) return;
            // Ammo is always equipped even when equip is false, so a bow finds its arrows.
            if (item.IsEquipable() && (equip || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo))
                _body.EquipItem(item, false);
        }

        /// <summary>
        /// Shields are not hand weapons here, so a shield alone still counts as an empty hand.
        /// </summary>
        internal static bool IsHandWeapon(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || type == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>
        /// Returns -1 for an unknown prefab, otherwise the slot kind GiftRules derives from the
        /// item type.
        /// </summary>
        private static int SlotKindOf(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return -1;
            ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
            return GiftRules.SlotKind((int)type, IsHandWeapon(type));
        }

        internal static GiftKind KindOf(ItemDrop.ItemData item)
        {
            if (item is null || item.m_dropPrefab == null) return GiftKind.None;
            if (item.m_dropPrefab.name == CoinsPrefab) return GiftKind.Gold;
            // Equipable consumables count as supplies, not gear, because of the type check.
            if (item.IsEquipable() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return GiftKind.Equipment;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return GiftKind.Supply;
            return GiftKind.None;
        }

        // How much of the handed stack is taken: all of the coins, one piece of gear, and as
        // many supplies as still fit in the bag.
        internal int Accepts(ItemDrop.ItemData item)
        {
            // External profiles that forbid cape changes refuse shoulder items outright.
            if (_external is not null && !_external.AllowCapeChange && item?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                return 0;
            switch (KindOf(item))
            {
                case GiftKind.Gold: return item.m_stack;
                case GiftKind.Equipment: return 1;
                // Supplies are taken only up to the room the bag has for that prefab.
                case GiftKind.Supply: return Mathf.Min(item.m_stack, BackpackRules.Fits(Bag(), item.m_dropPrefab.name));
                default: return 0;
            }
        }

        /// <summary>
        /// Runs on the giver's client. The giver must be the local, living player within 4 units
        /// (16 squared) of a living companion and allowed to give. The accepted count is taken from
        /// the stack and then delivered to the owner.
        /// </summary>
        internal bool SendGift(Player giver, ItemDrop.ItemData item, out string message)
        {
            message = null;
            if (giver == null || item is null || _view == null || !_view.IsValid() || giver != Player.m_localPlayer || giver.IsDead()
                || _body == null || _body.IsDead() || (giver.transform.position - transform.position).sqrMagnitude > 16f)
                return false;
            if (!CanReceiveFrom(giver))
            {
                message = Tr.Get("companion_not_yours");
                return false;
            }
            int count = Accepts(item);
            if (count <= 0) { message = Tr.Get("npc_gift_refused"); return false; }

            Inventory inventory = giver.GetInventory();
            // The stack may have changed since the gift window opened; a stack smaller than the
            // accepted count is refused.
            if (!inventory.ContainsItem(item) || item.m_stack < count) return false;
            string prefab = item.m_dropPrefab.name;
            int quality = item.m_quality;
            string name = Tr.Localize(item.m_shared.m_name);
            // Taken from the giver before it is sent, so a gift is never a copy.
            if (!inventory.RemoveItem(item, count)) return false;

            if (IsOwner) ReceiveGift(giver.GetPlayerID(), prefab, count, quality);
            else _view.InvokeRPC(GiftRpc, giver.GetPlayerID(), prefab, count, quality);
            message = Tr.Get("npc_given", _body != null ? _body.GetHoverName() : string.Empty, name + (count > 1 ? " x" + count : string.Empty));
            return true;
        }

        private void OnGiftRpc(long sender, long playerId, string prefab, int count, int quality)
        {
            // Re-checked on the owner's end too: the client line is a nicety, this is the
            // wall - a stranger's client must not be able to put gear on anyone's companion.
            if (!IsOwner || string.IsNullOrEmpty(prefab) || prefab.Length > 128 || count <= 0 || count > 10000 || quality < 1 || quality > 100 || _body == null || _body.IsDead()) return;
            Player player = Player.GetPlayer(playerId);
            ZNetView playerView = player != null ? player.GetComponent<ZNetView>() : null;
            // The sender must own the named player, who must be alive and within 4 units of the
            // companion.
            if (playerView == null || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender || player.IsDead()
                || (player.transform.position - transform.position).sqrMagnitude > 16f)
                return;
            ReceiveGift(playerId, prefab, count, quality);
        }

        /// <summary>
        /// Anything from a player who may not give, or of an unknown prefab, is spawned at the
        /// companion instead of being lost. Coins go to the purse. Gear replaces the gifted piece
        /// in its slot and triggers a re-equip. Supplies go into the bag up to its room and the
        /// rest lands on the ground.
        /// </summary>
        private void ReceiveGift(long playerId, string prefab, int count, int quality)
        {
            ZDO zdo = Zdo;
            if (zdo is null || string.IsNullOrEmpty(prefab) || count <= 0 || ObjectDB.instance == null) return;
            Vector3 at = transform.position + Vector3.up;
            // Player.GetPlayer can return null for a player not loaded here; CanReceiveFrom then
            // refuses and the gift lands on the ground.
            bool owned = CanReceiveFrom(Player.GetPlayer(playerId));
            GameObject prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            if (!owned || drop == null) { Drop(prefab, count, quality, at); return; }
            if (prefab == CoinsPrefab) { AddGold(count); return; }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (_external is not null && !_external.AllowCapeChange && shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                { Drop(prefab, count, quality, at); return; }
            if (drop.m_itemData.IsEquipable() && shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            {
                // One per slot: the one coming off goes to the ground rather than slipping
                // into the supply pool where nothing would ever wear it.
                GiftRules.ReadInto(zdo.GetString(CompanionKeys.Gifted), _gifted, _giftedQuality);
                GiftRules.Replace(_gifted, _giftedQuality, prefab, quality, SlotKindOf(prefab), SlotKindOf, out string replaced, out int replacedQuality);
                if (replaced != null) Drop(replaced, 1, replacedQuality, at);
                // Only one piece of gear is kept per gift; extra copies of the stack are dropped.
                if (count > 1) Drop(prefab, count - 1, quality, at);
                zdo.Set(CompanionKeys.Gifted, GiftRules.Write(_gifted, _giftedQuality));
                Equip();
            }
            else
            {
                // Put returns how many fit; a bag already full keeps none and all of the gift
                // lands on the ground.
                int kept = BackpackRules.Put(Bag(), prefab, count);
                if (kept > 0) SaveBag();
                if (kept < count) Drop(prefab, count - kept, quality, at);
            }
        }

        private void SendWage(Player me, int gold, long paidAt, long hiredAt, float now)
        {
            // Further wage checks wait a few seconds while this one travels.
            _wagePendingUntil = now + WagePendingSeconds;
            if (IsOwner) ReceiveWage(gold, paidAt, hiredAt);
            else _view.InvokeRPC(WageRpc, me.GetPlayerID(), gold, paidAt, hiredAt);
        }

        /// <summary>
        /// Runs on the owner for a leader's client that is not the owner. It checks that the sender
        /// owns the leader's player, that no stamp is more than one week past the later of the last
        /// payment and now, and that the gold does not exceed the frozen weekly wage.
        /// </summary>
        private void OnWageRpc(long sender, long playerId, int gold, long paidAt, long hiredAt)
        {
            // Only the leader's own client pays, and only what one week is worth, one week ahead.
            if (!IsOwner || _companion == null || _companion.LeaderId != playerId || gold < 0) return;
            Player player = Player.GetPlayer(playerId);
            ZNetView playerView = player != null ? player.GetComponent<ZNetView>() : null;
            if (playerView == null || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender) return;
            ZDO zdo = Zdo;
            if (zdo is null) return;
            double period = CompanionWorld.DaySeconds() * 7f;
            // With a day of 1200 seconds a week is 8400; a last payment at 10000 and a clock at
            // 12000 allow stamps up to 20400.
            double latest = System.Math.Max((double)zdo.GetLong(CompanionKeys.PaidAt, 0L), CompanionWorld.Now()) + period;
            if (paidAt > latest || hiredAt > latest) return;
            int price = BackpackRules.FrozenWeeklyWage(zdo.GetInt(CompanionKeys.ContractWage, 0), BackpackRules.WeeklyWage(DailyWage()));
            if (gold > price) return;
            ReceiveWage(gold, paidAt, hiredAt);
        }

        /// <summary>
        /// Adds the coins and advances the paid-up stamp. On payment or hire it refreshes the
        /// frozen contract wage to the current weekly wage, so each week is priced when it is paid.
        /// </summary>
        private void ReceiveWage(int gold, long paidAt, long hiredAt)
        {
            ZDO zdo = Zdo;
            if (zdo is null) return;
            if (gold > 0) AddGold(gold);
            if (gold > 0 || hiredAt != 0L) zdo.Set(CompanionKeys.ContractWage, BackpackRules.WeeklyWage(DailyWage()));
            // Only ever forward: a resend carrying a stale stamp must not hand back time
            // already paid for.
            if (paidAt > zdo.GetLong(CompanionKeys.PaidAt, 0L)) zdo.Set(CompanionKeys.PaidAt, paidAt);
            // The hire stamp is written only once, when none is stored yet.
            if (hiredAt != 0L && zdo.GetLong(CompanionKeys.HiredAt, 0L) == 0L) zdo.Set(CompanionKeys.HiredAt, hiredAt);
        }

        /// <summary>
        /// Runs on the leader's client every 5 seconds while no wage is in transit. The first call
        /// opens the contract with no coins. Then each check either waits, pays a week from the
        /// leader's coins in the grace phase, warns once, or dismisses the companion when the phase
        /// is past grace.
        /// </summary>
        internal void LeaderWageTick(float now, Player me)
        {
            if (_companion == null || !_companion.RequiresWages || now < _nextWageCheck || now < _wagePendingUntil) return;
            _nextWageCheck = now + WageCheckEvery;

            ZDO zdo = Zdo;
            if (me == null || zdo is null) return;
            if (!_companion.Following || _companion.LeaderId != me.GetPlayerID()) return;

            double now0 = CompanionWorld.Now();
            long paidAt = zdo.GetLong(CompanionKeys.PaidAt, 0L);
            // A zero stamp means no contract yet: this sends zero gold with both stamps set to
            // now, which starts the first week.
            if (paidAt == 0L) { SendWage(me, 0, (long)now0, (long)now0, now); return; }

            double period = CompanionWorld.DaySeconds() * 7f;
            // The phase comes from the last payment, a seven-day period and a one-day grace; 0
            // means nothing is due, 1 is handled as grace, anything else as unpaid.
            int phase = BackpackRules.ContractPhase(paidAt, now0, period, CompanionWorld.DaySeconds() * 1f);
            if (phase == 0) return;
            int price = BackpackRules.FrozenWeeklyWage(zdo.GetInt(CompanionKeys.ContractWage, 0), BackpackRules.WeeklyWage(DailyWage()));
            string name = _body != null ? _body.GetHoverName() : string.Empty;
            Inventory coins = me.GetInventory();

            // During the grace period the wage is paid as soon as the leader carries enough
            // coins.
            if (phase == 1 && _paidFor != paidAt && Coins.Count(coins) >= price && Coins.Remove(coins, price))
            {
                _paidFor = paidAt;
                // The new stamp is one period after the old one, not after now, so paying late
                // does not stretch the week.
                SendWage(me, price, paidAt + (long)period, 0L, now);
                me.Message(MessageHud.MessageType.TopLeft, Tr.Get("npc_wage_paid", name, price));
                return;
            }
            if (phase == 1)
            {
                // Warned once per stamp; the warning comes back only after a payment moves the
                // stamp.
                if (_warnedFor != paidAt) { _warnedFor = paidAt; me.Message(MessageHud.MessageType.Center, Tr.Get("npc_wage_grace", name, price)); }
                return;
            }
            // Holds off further checks so the dismissal is not issued again on each 5-second tick.
            _wagePendingUntil = now + WagePendingSeconds;
            CompanionCommands.Issue(_companion, me, CompanionOrder.Dismiss, out _);
            me.Message(MessageHud.MessageType.Center, Tr.Get("npc_wage_unpaid", name, price));
        }

        // Keeps the potion belt filled from the shop with the companion's own coins.
        private void TryRestock()
        {
            INpcSupplyProvider provider = NpcSupplyApi.Provider;
            // Aims for three health potions: with one carried, two are wanted.
            int wanted = 3 - Potions;
            int gold = Gold;
            if (provider is null || gold <= 0 || _body == null) return;
            // At night a missing torch is bought before any potion.
            if (TryRestockTravelTorch(provider, gold) || wanted <= 0) return;
            // The potion bought depends on the world stage, not the companion's own equipment
            // stage.
            string brew = BackpackRules.StagePotion(CompanionWorld.Stage());
            int fits = BackpackRules.Fits(Bag(), brew);
            int amount = Mathf.Min(wanted, fits);
            if (amount <= 0) return;

            if (provider is INpcSupplyAsyncProvider asyncProvider)
            {
                // Only one async purchase is open at a time; the next starts after the callback or
                // after the 12-second timeout.
                if (Time.time < _shoppingUntil) return;
                _shoppingUntil = Time.time + ShoppingTimeout;
                try
                {
                    if (!asyncProvider.TryBeginBuy(_body, brew, amount, gold, (bought, spent) =>
                    {
                        _shoppingUntil = 0f;
                        Receive(brew, bought, spent);
                    }))
                        _shoppingUntil = 0f;
                }
                catch (System.Exception failure)
                {
                    _shoppingUntil = 0f;
                    Debug.LogException(failure);
                }
                return;
            }

            int restocked;
            int cost;
            try { if (!provider.TryBuy(_body, brew, amount, gold, out restocked, out cost)) return; }
            catch (System.Exception failure) { Debug.LogException(failure); return; }
            Receive(brew, restocked, cost);
        }

        /// <summary>
        /// Books a finished purchase: the cost comes out of the purse, clamped to between zero and
        /// what is held (a price of 30 on a purse of 20 takes 20), and the potions go into the bag.
        /// </summary>
        private void Receive(string potion, int bought, int spent)
        {
            // The Unity null check catches a component destroyed while the purchase was open.
            if (bought <= 0 || this == null || _body == null) return;
            ZDO zdo = Zdo;
            ZNetView view = _body.GetComponent<ZNetView>();
            // A delayed purchase may finish after this client lost ownership or the companion
            // was destroyed; then nothing is booked here.
            if (zdo is null || view == null || !view.IsOwner()) return;
            AddGold(-Mathf.Min(Gold, Mathf.Max(0, spent)));
            BackpackRules.Put(Bag(), potion, bought);
            SaveBag();
        }

        private bool NeedsEquip()
        {
            ZDO zdo = Zdo;
            if (zdo is null || _body == null) return false;
            // An empty hand always forces a re-equip, even with gifted gear or auto equipment off.
            if (!HasHandItem()) return true;
            if (!string.IsNullOrEmpty(zdo.GetString(CompanionKeys.Gifted, string.Empty)) || !AutoEquipment) return false;
            // Any piece of the tutorial kit forces a re-equip, even when the stage mark matches.
            if (HasObsoleteEquipment()) return true;
            return zdo.GetInt(CompanionKeys.EquippedStage, -1) != EquipmentMark;
        }

        private bool HasObsoleteEquipment()
        {
            Inventory inventory = _body.GetInventory();
            if (inventory is null) return false;
            var items = inventory.GetAllItems();
            for (int index = 0; index < items.Count; index++)
            {
                ItemDrop.ItemData item = items[index];
                if (item is null) continue;
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (prefab is null) continue;
                // Rags, old leather, hide and a club are the tutorial kit.
                if (prefab == "ArmorRagsChest" || prefab == "ArmorRagsLegs"
                    || prefab == "ArmorLeatherChest" || prefab == "ArmorLeatherLegs"
                    || prefab == "CapeDeerHide" || prefab == "CapeDeer" || prefab == "Club")
                    return true;
            }
            return false;
        }

        // Equip again once ownership comes back.
        internal void OwnershipLost() { _equippedAsOwner = false; }

        // Two potions and a purse, handed out once; after that the belt is filled from the
        // shops with the coin they carry.
        private void StartingKit()
        {
            ZDO zdo = Zdo;
            // The flag is set before anything is given, so the kit is handed out once per ZDO even
            // if this runs again.
            if (zdo is null || zdo.GetBool(CompanionKeys.BagStarted)) return;
            zdo.Set(CompanionKeys.BagStarted, true);
            BackpackRules.Put(Bag(), BackpackRules.StagePotion(CompanionWorld.Stage()), 2);
            SaveBag();
            if (StartingGold > 0) AddGold(StartingGold);
        }

        // Health first because that is what ends a run; poison second because it still hurts
        // while the health reads full.
        private void Consume(float now)
        {
            SEMan effects = _body.GetSEMan();
            Dictionary<string, int> bag = Bag();
            if (bag.Count == 0 || effects is null) return;

            // Drinks a health potion when ShouldDrink allows it at 40 percent health, given the
            // time since the last drink.
            if (BackpackRules.ShouldDrink(_body.GetHealthPercentage(), 0.4f, now, _lastConsumed))
            {
                string heal = BackpackRules.First(bag, BackpackRules.HealthPotions);
                if (heal is not null && Use(heal, effects)) { _lastConsumed = now; return; }
            }
            // Antidotes wait 30 seconds after any drink, so a potion that was just used holds off
            // the antidote.
            if (effects.HaveStatusEffect(PoisonHash) && now - _lastConsumed >= StageCheckEvery)
            {
                string antidote = BackpackRules.First(bag, BackpackRules.Antidotes);
                if (antidote is not null && Use(antidote, effects)) _lastConsumed = now;
            }
        }

        // Only if the potion's status effect is not already active and can be applied.
        private bool Use(string id, SEMan effects)
        {
            // The potion is taken from the bag before the effect is applied and put back if the
            // effect is refused, so a failed drink costs nothing. The bag is saved only on
            // success.
            ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>() : null;
            StatusEffect status = drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
            if (status == null || effects.HaveStatusEffect(status.NameHash()) || !BackpackRules.Take(Bag(), id))
                return false;
            if (effects.AddStatusEffect(status, true) == null) { BackpackRules.Put(Bag(), id, 1); return false; }
            SaveBag();
            CompanionFacts.Publish(_body, NpcFactKind.Drank);
            return true;
        }

        // What he died carrying goes on the ground where he fell, so the body stays a thing
        // the player can come back for.
        internal void DropOnDeath()
        {
            // Runs once per companion: both the local flag and the ZDO flag are set before
            // anything is spawned, so a repeated death call or a second client does not drop
            // twice.
            ZDO zdo = Zdo;
            if (zdo is null || ObjectDB.instance == null) return;
            if (_droppedOnDeath || zdo.GetBool(CompanionKeys.DroppedOnDeath)) return;
            _droppedOnDeath = true;
            zdo.Set(CompanionKeys.DroppedOnDeath, true);
            long passedId = zdo.GetLong(CompanionKeys.Id, 0L);
            CompanionSnapshot.AnnounceGone(passedId);

            // Human remains are handled elsewhere.
            if (NpcRemains.IsHuman(_body)) return;

            Vector3 at = transform.position + Vector3.up;
            int gold = zdo.GetInt(CompanionKeys.Gold, 0);
            // At least the purse he started with comes back, or what he carried if that is more.
            int guaranteed = BackpackRules.GuaranteedGold(StartingGold, _companion != null ? _companion.Rank : 0, EquipmentStage);
            // A purse of 5 with a guarantee of 20 drops 20 coins.
            int carried = Mathf.Max(gold, guaranteed);
            if (carried > 0) Drop(CoinsPrefab, carried, 1, at);
            foreach (KeyValuePair<string, int> entry in Bag())
                Drop(entry.Key, entry.Value, 1, at);

            // A hostile companion drops its gear as in a duel.
            bool duel = _companion != null && _companion.Hostile || zdo.GetBool(CompanionKeys.Hostile, false);
            DropEquipment(at, duel);

            // Cleared after the drop so the next life, or a second drop call, starts with nothing.
            zdo.Set(CompanionKeys.Gold, 0);
            zdo.Set(CompanionKeys.Gifted, string.Empty);
            _bag.Clear();
            SaveBag();
        }

        // Carried items are dropped by chance; with nothing carried, the stage loadout is
        // rolled instead.
        private void DropEquipment(Vector3 at, bool isDuel)
        {
            ZDO zdo = Zdo;
            HashSet<string> gifted = null;
            if (zdo is not null)
            {
                string stored = zdo.GetString(CompanionKeys.Gifted, string.Empty);
                if (!string.IsNullOrEmpty(stored))
                {
                    List<string> packNames = new(8);
                    List<int> packQualities = new(8);
                    GiftRules.ReadInto(stored, packNames, packQualities);
                    if (packNames.Count > 0) gifted = new HashSet<string>(packNames);
                }
            }

            Inventory inventory = _body != null ? _body.GetInventory() : null;
            var everything = inventory?.GetAllItems();
            float dropChance = EquipmentDropChance;
            if (everything is not null && everything.Count > 0)
            {
                // Walks a copy of the list; the inventory is emptied only after the loop.
                foreach (ItemDrop.ItemData item in everything.ToArray())
                {
                    if (item is null || item.m_dropPrefab == null) continue;
                    string prefab = item.m_dropPrefab.name;
                    if (string.IsNullOrEmpty(prefab) || prefab == CoinsPrefab) continue;

                    bool carriedGift = gifted != null && gifted.Contains(prefab);
                    bool isEquipment = item.m_equipped || item.IsEquipable()
                        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
                    // Roll once per item.
                    float roll = UnityEngine.Random.value;
                    if (!BackpackRules.ShouldDropEquipment(isDuel, isEquipment, carriedGift, roll, dropChance))
                        continue;
                    // Outside a duel ammo drops half its stack but at least 10, and never more
                    // than it has: 30 drops 15, 12 drops 10, 6 drops 6.
                    int stack = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && !isDuel
                        ? Mathf.Min(item.m_stack, Mathf.Max(10, item.m_stack / 2))
                        : item.m_stack;
                    Drop(prefab, stack, item.m_quality, at, item.m_variant);
                }
                // Everything is removed, whether dropped or not, so nothing is left on the body.
                _body.UnequipAllItems();
                inventory.RemoveAll();
            }
            else if (zdo is not null)
            {
                foreach (string prefab in EquipmentRules.Loadout(_companion != null ? _companion.Job : CompanionJob.Adventurer, EquipmentStage, CompanionIdentity.Seed(zdo), zdo.GetInt(CompanionKeys.Role, -1)))
                {
                    if (string.IsNullOrEmpty(prefab)) continue;
                    bool carriedGift = gifted != null && gifted.Contains(prefab);
                    float roll = UnityEngine.Random.value;
                    if (BackpackRules.ShouldDropEquipment(isDuel, true, carriedGift, roll, dropChance))
                        Drop(prefab, 1, 1, at, 0);
                }
            }
        }

        /// <summary>
        /// Spawns the amount as full stacks scattered within half a unit of the point: 250 with a
        /// stack limit of 100 lands as 100, 100 and 50. Quality is set only above 1 and the variant
        /// only when not zero, leaving the prefab's own values otherwise.
        /// </summary>
        internal static void Drop(string prefabName, int amount, int quality, Vector3 at, int variant = 0)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            int stackLimit = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int stack = Mathf.Min(stackLimit, amount);
                amount -= stack;
                ItemDrop landed = Instantiate(prefab, at + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity).GetComponent<ItemDrop>();
                if (landed == null) continue;
                landed.SetStack(stack);
                if (quality > 1) landed.SetQuality(quality);
                if (variant != 0 && landed.m_itemData != null)
                    landed.m_itemData.m_variant = variant;
            }
        }

        internal Humanoid Body => _body;

        internal bool CanReceiveFrom(Player player)
        {
            if (player == null || _body == null || _body.IsDead()) return false;
            // A companion with no leader takes gifts from anyone; otherwise only from players who
            // may command it. External profiles decide for themselves.
            if (_external is null) return _companion != null && (_companion.LeaderId == 0 || _companion.CanBeCommandedBy(player));
            return _external.CanGive(player);
        }

        /// <summary>
        /// Switches this backpack to profile mode: the profile's starting purse, no auto equipment,
        /// and drops on the body's own death event. The death handler is subscribed once; the RPCs
        /// are registered now if the view is ready, and again from Start otherwise.
        /// </summary>
        internal void ConfigureExternal(NpcBackpackProfile profile)
        {
            _external = profile;
            StartingGold = profile.StartingGold;
            AutoEquipment = false;
            if (_body != null && !_externalDeathSubscribed)
            {
                _body.m_onDeath += ExternalDeath;
                _externalDeathSubscribed = true;
            }
            if (_view != null && _view.IsValid()) RegisterRpc(_view);
        }

        private void Start()
        {
            // Covers a profile set before the network view was valid; RegisterRpc ignores a second
            // call.
            if (_external is not null && _view != null && _view.IsValid()) RegisterRpc(_view);
        }

        private void OnDestroy()
        {
            if (_externalDeathSubscribed && _body != null) _body.m_onDeath -= ExternalDeath;
            _externalDeathSubscribed = false;
        }
        /// <summary>
        /// Only the owner drops, so every client sees a single set of items on the ground.
        /// </summary>
        private void ExternalDeath() { if (IsOwner) DropOnDeath(); }

        /// <summary>
        /// Every 20 seconds, and only when UpgradeRules.Ready allows it, raises one worn piece by
        /// one quality at a crafting station in range. It pays from a purse of more than 15, and
        /// the cost is set by material units and the world stage. The new quality is stored where
        /// Equip reads it again.
        /// </summary>
        private void TryUpgrade()
        {
            ZDO zdo = Zdo;
            if (zdo is null || _body == null || _external is not null || ObjectDB.instance == null) return;
            int budget = Gold;
            if (budget <= 15) return;
            double now = CompanionWorld.Now();
            if (!UpgradeRules.Ready(now, zdo.GetLong(CompanionKeys.UpgradeAt, -100000L))) return;
            int pack = CompanionWorld.Stage();

            // Only worn pieces with a recipe, materials and a crafting station in range are
            // considered; the upgrade is paid from the companion's purse.
            _upgradeItems.Clear(); _upgradeQualities.Clear(); _upgradeCosts.Clear(); _upgradeEligible.Clear();
            List<ItemDrop.ItemData> worn = _body.GetInventory().GetAllItems();
            for (int index = 0; index < worn.Count; index++)
            {
                ItemDrop.ItemData item = worn[index];
                if (item is null || item.m_dropPrefab == null || !item.IsEquipable() || !_body.IsItemEquiped(item)) continue;

                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                if (recipe == null || recipe.m_craftingStation == null || recipe.m_resources == null) continue;

                int materialUnits = 0;
                for (int resource = 0; resource < recipe.m_resources.Length; resource++)
                {
                    Piece.Requirement requirement = recipe.m_resources[resource];
                    if (requirement == null || requirement.m_resItem == null) continue;
                    // The per-level materials of all resources are summed; a recipe that needs
                    // nothing per level cannot be upgraded here.
                    materialUnits += requirement.m_amountPerLevel;
                }
                if (materialUnits <= 0) continue;

                CraftingStation table = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position);
                int next = item.m_quality + 1;
                int cost = UpgradeRules.Cost(materialUnits, pack);
                bool eligible = table != null
                    && UpgradeRules.Allowed(item.m_quality, item.m_shared.m_maxQuality, table.GetLevel(true), recipe.GetRequiredStationLevel(next))
                    && UpgradeRules.CanAfford(budget, cost);
                // Ineligible items are still listed so Pick sees every worn piece's quality while
                // choosing among the eligible ones.
                _upgradeItems.Add(item);
                _upgradeQualities.Add(item.m_quality);
                _upgradeCosts.Add(cost);
                _upgradeEligible.Add(eligible);
            }

            int chosenSlot = UpgradeRules.Pick(_upgradeQualities, _upgradeEligible);
            if (chosenSlot < 0) return;

            ItemDrop.ItemData chosen = _upgradeItems[chosenSlot];
            string prefab = chosen.m_dropPrefab.name;
            chosen.m_quality++;
            chosen.m_durability = chosen.GetMaxDurability();
            AddGold(-_upgradeCosts[chosenSlot]);

            // Gifted pieces keep their raised quality in the gift list; anything else goes to the
            // stage upgrades, which Equip uses when it rebuilds the loadout.
            GiftRules.ReadInto(zdo.GetString(CompanionKeys.Gifted), _gifted, _giftedQuality);
            int giftedIndex = _gifted.IndexOf(prefab);
            if (giftedIndex >= 0)
            {
                _giftedQuality[giftedIndex] = chosen.m_quality;
                zdo.Set(CompanionKeys.Gifted, GiftRules.Write(_gifted, _giftedQuality));
            }
            else
            {
                GiftRules.ReadInto(zdo.GetString(CompanionKeys.StageUpgrades), _stageUp, _stageUpQuality);
                UpgradeRules.SetQuality(_stageUp, _stageUpQuality, prefab, chosen.m_quality);
                zdo.Set(CompanionKeys.StageUpgrades, GiftRules.Write(_stageUp, _stageUpQuality));
            }
            zdo.Set(CompanionKeys.UpgradeAt, (long)now);
            // Written with the invariant culture so UpgradeSummary can split it at '@' the same
            // way on every client.
            zdo.Set(CompanionKeys.LastUpgrade, prefab + "@" + chosen.m_quality.ToString(CultureInfo.InvariantCulture));
        }

        // The last upgrade as item name and quality, from what the ZDO remembers.
        private static string UpgradeSummary(string last)
        {
            int at = last.IndexOf('@');
            // A value with no '@', or one that starts with it, shows nothing.
            if (at <= 0) return string.Empty;
            string prefab = last.Substring(0, at);
            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            // Falls back to the raw prefab name when the item or the localization is not
            // available.
            string name = drop != null && global::Localization.instance != null ? global::Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
            return Tr.Get("npc_upgraded", name, last.Substring(at + 1));
        }
    }
}
