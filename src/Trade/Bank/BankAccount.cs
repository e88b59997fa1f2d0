/*
 * Keeps a per-world bank account and a movement log as text in the local player's custom data. The
 * keys carry the world UID. The BankAccount operations read the stored ledger and change it in
 * memory. Each then hands it to Save along with the matching coin change to the inventory. Save
 * applies the coin change, writes the ledger and the log, and saves the profile. On any failure it
 * puts back the earlier custom data and inventory. BankLedger and BankHistory define the two text
 * formats. BankCounter is a buildable piece that opens the bank window, and two Harmony patches
 * hook bank networking to player start and the session reset to scene teardown.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Trade.Kernel;
using PRIRONOR.Trade.Localization;
using PRIRONOR.Trade.Models;
using PRIRONOR.Trade.Public;
using UnityEngine;

namespace PRIRONOR.Trade.Bank
{
    internal static class BankAccount
    {
        /// <summary>
        /// The world UID in the key gives each world its own account inside the same character's
        /// data. Without a network instance the suffix is "0".
        /// </summary>
        internal static string Key
        {
            get { return "MT.Trade.v2.Bank." + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0"); }
        }

        internal static string HistoryKey
        {
            get { return "MT.Trade.v2.BankLog." + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0"); }
        }

        /// <summary>
        /// Counts whole 1800-second blocks of world time, so 5400 seconds gives 3. It is 0 when
        /// there is no network instance.
        /// </summary>
        internal static long Today
        {
            get { return ZNet.instance == null ? 0L : (long)(ZNet.instance.GetTimeSeconds() / 1800.0); }
        }

        internal static System.Collections.Generic.List<BankMovement> History(Player player)
        {
            // A missing key leaves raw null, and Read turns that into an empty list, so callers
            // always get a list.
            if (player == null || player.m_customData == null) return new System.Collections.Generic.List<BankMovement>();
            string raw;
            player.m_customData.TryGetValue(HistoryKey, out raw);
            return BankHistory.Read(raw);
        }

        internal static bool TryGet(Player player, out BankLedger ledger)
        {
            ledger = null;
            // Only the local player who owns the character may read the account while a world is
            // live. A missing entry yields a fresh, empty ledger, because TryRead accepts null. A
            // malformed entry yields false.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.m_customData == null || ZNet.instance == null) return false;
            string raw;
            player.m_customData.TryGetValue(Key, out raw);
            return BankLedger.TryRead(raw, out ledger);
        }

        internal static bool Save(Player player, BankLedger ledger, Action inventoryChange = null)
        {
            // This overload never writes a history row, because kind is null.
            return Save(player, ledger, inventoryChange, null, 0);
        }

        internal static bool Save(Player player, BankLedger ledger, Action inventoryChange, BankMovementKind? kind, int amount = 0)
        {
            BankLedger current;
            // The stored ledger is read only as a gate that re-checks local ownership; the ledger
            // passed in is what gets written.
            if (!TryGet(player, out current) || ledger == null) return false;
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (profile == null) return false;
            string key = Key;
            // The old values and an inventory snapshot are taken before anything changes, so the
            // failure path can restore exactly what was there, including the absence of a key.
            bool hadValue = player.m_customData.TryGetValue(key, out string old);
            string historyKey = HistoryKey;
            bool hadHistory = player.m_customData.TryGetValue(historyKey, out string oldHistory);
            ZPackage oldInventory = new ZPackage();
            player.GetInventory().Save(oldInventory);
            try
            {
                // The coin change runs before any write. If it throws, the ledger and log are
                // never updated and control goes straight to the rollback.
                inventoryChange?.Invoke();
                player.m_customData[key] = ledger.Serialize();
                if (kind.HasValue && amount > 0) player.m_customData[historyKey] = BankHistory.Append(oldHistory, new BankMovement { Day = Today, Kind = kind.Value, Amount = amount });
                // SavePlayerData copies the player into the profile and Save writes it. Listeners
                // are notified only when that write succeeds.
                profile.SavePlayerData(player);
                if (profile.Save())
                {
                    BankApi.NotifyChanged(player);
                    return true;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("MT Trade bank save failed: " + exception.GetType().Name);
            }
            // Reached both after an exception and when profile.Save returns false. Keys that did
            // not exist before are removed, not blanked.
            if (hadValue) player.m_customData[key] = old; else player.m_customData.Remove(key);
            if (hadHistory) player.m_customData[historyKey] = oldHistory; else player.m_customData.Remove(historyKey);
            // The snapshot bytes are wrapped in a fresh package so loading reads from the start.
            // This undoes any coins already added or removed.
            player.GetInventory().Load(new ZPackage(oldInventory.GetArray()));
            // Re-syncs the profile with the restored state. A failure here is only logged, and the
            // call still returns false.
            try { profile.SavePlayerData(player); }
            catch (Exception exception) { Debug.LogWarning(exception.Message); }
            return false;
        }

        /// <summary>
        /// A deposit moves inventory coins into the balance, and a withdrawal does the reverse. The
        /// in-memory ledger is changed first, so a failed Save leaves the stored ledger as it was.
        /// </summary>
        internal static bool MoveCoins(Player player, int amount, bool deposit)
        {
            BankLedger ledger;
            if (!BankAccess.CanUse(player) || amount <= 0 || !TryGet(player, out ledger)) return false;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab("Coins");
            ItemDrop coin = prefab?.GetComponent<ItemDrop>();
            if (coin == null) return false;
            Inventory inventory = player.GetInventory();
            string name = coin.m_itemData.m_shared.m_name;
            if (deposit)
            {
                // Checking against the headroom avoids overflow. With a balance of 99,999,990, a
                // deposit of 20 is refused because 20 is greater than 10.
                if (amount > BankLedger.MaximumBalance - ledger.Balance || inventory.CountItems(name) < amount) return false;
                ledger.Balance += amount;
                return Save(player, ledger, () =>
                {
                    int before = inventory.CountItems(name);
                    inventory.RemoveItem(name, amount);
                    // If anything other than exactly the requested count left the inventory, the
                    // throw makes Save roll back both the ledger and the inventory.
                    if (before - inventory.CountItems(name) != amount) throw new InvalidOperationException("Coin removal failed");
                }, BankMovementKind.Deposit, amount);
            }
            // A withdrawal needs room for the whole amount up front; no partial payout is made.
            if (amount > ledger.Balance || !inventory.CanAddItem(prefab, amount)) return false;
            ledger.Balance -= amount;
            return Save(player, ledger, () =>
            {
                int before = inventory.CountItems(name);
                inventory.AddItem(prefab, amount);
                // A partial delivery throws, and the inventory snapshot restore then takes back
                // any coins that did land.
                if (inventory.CountItems(name) - before != amount) throw new InvalidOperationException("Coin delivery failed");
            }, BankMovementKind.Withdraw, amount);
        }

        internal static bool TakeLoan(Player player, int amount)
        {
            BankLedger ledger;
            if (!BankAccess.CanUse(player) || amount <= 0 || !TryGet(player, out ledger)) return false;
            // Uses the same 1800-second division as Today to set the loan's due day.
            long day = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() / 1800.0) : 0L;
            if (!ledger.TryBorrow(amount, day)) return false;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab("Coins");
            if (prefab?.GetComponent<ItemDrop>() == null || !player.GetInventory().CanAddItem(prefab, amount)) return false;
            // The coins are paid out inside Save, so a failed profile write takes them back out of
            // the inventory.
            return Save(player, ledger, () => player.GetInventory().AddItem(prefab, amount), BankMovementKind.Borrow, amount);
        }

        internal static bool RepayLoan(Player player, int amount)
        {
            BankLedger ledger;
            if (!BankAccess.CanUse(player) || amount <= 0 || !TryGet(player, out ledger) || !ledger.HasActiveLoan) return false;
            // The payment is capped at the debt. With a debt of 550 and an offer of 1000, only 550
            // coins are taken.
            int toPay = Math.Min(amount, ledger.TotalDebt);
            if (toPay <= 0) return false;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab("Coins");
            ItemDrop coin = prefab?.GetComponent<ItemDrop>();
            if (coin == null) return false;
            Inventory inventory = player.GetInventory();
            string name = coin.m_itemData.m_shared.m_name;
            if (inventory.CountItems(name) < toPay) return false;
            // The ledger is settled in memory before the coins are removed. If removal fails, Save
            // restores the stored ledger and the inventory.
            ledger.TryRepay(toPay);
            return Save(player, ledger, () =>
            {
                int before = inventory.CountItems(name);
                inventory.RemoveItem(name, toPay);
                if (before - inventory.CountItems(name) != toPay) throw new InvalidOperationException("Coin removal failed");
            }, BankMovementKind.Repay, toPay);
        }
    }

    // Bank counter piece: using it opens the bank window for the local player.
    public sealed class BankCounter : MonoBehaviour, Interactable, Hoverable
    {
        public const string PrefabId = "MT_Banco";

        /// <summary>
        /// Only a non-hold use by the local player opens the window. The result is whatever Open
        /// reports.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!hold)
            {
                Player player = user as Player;
                if (player != null && player == Player.m_localPlayer && BankWindow.Instance != null)
                    return BankWindow.Instance.Open(player, transform);
            }
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetHoverName() { return Tr.Get("bank_title"); }
        public float GetHoverOffset() { return 1.5f; }
        public string GetHoverText()
        {
            string text = GetHoverName() + "\n[<color=yellow>$KEY_Use</color>] " + Tr.Get("bank_open");
            // Localize resolves the $KEY_Use token in the text. Without a localization instance
            // the raw text is returned.
            return global::Localization.instance == null ? text : global::Localization.instance.Localize(text);
        }

        internal static void Register()
        {
            // Skips registration if the prefab already exists, so repeated calls add only one
            // piece.
            if (PrefabManager.Instance.GetPrefab(PrefabId) != null) return;
            PieceConfig config = new PieceConfig
            {
                Name = Tr.Token("bank_title"),
                Description = Tr.Token("bank_description"),
                PieceTable = "_HammerPieceTable",
                Category = "Misc",
            };
            config.AddRequirement(new RequirementConfig("FineWood", 10, recover: true));
            config.AddRequirement(new RequirementConfig("Bronze", 2, recover: true));
            CustomPiece piece = new CustomPiece(PrefabId, "piece_table", config);
            // If the clone of the base table piece failed, nothing is registered.
            if (piece.PiecePrefab == null) return;
            BankPieceModel.Apply(piece.PiecePrefab, "banco_gremio", false, MTTradePlugin.Log);
            piece.PiecePrefab.AddComponent<BankCounter>();
            PieceManager.Instance.AddPiece(piece);
        }
    }

    // The movement receipt, beside the balance and bound to the same character save, newest
    // first and capped at 40 rows. The header keeps values that are not movement logs from
    // being read as movements.
    public static class BankHistory
    {
        public const int MaximumMovements = 40;
        private const string Header = "MTBH1";

        /// <summary>
        /// Rows have the form "day|kind|amount", with kind as the enum's integer value. Text over
        /// 8192 characters or with the wrong header gives an empty list. Bad rows are skipped
        /// rather than failing the whole read, and reading stops at 40 rows.
        /// </summary>
        public static System.Collections.Generic.List<BankMovement> Read(string value)
        {
            System.Collections.Generic.List<BankMovement> rows = new System.Collections.Generic.List<BankMovement>(MaximumMovements);
            if (string.IsNullOrEmpty(value) || value.Length > 8192) return rows;
            string[] lines = value.Split('\n');
            if (lines[0] != Header) return rows;
            for (int i = 1; i < lines.Length && rows.Count < MaximumMovements; i++)
            {
                string[] parts = lines[i].Split('|');
                if (parts.Length != 3 ||
                    !long.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long day) ||
                    !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int rawKind) ||
                    !Enum.IsDefined(typeof(BankMovementKind), rawKind) ||
                    !int.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount) || amount <= 0) continue;
                rows.Add(new BankMovement { Day = day, Kind = (BankMovementKind)rawKind, Amount = amount });
            }
            return rows;
        }

        public static string Append(string value, BankMovement movement)
        {
            // Rebuilds the whole text from the parsed rows. Even when nothing is appended,
            // malformed rows are dropped from the result.
            System.Collections.Generic.List<BankMovement> rows = Read(value);
            if (movement.Amount > 0) rows.Insert(0, movement);
            // The newest row sits at index 0, so trimming from index 40 on discards the oldest
            // rows.
            if (rows.Count > MaximumMovements) rows.RemoveRange(MaximumMovements, rows.Count - MaximumMovements);
            System.Text.StringBuilder builder = new System.Text.StringBuilder(Header);
            for (int i = 0; i < rows.Count; i++)
                builder.Append('\n').Append(rows[i].Day.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|')
                    .Append(((int)rows[i].Kind).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|')
                    .Append(rows[i].Amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        public static bool IsPositive(BankMovementKind kind)
        {
            // True only for Deposit, Credit and Borrow. Every other kind returns false.
            return kind == BankMovementKind.Deposit || kind == BankMovementKind.Credit || kind == BankMovementKind.Borrow;
        }
    }

    // The custody account: balance, custody fee day, credit receipts that make each credit
    // apply once, and a single loan, serialized into the character's custom data.
    public sealed class BankLedger
    {
        public const int MaximumBalance = 100000000;
        public const int MaximumReceipts = 512;
        public const int MaximumLoan = 5000;
        public int Balance;
        /// <summary>
        /// -1 means no fee day has been set yet. ChargeCustody replaces it with the first known
        /// day.
        /// </summary>
        public long FeeDay = -1L;
        public readonly System.Collections.Generic.HashSet<string> Receipts = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        public int LoanPrincipal, LoanInterest, LoanRepaid;
        /// <summary>
        /// -1 means there is no due day; TryRepay resets it to -1 once a loan is cleared.
        /// </summary>
        public long LoanDueDay = -1L;
        /// <summary>
        /// For example, a principal of 1000 plus interest of 100 minus 300 repaid gives 800. An
        /// overpaid loan clamps to 0.
        /// </summary>
        public int TotalDebt { get { return Math.Max(0, LoanPrincipal + LoanInterest - LoanRepaid); } }
        public bool HasActiveLoan { get { return TotalDebt > 0; } }
        /// <summary>
        /// A loan is overdue only after its due day has passed, not on the due day itself.
        /// </summary>
        public bool IsOverdue(long currentDay) { return HasActiveLoan && LoanDueDay >= 0L && currentDay > LoanDueDay; }

        public static bool TryRead(string value, out BankLedger ledger)
        {
            // A ledger object is created even when false is returned, and it may be partly filled,
            // so callers must ignore it on failure.
            ledger = new BankLedger();
            if (string.IsNullOrEmpty(value)) return true;
            if (value.Length > 65536) return false;
            string[] lines = value.Split('\n');
            string[] parts = lines[0].Split('|');
            // Three fields hold balance and fee day only; seven add the loan.
            if ((parts.Length != 3 && parts.Length != 7) || parts[0] != "MTBK1" ||
                !int.TryParse(parts[1], out ledger.Balance) || ledger.Balance < 0 || ledger.Balance > MaximumBalance ||
                !long.TryParse(parts[2], out ledger.FeeDay) || ledger.FeeDay < -1L || lines.Length > MaximumReceipts + 1) return false;
            if (parts.Length == 7)
            {
                if (!int.TryParse(parts[3], out ledger.LoanPrincipal) || ledger.LoanPrincipal < 0 ||
                    !int.TryParse(parts[4], out ledger.LoanInterest) || ledger.LoanInterest < 0 ||
                    !long.TryParse(parts[5], out ledger.LoanDueDay) ||
                    !int.TryParse(parts[6], out ledger.LoanRepaid) || ledger.LoanRepaid < 0) return false;
            }
            for (int i = 1; i < lines.Length; i++)
            {
                // Any invalid or duplicate receipt line rejects the whole record, not just that
                // line.
                if (!IsReceipt(lines[i]) || !ledger.Receipts.Add(lines[i])) return false;
            }
            return true;
        }

        public static bool IsReceipt(string receipt)
        {
            // One receipt per line: short, non-blank and free of line breaks and field separators.
            return !string.IsNullOrWhiteSpace(receipt) && receipt.Length <= 112 && receipt.IndexOf('\n') < 0 && receipt.IndexOf('\r') < 0 && receipt.IndexOf('|') < 0;
        }

        public bool TryCredit(string receipt, int amount)
        {
            if (!IsReceipt(receipt) || amount <= 0) return false;
            // A receipt seen before returns true without crediting again, so repeating the same
            // credit is harmless.
            if (Receipts.Contains(receipt)) return true;
            if (Receipts.Count >= MaximumReceipts || amount > MaximumBalance - Balance) return false;
            Balance += amount;
            Receipts.Add(receipt);
            return true;
        }

        // Monthly custody charge of 1% of the balance (at least one coin), catching up
        // at most 120 months at once.
        public int ChargeCustody(long day)
        {
            // No known day yet: charge nothing. An unset or future fee day restarts from today.
            if (day < 0L) return 0;
            // A fee day later than the current day is treated like an unset one.
            if (FeeDay < 0L || FeeDay > day) { FeeDay = day; return 0; }
            // Only whole 30-day months count. With FeeDay 0 and day 65, months is 2, and the
            // leftover 5 days carry over because FeeDay moves only to 60.
            long months = Math.Min(120L, (day - FeeDay) / 30L);
            int original = Balance;
            for (int month = 0; month < months && Balance > 0; month++)
                Balance -= Math.Max(1, (int)Math.Ceiling(Balance * 0.01));
            // Advances by the months counted. When the 120-month cap applies, the remaining months
            // are charged on later calls.
            FeeDay += months * 30L;
            return original - Balance;
        }

        public bool TryBorrow(int amount, long currentDay)
        {
            if (amount <= 0 || amount > MaximumLoan || HasActiveLoan) return false;
            LoanPrincipal = amount;
            // Interest is 10% rounded up: 1000 borrowed owes 100, and 55 borrowed owes 6 (5.5
            // rounded up).
            LoanInterest = (int)Math.Ceiling(amount * 0.10);
            LoanDueDay = currentDay + 30L;
            LoanRepaid = 0;
            return true;
        }

        public bool TryRepay(int amount)
        {
            if (amount <= 0 || !HasActiveLoan) return false;
            // Repayment is capped at the debt. A payment that brings it to zero clears all loan
            // fields, so a new loan can be taken.
            LoanRepaid += Math.Min(amount, TotalDebt);
            if (TotalDebt == 0) { LoanPrincipal = 0; LoanInterest = 0; LoanRepaid = 0; LoanDueDay = -1L; }
            return true;
        }

        public string Serialize()
        {
            // The seven-field header is always written, so a three-field record read by TryRead is
            // upgraded on its next save.
            System.Text.StringBuilder builder = new System.Text.StringBuilder("MTBK1|")
                .Append(Balance.ToString(CultureInfo.InvariantCulture)).Append('|').Append(FeeDay.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(LoanPrincipal.ToString(CultureInfo.InvariantCulture)).Append('|').Append(LoanInterest.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(LoanDueDay.ToString(CultureInfo.InvariantCulture)).Append('|').Append(LoanRepaid.ToString(CultureInfo.InvariantCulture));
            foreach (string receipt in Receipts) builder.Append('\n').Append(receipt);
            return builder.ToString();
        }
    }

    [HarmonyPatch(typeof(Player), "Start")]
    internal static class BankNetworkPatch
    {
        private static void Postfix()
        {
            // Runs after every Player.Start, not just once per session.
            BankApi.RegisterNetwork();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class BankSessionEndPatch
    {
        /// <summary>
        /// Runs before the scene is torn down when leaving a world. It resets the bank session and
        /// closes any open bank window.
        /// </summary>
        private static void Prefix() { BankApi.ResetSession(); BankWindow.Instance?.Close(FocusCloseReason.WorldExit); }
    }
}
