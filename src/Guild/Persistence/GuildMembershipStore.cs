/*
 * Caches a parsed view of the local player's guild membership and carries out paid enrollment or
 * renaming. TryRead admits only the owned, living local player, then re-parses through
 * GuildMembershipRules only when the player object or one of three stored custom-data strings
 * differs from the last call. IsEnrolled adds a name check on top of that read. TryEnroll works
 * from a fresh GuildEnrollmentRules read instead of the cache, pre-checks the name and coins, and
 * hands an EnrollmentAccount to GuildEnrollmentTransaction, which calls back into TryPay, Refund
 * and Save. After any transaction the cache key is cleared, and on success Changed is raised.
 */
using System;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Missions;
using UnityEngine;

namespace PRIRONOR.Guild.Persistence
{
    /// <summary>
    /// Reads the local player's guild membership from the player's custom data and handles
    /// enrollment and name changes. The parsed membership is cached until the stored values change.
    /// </summary>
    internal sealed class GuildMembershipStore
    {
        /// <summary>
        /// Cache key: the player and the three raw strings last seen, with _readable and _enrolled
        /// holding the parse result for exactly those values.
        /// </summary>
        private Player _player;
        private string _membership;
        private string _contracts, _expedition;
        private bool _readable, _enrolled;

        /// <summary>
        /// Raised only after a successful TryEnroll, once the transaction has returned.
        /// </summary>
        internal event Action Changed;

        internal bool IsEnrolled(Player player)
        {
            // False whenever the read fails, whatever _enrolled still holds; a member whose stored
            // name no longer passes HasValidName also counts as not enrolled.
            return TryRead(player) && _enrolled && GuildEnrollmentRules.HasValidName(player.m_customData);
        }

        private bool TryRead(Player player)
        {
            // Same guard as IsOwnedLocal: anyone but the owned, living local player with custom
            // data yields false without touching the cache.
            if (player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.m_customData == null)
            {
                return false;
            }
            string membership;
            // A missing key leaves the local null, and two nulls compare equal below, so a value
            // that stays absent still matches the cache.
            player.m_customData.TryGetValue("PRIRONOR.Guild.v2.Membership", out membership);
            string contracts, expedition;
            player.m_customData.TryGetValue("PRIRONOR.Guild.v2.MissionContracts", out contracts);
            player.m_customData.TryGetValue("PRIRONOR.Guild.v2.Expedition", out expedition);
            // A change to the contracts or expedition entry also forces a re-parse, not only a
            // change to the membership entry.
            if (player != _player || !string.Equals(membership, _membership, StringComparison.Ordinal) || !string.Equals(contracts, _contracts, StringComparison.Ordinal) || !string.Equals(expedition, _expedition, StringComparison.Ordinal))
            {
                _player = player; _membership = membership; _contracts = contracts; _expedition = expedition;
                // _enrolled is written through out even when parsing fails, but _readable is then
                // false, so callers ignore it.
                _readable = GuildMembershipRules.TryRead(player.m_customData, player.GetPlayerID(), out _enrolled);
            }
            return _readable;
        }

        internal GuildEnrollmentState State(Player player)
        {
            // Reads uncached, straight from custom data, so it reflects writes the cache has not
            // yet seen.
            if (!IsOwnedLocal(player)) { return GuildEnrollmentState.Unreadable; }
            return GuildEnrollmentRules.Read(player.m_customData, player.GetPlayerID());
        }

        /// <summary>Enrolls the local player or saves a new name. The fee is paid in coins through
        /// the enrollment transaction, which refunds it if saving the profile fails.</summary>
        internal bool TryEnroll(Player player, string rawName, out string message)
        {
            message = string.Empty;
            if (!IsOwnedLocal(player)) { message = Tr.Get("guild_enrollment_failed"); return false; }
            GuildEnrollmentState state = GuildEnrollmentRules.Read(player.m_customData, player.GetPlayerID());
            // An existing member gets success with an empty message and pays nothing.
            if (state == GuildEnrollmentState.Member) { return true; }
            if (state == GuildEnrollmentState.Unreadable) { message = Tr.Get("guild_enrollment_unreadable"); return false; }
            string normalized = GuildEnrollmentRules.Normalize(rawName);
            // Validation runs on the normalized name, and that same normalized text is what gets
            // stored and shown in the success message.
            if (!NameIsValid(normalized, out message))
            {
                return false;
            }
            int fee = GuildEnrollmentRules.FeeFor(state);
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData coin = CoinData();
            // Early coin check so the player gets a clear message; a zero fee skips it, and TryPay
            // counts the coins again when the transaction charges.
            if (fee > 0 && (inventory == null || coin == null || inventory.CountItems(coin.m_shared.m_name, -1, true) < fee))
            {
                message = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tr.Get("guild_enrollment_no_gold"), fee);
                return false;
            }
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null) { message = Tr.Get("guild_enrollment_failed"); return false; }
            // Bundles inventory, coin template and profile so the transaction can pay, refund and
            // save through one interface.
            EnrollmentAccount account = new EnrollmentAccount(player, profile, inventory, coin);
            GuildEnrollmentResult result = GuildEnrollmentTransaction.Execute(player.m_customData, player.GetPlayerID(), normalized, account);
            // Clears the cache key so the next TryRead re-parses, whether the transaction
            // succeeded or not.
            _player = null;
            if (result == GuildEnrollmentResult.Success)
            {
                // NotMember gets the joined message; any other readable state that reaches here is
                // a rename and gets the name-saved message.
                message = state == GuildEnrollmentState.NotMember ? string.Format(System.Globalization.CultureInfo.InvariantCulture, Tr.Get("guild_enrollment_success"), normalized) : string.Format(System.Globalization.CultureInfo.InvariantCulture, Tr.Get("guild_enrollment_name_saved"), normalized);
                if (Changed != null) { Changed(); }
                return true;
            }
            // A NoCoins result repeats the gold message with the same fee; every other failure
            // gets the generic text.
            message = result == GuildEnrollmentResult.NoCoins ? string.Format(System.Globalization.CultureInfo.InvariantCulture, Tr.Get("guild_enrollment_no_gold"), fee) : Tr.Get("guild_enrollment_failed");
            return false;
        }

        /// <summary>
        /// Maps each GuildNameProblem to its localized message, filling 2 into the too-short text
        /// and 32 into the too-long text; any problem not listed falls to the generic invalid-name
        /// message.
        /// </summary>
        internal static bool NameIsValid(string normalized, out string message)
        {
            message = string.Empty;
            switch (GuildEnrollmentRules.Validate(normalized))
            {
                case GuildNameProblem.None: return true;
                case GuildNameProblem.Empty: message = Tr.Get("guild_enrollment_name_empty"); return false;
                case GuildNameProblem.TooShort: message = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tr.Get("guild_enrollment_name_short"), 2); return false;
                case GuildNameProblem.TooLong: message = string.Format(System.Globalization.CultureInfo.InvariantCulture, Tr.Get("guild_enrollment_name_long"), 32); return false;
                default: message = Tr.Get("guild_enrollment_name_invalid"); return false;
            }
        }

        private static bool IsOwnedLocal(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && player.m_customData != null;
        }

        private static ItemDrop.ItemData CoinData()
        {
            // Any missing link (ObjectDB, the Coins prefab or its ItemDrop) yields null, which
            // TryEnroll and TryPay treat as being unable to pay.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData : null;
        }
        private static bool TrySave(PlayerProfile profile, Player player)
        {
            // Player data is copied into the profile before the profile is written; an exception
            // is logged by type name only and reported as a failed save.
            try
            {
                profile.SavePlayerData(player);
                return profile.Save();
            }
            catch (Exception ex) { Debug.LogWarning("MT Guild could not save enrollment: " + ex.GetType().Name); return false; }
        }

        private static void Refund(Player player, Inventory inventory, ItemDrop.ItemData coin, int amount)
        {
            ItemDrop.ItemData returned = coin.Clone();
            returned.m_stack = amount;
            int before = inventory.CountItems(coin.m_shared.m_name, -1, true);
            // When AddItem fails, the count difference measures how many coins got in anyway:
            // amount 50, 10 before and 40 after gives placed 30, so 20 are dropped one unit above
            // the player.
            if (inventory.AddItem(returned)) { return; }
            int placed = Math.Max(0, inventory.CountItems(coin.m_shared.m_name, -1, true) - before);
            int spill = amount - placed;
            if (spill <= 0) { return; }
            returned.m_stack = spill;
            ItemDrop.DropItem(returned, spill, player.transform.position + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Adapter the transaction uses to move coins and persist the profile for a single
        /// enrollment attempt.
        /// </summary>
        private sealed class EnrollmentAccount : IGuildEnrollmentAccount
        {
            private readonly Player _owner;
            private readonly PlayerProfile _profile;
            private readonly Inventory _inventory;
            private readonly ItemDrop.ItemData _coin;

            internal EnrollmentAccount(Player owner, PlayerProfile profile, Inventory inventory, ItemDrop.ItemData coin)
            {
                _owner = owner;
                _profile = profile;
                _inventory = inventory;
                _coin = coin;
            }

            public bool TryPay(int amount)
            {
                // Refuses and removes nothing when the inventory or coin template is missing or
                // fewer coins are held than asked.
                if (_inventory == null || _coin == null || _inventory.CountItems(_coin.m_shared.m_name, -1, true) < amount)
                {
                    return false;
                }
                _inventory.RemoveItem(_coin.m_shared.m_name, amount, -1, true);
                return true;
            }

            public void Refund(int amount) { GuildMembershipStore.Refund(_owner, _inventory, _coin, amount); }
            public bool Save() { return GuildMembershipStore.TrySave(_profile, _owner); }
        }
    }
}
