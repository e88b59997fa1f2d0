/*
 * Tracks the companions loaded in this client and the local player's saved party. The party is a
 * list of companion ids stored in the player's custom data under a key that depends on the world
 * id. List parses that entry into one shared cached list. Join, Leave and FreeAbsent mutate that
 * list in place, then Save writes it back and refreshes the cache. Absent and ReattachExternal
 * compare the saved ids with the loaded bodies. Member names live under a second key derived from
 * the same world key. A routed message lets any client ask the leader's client to drop a member.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Companions.Runtime;

namespace PRIRONOR.Companions.Party
{
    /// <summary>Party inventory and lookup facade. Pure membership rules stay in <c>PartyRules</c>.</summary>
    internal sealed class PartyRoster : global::PRIRONOR.Foundation.Public.Npc.ICompanionPartyProvider
    {
        internal static readonly PartyRoster Instance = new PartyRoster();

        private readonly List<CompanionNpc> _loaded = new List<CompanionNpc>(32);
        /// <summary>
        /// Bodies are mapped only when Body is set at Add time; Of finds only companions registered
        /// that way.
        /// </summary>
        private readonly Dictionary<Character, CompanionNpc> _byCharacter = new Dictionary<Character, CompanionNpc>();
        /// <summary>
        /// Parsed ids for _cachePlayer under _cacheKey. List hands out this instance itself, so
        /// callers that change it must call Save.
        /// </summary>
        private readonly List<long> _cache = new List<long>(PartyRules.MaxSize);
        /// <summary>
        /// -1 matches no world id, 0 included, so the first WorldKey call always computes the key.
        /// </summary>
        private long _worldId = -1L;
        // The legacy global key is used until a world id is known.
        private string _key = PartyRules.LegacyKey;
        private Player _cachePlayer;
        private string _cacheKey;
        /// <summary>
        /// The exact string last parsed. A reference check against the stored value decides whether
        /// to parse again.
        /// </summary>
        private string _cacheData;

        internal List<CompanionNpc> Loaded { get { return _loaded; } }

        internal void Add(CompanionNpc companion)
        {
            if (companion == null || _loaded.Contains(companion)) return;
            _loaded.Add(companion);
            if (companion.Body != null) _byCharacter[companion.Body] = companion;
        }

        internal void Remove(CompanionNpc companion)
        {
            _loaded.Remove(companion);
            if (companion != null && companion.Body != null) _byCharacter.Remove(companion.Body);
        }

        internal CompanionNpc Of(Character character)
        {
            CompanionNpc companion;
            return character != null && _byCharacter.TryGetValue(character, out companion) ? companion : null;
        }

        // Public controller provider contract: companions measure the real party around the leader.
        public int CountNear(global::UnityEngine.Vector3 point, float radius)
        {
            int count = 0;
            // Comparing squared distances avoids a square root: radius 10 tests sqrMagnitude
            // against 100.
            var squared = radius * radius;
            for (var i = 0; i < _loaded.Count; i++)
            {
                var companion = _loaded[i];
                // Only living companions with a leader count, whoever that leader is.
                if (companion == null || companion.Body == null || companion.Body.IsDead() || companion.LeaderId == 0L) continue;
                if ((companion.Body.transform.position - point).sqrMagnitude <= squared) count++;
            }
            return count;
        }

        public bool TryGetLeaderId(global::Character character, out long playerId)
        {
            var companion = Of(character);
            playerId = companion != null ? companion.LeaderId : 0L;
            // Unknown characters and leaderless companions both report false with playerId 0.
            return playerId != 0L;
        }

        public bool IsFollowing(global::Character character) { return Of(character)?.Following ?? false; }

        // Each active recruited adventurer records mission progress for the same party leader.
        public void ReportMissionCompleted(Player leader, global::UnityEngine.Vector3 point,
                                           int missionRank, int rankPoints, bool highRiskMerit)
        {
            if (leader == null) return;
            long leaderId = leader.GetPlayerID();
            for (var i = 0; i < _loaded.Count; i++)
            {
                var companion = _loaded[i];
                if (companion == null || companion.Body == null || companion.Body.IsDead()) continue;
                if (!companion.IsAdventurer || companion.LeaderId != leaderId) continue;
                // Ranks on the player curve receive rank-point credit. Others receive per-mission
                // credit, and only when it is positive.
                if (EvolutionRules.UsesPlayerCurve(companion.Rank))
                    companion.GrantRankMissionCredit(rankPoints, highRiskMerit);
                else
                {
                    int credit = EvolutionRules.PerMission(missionRank, companion.Rank);
                    if (credit > 0) companion.GrantMissionCredit(credit);
                }
            }
        }
        public bool CanHire(global::Character character)
        {
            var companion = Of(character);
            return companion != null && Hiring.HireService.IsFree(companion) &&
                   Hiring.HireService.AvailableToday(companion);
        }
        public int GetHirePrice(global::Character character)
        {
            var companion = Of(character);
            return companion == null ? 0 : Hiring.HireService.Price(companion);
        }
        public bool TryHire(Player player, global::Character character, out string message)
        {
            var companion = Of(character);
            // An unknown character fails with a null message, so the caller shows nothing.
            if (companion == null) { message = null; return false; }
            return Hiring.HireService.Hire(player, companion, out message);
        }

        private string WorldKey()
        {
            // The world id may be unknown at first, so the key is recomputed whenever it changes.
            var id = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (id != _worldId)
            {
                _worldId = id;
                // For example, world id 42 gives "mt_grupo_42".
                _key = PartyRules.Key(id != 0 ? id.ToString(CultureInfo.InvariantCulture) : null);
            }
            return _key;
        }

        private List<long> List(Player player)
        {
            string key = WorldKey();
            // A new player or key resets the cache. Under a world key, an old legacy entry is
            // copied over only if the world key is empty, and the legacy entry is removed either
            // way. For example, legacy "5,7" with no world entry becomes the world entry "5,7".
            if (!ReferenceEquals(player, _cachePlayer) || key != _cacheKey) { _cachePlayer = player; _cacheKey = key; _cacheData = null; _cache.Clear(); if (key != PartyRules.LegacyKey) { string legacy; if (player.m_customData.TryGetValue(PartyRules.LegacyKey, out legacy)) { if (!player.m_customData.ContainsKey(key)) player.m_customData[key] = legacy; player.m_customData.Remove(PartyRules.LegacyKey); } } }
            string data; player.m_customData.TryGetValue(key, out data);
            // Parsing skips bad, zero and duplicate ids. A string written elsewhere is a new
            // reference and is picked up here.
            if (!ReferenceEquals(data, _cacheData)) { _cacheData = data; PartyRules.ReadInto(data, _cache); }
            return _cache;
        }

        private void Save(Player player, List<long> list)
        {
            string data = PartyRules.Write(list);
            string key = WorldKey();
            // An empty party removes the key instead of storing an empty string.
            if (data.Length == 0) player.m_customData.Remove(key);
            else player.m_customData[key] = data;
            // The cache takes the stored reference, or null when the key was removed, so the next
            // List call matches it and does not parse again.
            if (ReferenceEquals(player, _cachePlayer)) _cacheData = data.Length == 0 ? null : data;
        }

        internal int Count(Player player) { return IsLocal(player) ? List(player).Count : 0; }

        internal bool Join(Player player, long id)
        {
            // Only the local player's list can change, and id 0 can never join.
            if (!IsLocal(player) || id == 0L) return false;
            List<long> list = List(player);
            // An existing member succeeds without a save, even when the party is full.
            if (list.Contains(id)) return true;
            if (!PartyRules.Join(list, id, PartyRules.MaxSize)) return false;
            Save(player, list);
            return true;
        }

        internal void Leave(Player player, long id)
        {
            if (!IsLocal(player)) return;
            List<long> list = List(player);
            // Saves only when the id was actually removed.
            if (PartyRules.Leave(list, id)) Save(player, list);
        }

        /// <summary>Party members not currently loaded here and now — working abroad or with another owner.</summary>
        internal void Absent(Player player, List<long> into)
        {
            // Cleared first, so callers never see stale ids, including for a non-local player.
            into.Clear();
            if (!IsLocal(player)) return;
            List<long> list = List(player);
            long me = player.GetPlayerID();
            for (int i = 0; i < list.Count; i++)
            {
                bool at = false;
                for (int j = 0; j < _loaded.Count && !at; j++)
                {
                    CompanionNpc c = _loaded[j];
                    // A member counts as here only if a loaded body with his id is alive and led
                    // by this player; a dead or reassigned body makes him absent.
                    at = c != null && c.Body != null && !c.Body.IsDead() && c.Id == list[i] && c.LeaderId == me;
                }
                if (!at) into.Add(list[i]);
            }
        }

        /// <summary>
        /// Attaches the companion controller to loaded, living party members of this player that do not have it yet.
        /// </summary>
        internal void ReattachExternal(Player player)
        {
            if (!IsLocal(player)) return;
            List<long> list = List(player);
            // An empty party skips the scan of every character.
            if (list.Count == 0) return;
            long me = player.GetPlayerID();
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Humanoid h = all[i] as Humanoid;
                if (h == null || h.IsPlayer() || h.IsDead()) continue;
                if (h.GetComponent<CompanionNpc>() != null) continue;
                ZNetView view = h.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || zdo.GetLong(CompanionKeys.Leader, 0L) != me) continue;
                // Both the leader and the id are read from the network object, so a body with the
                // right leader but a dismissed id stays detached.
                if (!list.Contains(zdo.GetLong(CompanionKeys.Id, 0L))) continue; // the player dismissed him abroad
                Runtime.CompanionNpc.AttachExternal(h, PartyRules.MaxSize, 30f);
            }
        }

        /// <summary>Stored name of a party member, or null when none is remembered.</summary>
        internal string NameOf(Player player, long id)
        {
            if (player == null) return null;
            string data; player.m_customData.TryGetValue(NamesKey(), out data);
            // The tab in the prefix keeps id 1 from matching the entry "12\tName".
            string prefix = id.ToString(System.Globalization.CultureInfo.InvariantCulture) + '\t';
            if (string.IsNullOrEmpty(data)) return null;
            // Entries are "id\tname" lines joined by newlines.
            string[] pairs = data.Split('\n');
            for (int i = 0; i < pairs.Length; i++)
                if (pairs[i].StartsWith(prefix, StringComparison.Ordinal)) return pairs[i].Substring(prefix.Length);
            return null;
        }

        /// <summary>Remembers a member's name for this world, also while he is not loaded.</summary>
        internal void RememberName(Player player, long id, string name)
        {
            // An unchanged name is not rewritten.
            if (!IsLocal(player) || id == 0L || string.IsNullOrEmpty(name) || NameOf(player, id) == name) return;
            string key = NamesKey();
            string prefix = id.ToString(CultureInfo.InvariantCulture) + '\t';
            string data; player.m_customData.TryGetValue(key, out data);
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(data))
            {
                foreach (string pair in data.Split(NewLine))
                {
                    // Blank lines and the old entry for this id are dropped; the new entry is
                    // appended at the end.
                    if (pair.Length == 0 || pair.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    // Names of companions not in this party anymore do not accumulate.
                    long left; bool ok = long.TryParse(pair.Split(TabChar)[0], System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out left);
                    // Entries whose id is unreadable or no longer in the party are dropped.
                    if (ok && List(player).Contains(left)) b.Append(pair).Append(NewLine);
                }
            }
            // Newlines and tabs in the name become spaces, so the entry cannot break the line and
            // tab format.
            b.Append(prefix).Append(name.Replace(NewLine, ' ').Replace(TabChar, ' '));
            player.m_customData[key] = b.ToString();
        }

        const char NewLine = '\n', TabChar = '\t';
        const string Tab = "\t";
        string NamesKey() { return WorldKey() + "_names"; }

        internal bool Contains(Player player, long id)
        {
            return IsLocal(player) && List(player).Contains(id);
        }

        internal int Slot(Player player, long id)
        {
            // A non-local player passes null, so the slot falls back to the id-based guess.
            return PartyRules.SlotIndex(IsLocal(player) ? List(player) : null, id);
        }

        // Drops party members that are not loaded here, alive, under this leader.
        internal void FreeAbsent(Player player)
        {
            if (!IsLocal(player)) return;
            List<long> list = List(player);
            long me = player.GetPlayerID();
            int count = list.Count;
            // Runs backwards so RemoveAt does not shift ids that are still to be checked.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                bool here = false;
                for (int j = 0; j < _loaded.Count && !here; j++)
                {
                    CompanionNpc c = _loaded[j];
                    here = c != null && c.Body != null && !c.Body.IsDead() && c.Id == list[i] && c.LeaderId == me;
                }
                if (!here) list.RemoveAt(i);
            }
            // Writes back only when a member was removed.
            if (list.Count != count) Save(player, list);
        }

        static bool IsLocal(Player player)
        {
            return player != null && ReferenceEquals(player, Player.m_localPlayer);
        }

        // The leave message goes to every client; the one whose local player leads the companion removes him from the party.
        const string LostRpc = "MT_GrupoBaja";
        ZRoutedRpc _router;

        internal void RegisterRpc()
        {
            var router = ZRoutedRpc.instance;
            // Registers once per router instance and again when a new router replaces it.
            if (router == null || ReferenceEquals(router, _router)) return;
            router.Register<long, long>(LostRpc, OnLost);
            _router = router;
        }

        internal void NotifyLost(long leaderId, long npcId)
        {
            // Zero ids are ignored.
            if (leaderId == 0L || npcId == 0L) return;
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, LostRpc, leaderId, npcId);
            else
                OnLost(0L, leaderId, npcId); // single player
        }

        void OnLost(long sender, long leaderId, long npcId)
        {
            Player me = Player.m_localPlayer;
            // Every client gets the message, but only the client whose local player is the leader
            // changes its party.
            if (me != null && me.GetPlayerID() == leaderId) Leave(me, npcId);
        }
    }
}
