/*
 * Keeps a per-world copy of each follower's progress in the local player's custom data and uses it
 * to restore followers the world brings back behind that copy, or not at all. Tick takes the
 * current time and the local player. It records which of this player's followers are loaded into
 * Seen, runs Restore once after the wait, and then calls Save at a fixed interval. Save captures
 * ZDO fields into Copy records, and Read and Write turn those into a versioned base64 ZPackage. A
 * routed RPC lets a death remove the copy on every machine that receives it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Companions.Runtime;
using UnityEngine;

namespace PRIRONOR.Companions.Party
{
    // Every recruit carries a copy of its own story. The leader keeps a copy of each
    // follower's progress in its own player data, one entry per world. When the world brings
    // a follower back behind that copy, or does not bring it back at all, the copy restores it.
    //
    // Invariants kept:
    //   * Nothing is invented. The copy is only used to RESTORE what this follower had already
    //     earned with this player. A genuine level-1 recruit keeps no copy and is untouched.
    //   * Higher evolution only. The comparison below goes by rank, then experience, so a
    //     follower that is already ahead never loses anything and a snapshot never drags a
    //     follower backwards.
    internal static class CompanionSnapshot
    {
        /// <summary>
        /// The storage key is this prefix plus the world UID; Key returns null when the UID is 0,
        /// and then Tick and Forget do nothing.
        /// </summary>
        private const string KeyPrefix = "mt_companions_copia_";
        private const int Version = 2;
        /// <summary>
        /// Caps the list both when saving, by trimming from the front, and when reading, by
        /// ignoring any entries past this count.
        /// </summary>
        private const int MaxCompanions = 12;
        private const float SaveEvery = 20f;

        // How long a joining player waits for its followers to load before deciding that a
        // recorded follower is genuinely missing.
        private const float RestoreAfter = 90f;

        /// <summary>
        /// Session state belongs to _player; when a different player arrives in Tick, all of it is
        /// reset.
        /// </summary>
        private static Player _player;
        private static float _joinedAt;
        private static float _nextSave;
        private static bool _restoreDone;

        internal static void Tick(float now, Player me)
        {
            if (me == null || ZNet.instance == null)
            {
                _player = null;
                return;
            }
            // The first save is scheduled for join time plus SaveEvery, but the check below holds
            // it back until Restore has run.
            if (_player != me)
            {
                _player = me;
                _joinedAt = now;
                _restoreDone = false;
                _nextSave = now + SaveEvery;
                // Clearing Seen keeps ids from an earlier session from suppressing respawns for
                // this one.
                Seen.Clear();
            }

            string key = Key();
            if (key == null)
            {
                return;
            }

            // Who this player knows is standing in the world right now.
            List<CompanionNpc> loaded = PartyRoster.Instance.Loaded;
            // Only adventurers led by this player with a nonzero id count as seen; others may
            // still be matched by id in Restore.
            long me0 = me.GetPlayerID();
            for (int i = 0; i < loaded.Count; i++)
            {
                CompanionNpc npc = loaded[i];
                if (npc != null && npc.IsAdventurer && npc.LeaderId == me0 && npc.Id != 0L)
                {
                    Seen.Add(npc.Id);
                }
            }

            // Restore runs once per join; joining at 100 makes it fire on the first tick where now
            // is at least 190.
            if (!_restoreDone && now - _joinedAt >= RestoreAfter)
            {
                _restoreDone = true;
                Restore(me, key);
            }

            // A save before the restore could overwrite a copy with the lower progress of a
            // follower that loaded behind it. In the example above, _nextSave is 120, so the tick
            // at 190 restores and then saves at once, and later saves follow every 20.
            if (now < _nextSave || (!_restoreDone && now - _joinedAt < RestoreAfter))
            {
                return;
            }
            _nextSave = now + SaveEvery;
            Save(me, key);
        }

        private static string Key()
        {
            long worldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            return worldUid != 0L
                ? KeyPrefix + worldUid.ToString(CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// Entries for followers that are not loaded are kept unchanged. A loaded follower led by
        /// someone else loses its entry. Dead, hostile or bodiless followers are skipped and keep
        /// their last copy.
        /// </summary>
        private static void Save(Player me, string key)
        {
            List<Copy> copies = Read(me, key);
            List<CompanionNpc> loaded = PartyRoster.Instance.Loaded;
            long me0 = me.GetPlayerID();

            for (int i = 0; i < loaded.Count; i++)
            {
                CompanionNpc npc = loaded[i];
                ZDO zdo = npc != null ? npc.Zdo : null;
                if (zdo == null || !npc.IsAdventurer || npc.Hostile || npc.Body == null || npc.Body.IsDead())
                {
                    continue;
                }
                long companionId = npc.Id;
                if (companionId == 0L)
                {
                    continue;
                }

                Copy copy = Find(copies, companionId);
                if (npc.LeaderId != me0)
                {
                    if (copy != null)
                    {
                        copies.Remove(copy);
                    }
                    continue;
                }

                if (copy == null)
                {
                    copy = new Copy { Id = companionId };
                    copies.Add(copy);
                }
                Capture(zdo, copy);
            }

            // New entries are appended at the end, so trimming removes the entries that were added
            // earliest.
            while (copies.Count > MaxCompanions)
            {
                copies.RemoveAt(0);
            }

            Write(me, key, copies);
        }

        /// <summary>
        /// The order of these three tables fixes the positions in Copy's arrays and in the
        /// serialized format. Read takes Id from Longs[0], Rank from Ints[2] and Experience from
        /// Ints[3], and Respawn reads the bag from Strings[0]. Reordering them would misread data
        /// that was already stored.
        /// </summary>
        private static readonly int[] IntKeys =
        {
            CompanionKeys.Seed, CompanionKeys.Role, CompanionKeys.Rank, CompanionKeys.Experience,
            CompanionKeys.EquippedStage, CompanionKeys.StageUpgrades, CompanionKeys.Gold,
        };

        private static readonly int[] LongKeys =
        {
            CompanionKeys.Id, CompanionKeys.HiredAt, CompanionKeys.PaidAt,
        };

        private static readonly int[] StringKeys =
        {
            CompanionKeys.Bag,
        };

        /// <summary>
        /// Every slot is overwritten, with 0 or an empty string where the ZDO lacks a value; Rank
        /// and Experience are also kept in named fields for the Behind comparison.
        /// </summary>
        private static void Capture(ZDO zdo, Copy copy)
        {
            for (int i = 0; i < IntKeys.Length; i++)
            {
                copy.Ints[i] = zdo.GetInt(IntKeys[i], 0);
            }
            for (int i = 0; i < LongKeys.Length; i++)
            {
                copy.Longs[i] = zdo.GetLong(LongKeys[i], 0L);
            }
            for (int i = 0; i < StringKeys.Length; i++)
            {
                copy.Strings[i] = zdo.GetString(StringKeys[i], string.Empty);
            }
            copy.Rank = zdo.GetInt(CompanionKeys.Rank, 0);
            copy.Experience = zdo.GetInt(CompanionKeys.Experience, 0);
            copy.Following = zdo.GetBool(CompanionKeys.Following, false);
            copy.Name = zdo.GetString(CompanionKeys.Name, string.Empty);
        }

        /// <summary>
        /// Ints are written unconditionally, but longs and strings only when nonzero or nonempty,
        /// so a blank value in the copy never wipes what the ZDO holds. Following and Leader are
        /// not touched here.
        /// </summary>
        private static void Apply(ZDO zdo, Copy copy)
        {
            for (int i = 0; i < IntKeys.Length; i++)
            {
                zdo.Set(IntKeys[i], copy.Ints[i]);
            }
            for (int i = 0; i < LongKeys.Length; i++)
            {
                if (copy.Longs[i] != 0L)
                {
                    zdo.Set(LongKeys[i], copy.Longs[i]);
                }
            }
            for (int i = 0; i < StringKeys.Length; i++)
            {
                if (!string.IsNullOrEmpty(copy.Strings[i]))
                {
                    zdo.Set(StringKeys[i], copy.Strings[i]);
                }
            }
            if (!string.IsNullOrEmpty(copy.Name))
            {
                zdo.Set(CompanionKeys.Name, copy.Name);
            }
        }

        // ----- death notice ---------------------------------------------------------------
        // A true death must clear every copy of the companion, not only the local one: any
        // other player still carrying a copy of this follower would otherwise keep it. So the
        // death is announced, not inferred: everyone forgets.
        private const string GoneRpc = "MT_CompanionGone";
        /// <summary>
        /// Holds the instance already registered on, so repeated calls register only once per
        /// ZRoutedRpc instance; a new instance registers again.
        /// </summary>
        private static ZRoutedRpc _router;

        internal static void RegisterRpc()
        {
            ZRoutedRpc router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _router))
            {
                return;
            }
            router.Register<long>(GoneRpc, (sender, id) => Forget(id));
            _router = router;
        }

        /// <summary>
        /// Forgets locally first and then sends the id through the router, so other machines drop
        /// their copies too.
        /// </summary>
        internal static void AnnounceGone(long companionId)
        {
            if (companionId == 0L)
            {
                return;
            }
            Forget(companionId);
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, GoneRpc, companionId);
        }

        /// <summary>
        /// Acts only on the local player's copy for the current world, and writes only when an
        /// entry was removed; removing the last entry deletes the key through Write.
        /// </summary>
        internal static void Forget(long companionId)
        {
            Player me = Player.m_localPlayer;
            string key = Key();
            if (me == null || key == null || companionId == 0L)
            {
                return;
            }
            List<Copy> copies = Read(me, key);
            Copy copy = Find(copies, companionId);
            if (copy == null)
            {
                return;
            }
            copies.Remove(copy);
            Write(me, key, copies);
        }

        /// <summary>
        /// Each copy is matched by id against every loaded follower, whoever its leader is. A
        /// loaded match may only be raised, never lowered. A copy with no loaded match is respawned
        /// only if it was following and its id was not seen since joining.
        /// </summary>
        private static void Restore(Player me, string key)
        {
            List<Copy> copies = Read(me, key);
            if (copies.Count == 0)
            {
                return;
            }
            List<CompanionNpc> loaded = PartyRoster.Instance.Loaded;

            for (int i = 0; i < copies.Count; i++)
            {
                Copy copy = copies[i];
                CompanionNpc npc = null;
                for (int j = 0; j < loaded.Count; j++)
                {
                    if (loaded[j] != null && loaded[j].Id == copy.Id)
                    {
                        npc = loaded[j];
                        break;
                    }
                }

                // A loaded follower whose ZDO this machine does not own is left alone here.
                if (npc != null)
                {
                    // Higher evolution only, never a downgrade.
                    if (npc.Zdo != null && npc.IsOwner && CompanionSnapshotRules.Behind(npc.Rank, npc.Experience, copy.Rank, copy.Experience))
                    {
                        Apply(npc.Zdo, copy);
                        Debug.Log("[MT Companions] Restored lost progress of follower " + copy.Id + " from the character copy.");
                    }
                }
                else if (!Seen.Contains(copy.Id) && copy.Following)
                {
                    // The follower is not loaded and was not seen since joining: rebuild it
                    // wholly from the owner's copy.
                    Respawn(me, copy);
                }
            }
        }

        /// <summary>
        /// Ids of this player's followers seen loaded since joining; a copy listed here is not
        /// respawned even if that follower is unloaded at restore time.
        /// </summary>
        private static readonly HashSet<long> Seen = new HashSet<long>();

        /// <summary>
        /// Spawns the follower 2 units ahead of the player and 0.3 above, applies the copy, then
        /// forces this player as leader, following and not anchored. The object is destroyed when
        /// it has no valid ZDO.
        /// </summary>
        private static void Respawn(Player me, Copy copy)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MT_Aventurero") : null;
            if (prefab == null)
            {
                return;
            }

            Vector3 at = me.transform.position + me.transform.forward * 2f + Vector3.up * 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            ZNetView view = go.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            Apply(zdo, copy);
            zdo.Set(CompanionKeys.Leader, me.GetPlayerID());
            zdo.Set(CompanionKeys.Following, true);
            zdo.Set(CompanionKeys.Anchored, false);
            // The bag still exists in the copy, so the guard must not rebuild one generated.
            zdo.Set(CompanionKeys.BagStarted, !string.IsNullOrEmpty(copy.Strings[0]));
            Debug.Log("[MT Companions] Follower " + copy.Id + " was missing from the world; brought back from the character copy.");
        }

        // ----- serialization --------------------------------------------------------------
        private sealed class Copy
        {
            /// <summary>
            /// Id, Rank and Experience repeat values already held in the arrays; Read derives them
            /// from their positions.
            /// </summary>
            internal long Id;
            internal int Rank;
            internal int Experience;
            internal string Name;
            internal bool Following;
            /// <summary>
            /// Sized from the key tables so that index k in each array matches key k in its table.
            /// </summary>
            internal readonly int[] Ints = new int[IntKeys.Length];
            internal readonly long[] Longs = new long[LongKeys.Length];
            internal readonly string[] Strings = new string[StringKeys.Length];
        }

        /// <summary>
        /// Linear search that returns the first entry with the id, or null.
        /// </summary>
        private static Copy Find(List<Copy> copies, long id)
        {
            for (int i = 0; i < copies.Count; i++)
            {
                if (copies[i].Id == id)
                {
                    return copies[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Yields an empty list when the key is missing or empty, when the version is unknown, or
        /// on any read exception. Version 1 entries carry no name, and entries with Id 0 are
        /// dropped.
        /// </summary>
        private static List<Copy> Read(Player me, string key)
        {
            List<Copy> copies = new List<Copy>();
            string b64;
            if (!me.m_customData.TryGetValue(key, out b64) || string.IsNullOrEmpty(b64))
            {
                return copies;
            }
            try
            {
                ZPackage package = new ZPackage(b64);
                int version = package.ReadInt();
                // An older build wrote no name; the copy simply carries none then.
                if (version != 1 && version != Version)
                {
                    return copies;
                }
                int count = package.ReadInt();
                // A count larger than MaxCompanions reads only that many entries and leaves the
                // rest of the package unread.
                for (int i = 0; i < count && i < MaxCompanions; i++)
                {
                    Copy copy = new Copy();
                    for (int k = 0; k < IntKeys.Length; k++)
                    {
                        copy.Ints[k] = package.ReadInt();
                    }
                    for (int k = 0; k < LongKeys.Length; k++)
                    {
                        copy.Longs[k] = package.ReadLong();
                    }
                    for (int k = 0; k < StringKeys.Length; k++)
                    {
                        copy.Strings[k] = package.ReadString();
                    }
                    copy.Following = package.ReadBool();
                    if (version >= 2)
                    {
                        copy.Name = package.ReadString();
                    }
                    copy.Id = copy.Longs[0];
                    copy.Rank = copy.Ints[2];
                    copy.Experience = copy.Ints[3];
                    if (copy.Id != 0L)
                    {
                        copies.Add(copy);
                    }
                }
            }
            catch (Exception ex)
            {
                // A copy that cannot be read is logged and dropped.
                Debug.LogWarning("[MT Companions] Unreadable follower copy kept untouched: " + ex.Message);
                // Any failure drops the whole list rather than keeping part of it; the stored
                // string is not removed here.
                return new List<Copy>();
            }
            return copies;
        }

        /// <summary>
        /// Always writes the current Version with a name per entry, so version 1 data is upgraded
        /// on its next write. The field order must stay the same as in Read.
        /// </summary>
        private static void Write(Player me, string key, List<Copy> copies)
        {
            if (copies.Count == 0)
            {
                me.m_customData.Remove(key);
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(Version);
            package.Write(copies.Count);
            for (int i = 0; i < copies.Count; i++)
            {
                Copy copy = copies[i];
                for (int k = 0; k < IntKeys.Length; k++)
                {
                    package.Write(copy.Ints[k]);
                }
                for (int k = 0; k < LongKeys.Length; k++)
                {
                    package.Write(copy.Longs[k]);
                }
                for (int k = 0; k < StringKeys.Length; k++)
                {
                    package.Write(copy.Strings[k] ?? string.Empty);
                }
                package.Write(copy.Following);
                package.Write(copy.Name ?? string.Empty);
            }
            // Stored as base64 text because m_customData holds string values.
            me.m_customData[key] = package.GetBase64();
        }
    }

    // Pure decision, kept separate so the ladder is testable without Unity.
    internal static class CompanionSnapshotRules
    {
        /// <summary>
        /// Compares rank first and experience only on equal rank. Rank 3 with 10 against a copy at
        /// 3 with 12 is behind, while rank 4 with 0 against a copy at 3 with 50 is not. Equal
        /// values are not behind, so Restore leaves them as they are.
        /// </summary>
        internal static bool Behind(int rank, int experience, int copyRank, int copyExperience)
        {
            return copyRank > rank || (copyRank == rank && copyExperience > experience);
        }
    }
}
