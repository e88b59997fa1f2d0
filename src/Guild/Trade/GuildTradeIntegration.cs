/*
 * Connects the Guild plugin to the trade module. OnEnable looks up the Guild plugin instance, then
 * registers this class as the commerce bridge and conversation provider, the bank access gate, the
 * outpost rent sink and a guild link for rank and reputation. Every guild service stand, loaded or
 * added later, is turned into a merchant with its kind's profile. OnDisable disposes each
 * registration, and TryOpen and Collect gate player interaction on guild registration.
 */
namespace PRIRONOR.Guild.Trade;

using System;
using System.Collections.Generic;
using BepInEx;
using PRIRONOR.Guild.Guards;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Guild.World;
using PRIRONOR.Trade.Public;
using UnityEngine;

/// <summary>Bridges Guild credential, reputation, and service runtime to MTTrade.</summary>
[BepInPlugin(Guid, "MT Guild Trade", Version)]
[BepInDependency("elriren.mt.trade", "0.4.7")]
[BepInDependency("elriren.mt.guild", "0.4.39")]
public sealed class GuildTradeIntegration : BaseUnityPlugin, IGuildCommerceBridge, IConversationProvider
{
    public const string Guid = "elriren.mt.guild.trade";
    public const string Version = "0.1.5";
    private MTGuildPlugin _guild;
    private IDisposable _guildLink;
    private IDisposable _conversation;
    private IDisposable _registration;
    private IDisposable _rentRegistration;
    private IDisposable _bankAccess;

    /// <summary>Deterministic Mods Control lifecycle.</summary>
    private void OnEnable()
    {
        // The Guild plugin may be missing or of another type; _guild then stays null, and rank and
        // reputation fall back to 0.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("elriren.mt.guild",
                out var info))
            _guild = info.Instance as MTGuildPlugin;
        _registration = GuildCommerceApi.Register(this);
        _bankAccess = BankAccess.Register(PRIRONOR.Guild.World.GuildServiceAccess.RequireRegistration);
        _rentRegistration = PRIRONOR.Guild.Outposts.GuildOutpostAttachment.RegisterRentSink(
            new OutpostRentSink());
        GuildServiceStand.Added += Configure;
        _guildLink = TradeApi.RegisterGuildLink(RankOf, player =>
            _guild != null ? _guild.GrantSupplierReputation(player) : 0);
        if (MTFoundationPlugin.TryGetConversation(out var conversation))
            _conversation = conversation.Register(this, 30);
        // Stands loaded before the Added subscription are configured here, since the event covers
        // only later ones.
        var loaded = GuildServiceStand.LoadedStands;
        for (var index = 0; index < loaded.Count; ++index) Configure(loaded[index]);
    }

    /// <summary>Disables the integration.</summary>
    private void OnDisable()
    {
        // Clearing _guild first makes any rank or reputation query that still arrives during
        // teardown return 0.
        _guild = null;
        GuildServiceStand.Added -= Configure;
        _guildLink?.Dispose(); _guildLink = null;
        _conversation?.Dispose(); _conversation = null;
        _bankAccess?.Dispose(); _bankAccess = null;
        _registration?.Dispose(); _registration = null;
        _rentRegistration?.Dispose(); _rentRegistration = null;
    }

    /// <summary>Creates a merchant from a service kind, including T6-created stands.</summary>
    private static void Configure(GuildServiceStand stand)
    {
        if (stand == null) return;
        TradeApi.ConfigureMerchant(stand.gameObject,
            GuildMerchantProfiles.For(stand.Kind));
    }

    /// <summary>Opens veterinary healing or the kind's exact merchant profile.</summary>
    public bool TryOpen(Player player, GuildServiceStand stand, bool alternative)
    {
        if (player == null || stand == null) return false;
        // An unregistered player gets true without anything being opened.
        if (!PRIRONOR.Guild.World.GuildServiceAccess.RequireRegistration(player)) return true;
        // The alternative action on an Armory stand heals instead of trading; any other kind opens
        // its merchant.
        if (alternative && stand.Kind == GuildServiceKind.Armory)
            return GuildHealerService.Heal(player);
        return TradeApi.OpenMerchant(stand.gameObject, player);
    }

    /// <summary>Grades MTTrade prices by the existing guild rank projection.</summary>
    private int RankOf(Player player)
    {
        return _guild != null && _guild.TryGetRank(player, out var rank) ? rank : 0;
    }

    /// <summary>Adds Guild's NPCs without overloading either pet's identity.</summary>
    public void Collect(Character npc, Player player,
        List<ConversationOption> options)
    {
        // Only NPCs carrying GuildGuardInteraction contribute options, and only for registered
        // players. The options come from the nearest non-scroll stand.
        if (npc == null || player == null || npc.GetComponent<GuildGuardInteraction>() == null
            || !PRIRONOR.Guild.World.GuildServiceAccess.IsRegistered(player)) return;
        var stand = NearestStand(npc.transform.position);
        if (stand != null) TradeApi.CollectMerchantTalk(stand.gameObject, player, options, 10);
    }

    /// <summary>
    /// Contributes no greeting.
    /// </summary>
    public string Greeting(Character npc, Player player) => null;

    /// <summary>Finds the service stand closest to an NPC.</summary>
    private static GuildServiceStand NearestStand(Vector3 point)
    {
        GuildServiceStand best = null;
        // Starts at 60 squared (3600), so stands 60 units or more away are never chosen. With
        // stands at 30 and 50 units, 900 < 2500 and the first wins; equal distances keep the
        // earlier stand.
        var bestDistance = 60f * 60f;
        var loaded = GuildServiceStand.LoadedStands;
        for (var index = 0; index < loaded.Count; ++index)
        {
            var stand = loaded[index];
            if (stand == null || stand.Kind == GuildServiceKind.Scroll) continue;
            var distance = (stand.transform.position - point).sqrMagnitude;
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = stand;
        }
        return best;
    }


    /// <summary>Supplies the office account when an autonomous building is removed.</summary>
    private sealed class OutpostRentSink : PRIRONOR.Guild.Outposts.IGuildOutpostRentSink
    {
        /// <summary>Credits the declared permit if the server bank is available.</summary>
        public bool TryCredit(long sellerId, string receiptId, int amount)
        {
            // The result is passed through unchanged, so the outpost side sees whether the bank
            // accepted the credit.
            return BankApi.TryCreditPlayer(sellerId, receiptId, amount);
        }
    }
}
