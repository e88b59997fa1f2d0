/*
 * Runs a server-held job board whose whole state is four text fields: postings, per-player
 * balances, reputation and pending payout receipts. These are stored as the four lines of a
 * per-world file. Clients pay deposits from their own coins, then send operation strings over one
 * routed RPC; the server validates each one, rewrites the affected field, saves and broadcasts a
 * fresh snapshot, which clients cache and read from. Payout takes two steps: a client claims its
 * balance under a random token, and the server turns that into a receipt. The client then adds the
 * coins, records the token in its own saved data and confirms, so the server drops the receipt.
 * Tick drives the periodic release, the snapshot polling and the collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Guild.Postings
{
    // Collectible rewards are isolated from the completed contract ledger,
    // making restart and duplicate-delivery recovery idempotent.
    internal static class GuildPostingBoard
    {
        private const string OperationRpc = "MT_GuildPostOp";
        private const string SnapshotRpc = "MT_GuildPostSnap";
        private const string ReceiptsKey = "mt_guild_post_receipts";
        /// <summary>
        /// Cap on pending receipts held by the server; when it is exceeded, the oldest entries are
        /// dropped first.
        /// </summary>
        private const int MaxReceipts = 60;
        /// <summary>
        /// Each field is a serialized string that GuildPostingRules parses on demand. Every change
        /// assigns a new string, which the caches below use to detect updates.
        /// </summary>
        private static string _postings = string.Empty, _balances = string.Empty, _reputation = string.Empty, _receipts = string.Empty;
        /// <summary>
        /// World whose file is loaded on the server; null forces EnsureLoaded to read the file
        /// again.
        /// </summary>
        private static string _loadedWorld;
        /// <summary>
        /// True on a client once a snapshot from the server has been accepted.
        /// </summary>
        private static bool _snapshot;
        /// <summary>
        /// The parsed postings, together with the exact string instance they were parsed from.
        /// </summary>
        private static List<GuildPosting> _cache = new List<GuildPosting>();
        private static string _cacheSource;
        private static float _nextClaim;
        /// <summary>
        /// One timer shared by two jobs: the server's 15-second release pass and the client's
        /// snapshot requests.
        /// </summary>
        private static float _nextRequest;
        private static string _reputationSource;
        private static Dictionary<long, int> _reputationCache;

        private static string World { get { return ZNet.instance == null ? "0" : ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture); } }
        private static double Now { get { return ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds(); } }
        /// <summary>
        /// Falls back to 1800 seconds when no environment manager exists, so day-based times stay
        /// finite.
        /// </summary>
        private static float DayLength { get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; } }
        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        // Changes exactly when the authoritative snapshot is replaced by an RPC.
        internal static object SnapshotIdentity { get { return _postings; } }
        /// <summary>
        /// The server counts as ready once its file is loaded; a client only after a snapshot has
        /// arrived.
        /// </summary>
        internal static bool Ready { get { return IsServer ? EnsureLoaded() : _snapshot; } }

        internal static List<GuildPosting> List()
        {
            // Reference comparison is enough because _postings is only ever replaced, never edited
            // in place. A snapshot carrying identical text is still a new instance and forces a
            // reparse.
            if (!ReferenceEquals(_postings, _cacheSource))
            {
                _cache = GuildPostingRules.Read(_postings);
                _cacheSource = _postings;
            }
            // Every caller receives the same cached list instance until _postings is replaced.
            return _cache;
        }

        internal static int Reputation(long player)
        {
            // Reparses only when the text differs under ordinal comparison.
            if (_reputationCache == null || !string.Equals(_reputationSource, _reputation, StringComparison.Ordinal))
            {
                _reputationSource = _reputation;
                _reputationCache = GuildPostingRules.ReadNumbers(_reputation);
            }
            int value;
            return _reputationCache.TryGetValue(player, out value) ? value : 0;
        }

        internal static int Balance(long player)
        {
            int value;
            // Parses the whole balance string on every call; a player with no entry reads as 0.
            return GuildPostingRules.ReadNumbers(_balances).TryGetValue(player, out value) ? value : 0;
        }

        internal static float DaysLeft(GuildPosting p)
        {
            // Converts the remaining game seconds to days. For example, 2700 s left with
            // 1800-second days gives 1.5; once the end has passed, the result clamps to 0.
            return Mathf.Max(0f, (float)((p.End - Now) / DayLength));
        }

        internal static bool Publish(Player p, GuildPostingKind kind, int trade, int price, int days,
            out string message)
        {
            message = string.Empty;
            // The local checks run before payment, so a publish refused here never removes coins.
            if (!CanTakeWork(p))
            {
                message = PRIRONOR.Guild.Localization.Tr.Get("guild_enrollment_visit_board");
                return false;
            }
            if (p == null || !GuildPostingRules.Valid(kind, trade, price, days)) return false;
            // Client-side limit of three open postings per author; DoPublish checks the same limit
            // again.
            if (GuildPostingRules.OpenOf(List(), p.GetPlayerID()) >= 3)
            {
                message = string.Format(CultureInfo.InvariantCulture, PRIRONOR.Guild.Localization.Tr.Get("guild_post_max"), 3);
                return false;
            }
            // Coins are taken here, before the request is sent. If the server refuses a correctly
            // paid request, it credits the cost to the player's board balance rather than
            // returning coins.
            int cost = GuildPostingRules.DepositOnPublish(kind, price, days);
            if (cost > 0 && !TryPay(p, cost))
            {
                message = string.Format(CultureInfo.InvariantCulture,
                    PRIRONOR.Guild.Localization.Tr.Get("guild_post_no_gold"), cost);
                return false;
            }
            // Send prepends the player id, so the server receives seven fields: id, kind, trade,
            // price, days, name and cost. DoPublish requires exactly these.
            Send(p, "publish", (int)kind + "|" + trade + "|" + price + "|" + days + "|" +
                GuildPostingRules.Clean(p.GetPlayerName()) + "|" + cost);
            message = PRIRONOR.Guild.Localization.Tr.Get("guild_post_published");
            return true;
        }

        internal static bool Accept(Player p, GuildPosting a, out string message)
        {
            message = string.Empty;
            if (a == null || !CanTakeWork(p))
            {
                message = PRIRONOR.Guild.Localization.Tr.Get("guild_enrollment_visit_board");
                return false;
            }
            // The taker pays here. The server accepts only if the posting is still open and this
            // amount equals its own DepositOnAccept.
            int cost = GuildPostingRules.DepositOnAccept(a);
            if (cost > 0 && !TryPay(p, cost))
            {
                message = string.Format(CultureInfo.InvariantCulture,
                    PRIRONOR.Guild.Localization.Tr.Get("guild_post_no_gold"), cost);
                return false;
            }
            // Reaches the server as id|postingId|name|cost, the four fields DoAccept expects.
            Send(p, "accept", a.Id + "|" + GuildPostingRules.Clean(p.GetPlayerName()) + "|" + cost);
            message = PRIRONOR.Guild.Localization.Tr.Get("guild_post_accepted");
            return true;
        }

        private static bool CanTakeWork(Player player)
        {
            // The server still revalidates registration for every mutation. This
            // adds fail-closed UX and prevents non-members from even submitting one.
            return player != null && ReferenceEquals(player, Player.m_localPlayer) &&
                   player.IsOwner() && !player.IsDead() &&
                   PRIRONOR.Guild.World.GuildServiceAccess.IsRegistered(player);
        }

        internal static void Action(Player p, string operation, GuildPosting a, string extra = null)
        {
            // Produces id|postingId, or id|postingId|extra when extra is given. DoRate needs the
            // extra value, where 1 counts as kept.
            Send(p, operation, a.Id.ToString(CultureInfo.InvariantCulture) +
                (extra != null ? "|" + extra : string.Empty));
        }

        private static void Send(Player p, string operation, string data)
        {
            // Without a network session, nothing is sent.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            ZPackage package = new ZPackage();
            package.Write(World);
            package.Write(operation);
            package.Write(p.GetPlayerID().ToString(CultureInfo.InvariantCulture) + "|" + data);
            // Always addressed to the server peer; when the server itself sends, the target is its
            // own session id.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), OperationRpc, package);
        }

        internal static void Tick(Player p)
        {
            if (IsServer)
            {
                // Every 15 seconds the server releases expired contracts and purges old closed
                // ones. It saves and broadcasts only if something changed.
                if (EnsureLoaded() && Time.time >= _nextRequest)
                {
                    _nextRequest = Time.time + 15f;
                    if (ReleaseEnded()) Save(true);
                }
            }
            else if (Time.time >= _nextRequest && ZRoutedRpc.instance != null)
            {
                // Clients poll every 5 seconds until a snapshot arrives, then every 30. The "x"
                // only fills the second field that OnOperation requires.
                _nextRequest = Time.time + (_snapshot ? 30f : 5f);
                if (p != null) Send(p, "snapshot", "x");
            }
            // Collection runs at most every 3 seconds, and only once board data is available.
            if (p == null || p.IsDead() || !Ready || Time.time < _nextClaim) return;
            _nextClaim = Time.time + 3f;
            Collect(p);
        }

        private static void Collect(Player p)
        {
            long id = p.GetPlayerID();
            // Receipts come from the latest snapshot, so the same receipt can reappear until its
            // confirm has been processed and a new snapshot broadcast.
            List<GuildPostingReceipt> all = GuildPostingRules.ReadReceipts(_receipts);
            for (int i = 0; i < all.Count; i++)
            {
                GuildPostingReceipt r = all[i];
                if (r.Player != id) continue;
                // A stale response may return a receipt the client has already
                // delivered. Acknowledging by its unique token removes it without
                // giving the player the same reward twice.
                if (!AlreadyCollected(p, r.Token))
                {
                    GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                    // If the coins do not fit, the receipt is skipped without a confirm. It stays
                    // on the server and is retried on a later tick.
                    if (coin == null || !p.GetInventory().CanAddItem(coin, r.Gold)) continue;
                    p.GetInventory().AddItem(coin, r.Gold);
                    RecordCollected(p, r.Token);
                    p.Message(MessageHud.MessageType.Center,
                        string.Format(CultureInfo.InvariantCulture,
                            PRIRONOR.Guild.Localization.Tr.Get("guild_post_paid"), r.Gold));
                }
                // The confirm is sent both after a fresh payout and for a token already recorded,
                // so the server drops the receipt either way.
                Send(p, "confirm", r.Token);
            }
            int wallet = Balance(id);
            // Claims the whole known balance under a random six-digit token. DoClaim accepts a
            // claim only while the balance still covers the amount, so a repeat sent before the
            // next snapshot fails unless new credit has arrived.
            if (wallet > 0) Send(p, "claim", wallet + "|" + UnityEngine.Random.Range(100000, 999999).ToString(CultureInfo.InvariantCulture));
        }

        private static bool AlreadyCollected(Player p, string token)
        {
            string data;
            // Wrapping both the stored list and the token in commas matches whole entries only, so
            // token 12 does not match inside 312.
            return p.m_customData.TryGetValue(ReceiptsKey, out data) &&
                   ("," + data + ",").Contains("," + token + ",");
        }

        private static void RecordCollected(Player p, string token)
        {
            string data;
            p.m_customData.TryGetValue(ReceiptsKey, out data);
            List<string> tokens = new List<string>(
                string.IsNullOrEmpty(data) ? new string[0] : data.Split(','));
            tokens.Add(token);
            // Keeps only the newest 40 tokens in the player's saved data.
            if (tokens.Count > 40) tokens.RemoveRange(0, tokens.Count - 40);
            p.m_customData[ReceiptsKey] = string.Join(",", tokens.ToArray());
        }

        private static bool TryPay(Player p, int cost)
        {
            Inventory inv = p.GetInventory();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (inv == null || item == null) return false;
            // Coins are counted and removed by the item's shared name, across all stacks.
            string tokenName = item.m_itemData.m_shared.m_name;
            if (inv.CountItems(tokenName) < cost) return false;
            inv.RemoveItem(tokenName, cost);
            return true;
        }

        private static long ServerId()
        {
            // A client routes to the server peer's uid, or to 0 when no server peer exists; the
            // server uses its own session id.
            if (!ZNet.instance.IsServer()) return ZNet.instance.GetServerPeer() != null ? ZNet.instance.GetServerPeer().m_uid : 0;
            return ZDOMan.GetSessionID();
        }

        private static string FilePath
        {
            // One file per world inside a PRIRONOR.Guild folder under the BepInEx config path,
            // named postings_ plus the world id.
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "PRIRONOR.Guild"), "postings_" + World + ".txt"); }
        }

        private static bool EnsureLoaded()
        {
            if (!IsServer) return false;
            // Loads once per world; a change of world triggers a fresh load.
            if (_loadedWorld == World) return true;
            _loadedWorld = World;
            // All fields are cleared first, so a missing or short file leaves the remaining fields
            // empty instead of carrying data from another world.
            _postings = _balances = _reputation = _receipts = string.Empty;
            // On a read error the world marker is reset to null, so the next call retries, and
            // this call reports the board as not loaded.
            try
            {
                if (File.Exists(FilePath))
                {
                    string[] lines = File.ReadAllLines(FilePath);
                    if (lines.Length > 0) _postings = lines[0];
                    if (lines.Length > 1) _balances = lines[1];
                    if (lines.Length > 2) _reputation = lines[2];
                    if (lines.Length > 3) _receipts = lines[3];
                }
            }
            catch (Exception e) { Debug.LogWarning("[PRIRONOR.Guild] Job board could not be read: " + e.Message); _loadedWorld = null; return false; }
            return true;
        }

        private static void Save(bool broadcast)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The line order must match EnsureLoaded: postings, balances, reputation,
                // receipts.
                File.WriteAllLines(FilePath, new[] { _postings, _balances, _reputation, _receipts });
            }
            catch (Exception e) { Debug.LogWarning("[PRIRONOR.Guild] Job board could not be saved: " + e.Message); }
            // The broadcast happens even if the write failed; target 0 sends to every peer.
            if (broadcast) SendSnapshot(0L);
        }

        private static void SendSnapshot(long target)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage package = new ZPackage();
            package.Write(World);
            package.Write(_postings);
            package.Write(_balances);
            package.Write(_reputation);
            package.Write(_receipts);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SnapshotRpc, package);
        }

        private static void OnSnapshot(long sender, ZPackage package)
        {
            // Only snapshots from the connected server are accepted; the server never overwrites
            // its own state this way.
            if (IsServer || ZNet.instance == null || package == null || sender != ServerId()) return;
            try
            {
                // A snapshot for a different world is ignored.
                if (package.ReadString() != World) return;
                // Assigning new strings invalidates the List and Reputation caches and changes
                // SnapshotIdentity.
                _postings = package.ReadString();
                _balances = package.ReadString();
                _reputation = package.ReadString();
                _receipts = package.ReadString();
                _snapshot = true;
            }
            catch (Exception e) { Debug.LogWarning("[PRIRONOR.Guild] Job board snapshot rejected: " + e.Message); }
        }

        private static void OnOperation(long sender, ZPackage package)
        {
            if (!IsServer || package == null || !EnsureLoaded()) return;
            string op, data;
            // Any malformed package is dropped silently.
            try { if (package.ReadString() != World) return; op = package.ReadString(); data = package.ReadString(); } catch { return; }
            // Requests longer than 512 characters are discarded before splitting.
            if (data == null || data.Length > 512) return;
            string[] t = data.Split('|');
            long player;
            // Every request needs a nonzero player id first and at least one more field. This also
            // makes reading t[1] in the handlers stay in range.
            if (t.Length < 2 || !long.TryParse(t[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out player) || player == 0) return;
            // Snapshot requests are answered to the sender alone, before any identity check.
            if (op == "snapshot") { SendSnapshot(sender); return; }
            // All other operations must name the player that ExpeditionAuthority maps to the
            // sending peer.
            if (player != PRIRONOR.Guild.Expeditions.Runtime.ExpeditionAuthority.PlayerOf(sender)) return;
            bool changed;
            switch (op)
            {
                case "publish": changed = DoPublish(player, t); break;
                case "accept": changed = DoAccept(player, t); break;
                case "withdraw": changed = DoWithdraw(player, t); break;
                case "complain": changed = DoComplain(player, t); break;
                case "finish": changed = DoFinish(player, t); break;
                case "rate": changed = DoRate(player, t); break;
                case "claim": changed = DoClaim(player, t); break;
                case "confirm": changed = DoConfirm(player, t); break;
                default: return;
            }
            // Handlers return true only when state changed, so a rejected request neither writes
            // the file nor broadcasts.
            if (changed) Save(true);
        }

        private static void Credit(long player, int gold)
        {
            // Zero or negative amounts and player 0 are ignored, so Release can safely pass shares
            // of 0.
            if (gold <= 0 || player == 0) return;
            Dictionary<long, int> values = GuildPostingRules.ReadNumbers(_balances);
            int old; values.TryGetValue(player, out old);
            values[player] = old + gold;
            _balances = GuildPostingRules.WriteNumbers(values);
        }

        private static bool DoPublish(long player, string[] t)
        {
            int kind, trade, price, days, cost;
            // The seven fields are id, kind, trade, price, days, name and cost.
            if (t.Length != 7 || !int.TryParse(t[1], out kind) || !int.TryParse(t[2], out trade) || !int.TryParse(t[3], out price) || !int.TryParse(t[4], out days) || !int.TryParse(t[6], out cost) || cost < 0)
                return false;
            List<GuildPosting> all = GuildPostingRules.Read(_postings);
            GuildPostingKind valid = (GuildPostingKind)kind;
            // The server recomputes the deposit. A request whose cost differs counts as unpaid and
            // gets no refund.
            bool paid = GuildPostingRules.Valid(valid, trade, price, days) && cost == GuildPostingRules.DepositOnPublish(valid, price, days);
            bool accepted = paid && all.Count < 40 && GuildPostingRules.OpenOf(all, player) < 3;
            // A valid, correctly paid request refused for capacity is refunded to the board
            // balance. Capacity means 40 postings board-wide or three open by this author. The
            // result reports a change only when that credit was positive.
            if (!accepted) { if (paid) Credit(player, cost); return paid && cost > 0; }
            all.Add(new GuildPosting { Id = GuildPostingRules.NextId(all), Kind = valid, Trade = trade, PricePerDay = price, Days = days,
                Author = player, AuthorName = GuildPostingRules.Clean(t[5]), Deposit = cost });
            _postings = GuildPostingRules.Write(all);
            return true;
        }

        private static bool DoAccept(long player, string[] t)
        {
            int id, cost;
            if (t.Length != 4 || !int.TryParse(t[1], out id) || !int.TryParse(t[3], out cost) || cost < 0) return false;
            List<GuildPosting> all = GuildPostingRules.Read(_postings);
            GuildPosting a = GuildPostingRules.Find(all, id);
            // Authors cannot take their own posting, and the cost must equal the posting's current
            // accept deposit.
            if (a == null || a.State != GuildPostingState.Open || a.Author == player || cost != GuildPostingRules.DepositOnAccept(a))
            {
                // A matching deposit is refunded to the balance when the posting exists but is no
                // longer open or belongs to the taker. An unknown id gets nothing back.
                bool refund = a != null && cost == GuildPostingRules.DepositOnAccept(a);
                if (refund) Credit(player, cost); return refund && cost > 0;
            }
            a.Other = player; a.OtherName = GuildPostingRules.Clean(t[2]); a.State = GuildPostingState.InProgress;
            // From here the deposit holds both sides' payments until Release.
            a.Deposit += cost;
            // Work ends Days in-game days from now. For example, 2 days with 1800-second days ends
            // 3600 seconds later.
            a.End = Now + a.Days * DayLength;
            _postings = GuildPostingRules.Write(all);
            return true;
        }

        private static bool DoWithdraw(long player, string[] t)
        {
            List<GuildPosting> all = GuildPostingRules.Read(_postings);
            int id; GuildPosting a = int.TryParse(t[1], out id) ? GuildPostingRules.Find(all, id) : null;
            if (a == null || a.Author != player || a.State != GuildPostingState.Open) return false;
            // Only open postings can be withdrawn, so the deposit is the author's alone and is
            // credited back in full.
            Credit(a.Author, a.Deposit);
            all.Remove(a); _postings = GuildPostingRules.Write(all); return true;
        }

        private static bool DoComplain(long player, string[] t)
        {
            List<GuildPosting> all = GuildPostingRules.Read(_postings);
            int id; GuildPosting a = int.TryParse(t[1], out id) ? GuildPostingRules.Find(all, id) : null;
            // Only the payer can flag a complaint, and only while the work is in progress.
            if (a == null || a.State != GuildPostingState.InProgress || a.Payer != player) return false;
            a.Complaint = true;
            _postings = GuildPostingRules.Write(all); return true;
        }

        private static bool DoFinish(long player, string[] t)
        {
            List<GuildPosting> all = GuildPostingRules.Read(_postings);
            int id; GuildPosting a = int.TryParse(t[1], out id) ? GuildPostingRules.Find(all, id) : null;
            // The payer ends the contract early by releasing it immediately.
            if (a == null || a.State != GuildPostingState.InProgress || a.Payer != player) return false;
            Release(a); _postings = GuildPostingRules.Write(all); return true;
        }

        private static void Release(GuildPosting a)
        {
            // GuildPostingRules splits the escrow into worker and payer shares. Both are credited
            // to board balances, not handed out as coins.
            Credit(a.Worker, GuildPostingRules.ToWorker(a));
            Credit(a.Payer, GuildPostingRules.ToPayer(a));
            a.Deposit = 0;
            // End is reset to the release time, which starts the three-day window after which
            // ReleaseEnded deletes the closed posting.
            a.State = GuildPostingState.Closed; a.End = Now;
        }

        private static bool DoRate(long player, string[] t)
        {
            if (t.Length != 3) return false;
            List<GuildPosting> all = GuildPostingRules.Read(_postings);
            int id; GuildPosting a = int.TryParse(t[1], out id) ? GuildPostingRules.Find(all, id) : null;
            long target;
            if (a == null || a.State != GuildPostingState.Closed) return false;
            // Each party rates the other once. The flag is set as part of this step, so a repeat
            // rating is refused.
            if (player == a.Author && !a.AuthorRated) { a.AuthorRated = true; target = a.Other; }
            else if (player == a.Other && !a.OtherRated) { a.OtherRated = true; target = a.Author; }
            else return false;
            Dictionary<long, int> values = GuildPostingRules.ReadNumbers(_reputation);
            int old; values.TryGetValue(target, out old);
            // The stored value packs a jobs count and a kept count. Each rating adds one job, and
            // adds one kept only when the value is 1.
            values[target] = GuildPostingRules.Reputation(GuildPostingRules.Jobs(old) + 1, GuildPostingRules.Kept(old) + (t[2] == "1" ? 1 : 0));
            _reputation = GuildPostingRules.WriteNumbers(values);
            // Once both sides have rated, the posting is removed immediately rather than waiting
            // for the purge.
            if (a.AuthorRated && a.OtherRated) all.Remove(a);
            _postings = GuildPostingRules.Write(all);
            return true;
        }

        private static bool DoClaim(long player, string[] t)
        {
            int amount;
            // Tokens longer than eight characters are refused; the client sends six digits.
            if (t.Length != 3 || !int.TryParse(t[1], out amount) || amount <= 0 || t[2].Length > 8) return false;
            Dictionary<long, int> values = GuildPostingRules.ReadNumbers(_balances);
            int old;
            // A missing balance, or one smaller than the amount, rejects the claim, so the balance
            // never goes below zero.
            if (!values.TryGetValue(player, out old) || old < amount) return false;
            values[player] = old - amount; _balances = GuildPostingRules.WriteNumbers(values);
            List<GuildPostingReceipt> receipts = GuildPostingRules.ReadReceipts(_receipts);
            receipts.Add(new GuildPostingReceipt { Player = player, Token = t[2], Gold = amount });
            if (receipts.Count > MaxReceipts) receipts.RemoveRange(0, receipts.Count - MaxReceipts);
            _receipts = GuildPostingRules.WriteReceipts(receipts); return true;
        }

        private static bool DoConfirm(long player, string[] t)
        {
            List<GuildPostingReceipt> receipts = GuildPostingRules.ReadReceipts(_receipts);
            // Removes every receipt matching this player and token; if none matched, there is
            // nothing to save.
            if (receipts.RemoveAll(r => r.Player == player && r.Token == t[1]) == 0) return false;
            _receipts = GuildPostingRules.WriteReceipts(receipts); return true;
        }

        private static bool ReleaseEnded()
        {
            List<GuildPosting> all = GuildPostingRules.Read(_postings);
            double now = Now; bool changed = false;
            // Iterates backward so RemoveAt does not shift entries not yet visited. Closed
            // postings are deleted three days after End: with 1800-second days, one closed at
            // 10000 s is removed from 15400 s on.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                GuildPosting a = all[i];
                // Expired contracts are released and paid out exactly as if the payer had finished
                // them.
                if (a.State == GuildPostingState.InProgress && now >= a.End) { Release(a); changed = true; }
                else if (a.State == GuildPostingState.Closed && now >= a.End + 3.0 * DayLength) { all.RemoveAt(i); changed = true; }
            }
            if (changed) _postings = GuildPostingRules.Write(all);
            return changed;
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            // Both handlers are registered on every node; each checks for itself whether it runs
            // on the server or a client.
            ZRoutedRpc.instance.Register<ZPackage>(OperationRpc, OnOperation);
            ZRoutedRpc.instance.Register<ZPackage>(SnapshotRpc, OnSnapshot);
            // Clears the snapshot flag and the world marker, so a new session reloads its file or
            // waits for a fresh snapshot.
            _snapshot = false; _loadedWorld = null;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class GuildPostingRpcPatch
    {
        /// <summary>
        /// Registers the board's RPCs each time a ZNet awakes.
        /// </summary>
        private static void Postfix() { GuildPostingBoard.Register(); }
    }
}
