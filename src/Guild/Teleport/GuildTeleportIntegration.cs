/*
 * Links guild outposts to teleport circles, covering the banner-based sale of a free ancient
 * circle, its release when the banner breaks, and guild travel fares. OnEnable registers the fare
 * economy, the sale check and the banner handler, subscribes to circle and banner events, and
 * patches and wires the release RPC. When a banner starts, TrySell asks the nearest circle for a
 * sale. AuthorizeSale then stores that banner's id on the circle. A later release request is
 * honoured only if it names that same banner id. On servers, PostFee posts each committed
 * non-scroll trip's fare to the ledger.
 */
namespace PRIRONOR.Guild.Teleport;

using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using PRIRONOR.Guild.Outposts;
using PRIRONOR.Guild.World;
using PRIRONOR.Teleport.Circles;
using PRIRONOR.Teleport.Public;
using PRIRONOR.Trade.Public;
using UnityEngine;

/// <summary>Consumes the public Guild and Teleport contracts.</summary>
[BepInPlugin(Guid, "MT Guild Teleport", Version)]
[BepInDependency("elriren.mt.teleport",
    Flags: BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("elriren.mt.guild", "0.4.17")]
public sealed class GuildTeleportIntegration : BaseUnityPlugin
{
    public const string Guid = "elriren.mt.guild.teleport";
    public const string Version = "0.1.5";
    /// <summary>
    /// Shared static buffer for sector queries; AuthorizeSale clears it before filling and again
    /// before returning, so it holds no ZDOs between calls.
    /// </summary>
    private static readonly List<ZDO> NearbyBanners = new();
    private static readonly SimulationDistance BannerSectors = new(1, 0);
    private static readonly int BannerPrefab = "MT_Guild_Outpost_Banner_v2"
        .GetStableHashCode();

    /// <summary>
    /// One fare economy instance lives for the component's lifetime and is re-registered on each
    /// enable.
    /// </summary>
    private readonly GuildTeleportEconomy _fare = new();
    private IDisposable _economy;
    private IDisposable _sales;
    private IDisposable _banner;
    private Harmony _harmony;

    /// <summary>The outpost settings and the outpost blueprint catalog, once.</summary>
    private void Awake()
    {
        // Awake runs once per component, so settings binding and catalog registration are not
        // repeated when the plugin is toggled.
        GuildOutpostSettings.Bind(Config);
        if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetWorldConstruction(out var construction))
            GuildOutpostBlueprints.RegisterCatalog(construction);
    }

    /// <summary>Deterministic Mods Control lifecycle.</summary>
    private void OnEnable()
    {
        _economy = TeleportApi.RegisterEconomy(_fare);
        _sales = TeleportApi.RegisterSaleAuthorization(AuthorizeSale);
        _banner = GuildCommerceApi.RegisterBannerHandler(TrySell);
        TeleportApi.CircleAdded += Attach;
        TeleportApi.ServerTravelCommitted += PostFee;
        GuildOutpostBanner.Started += BannerStarted;
        GuildOutpostBanner.Broken += BannerBroken;
        _harmony = new Harmony(Guid);
        PRIRONOR.Foundation.Public.Kernel.ModulePatches.Apply(_harmony, typeof(GuildTeleportIntegration).Assembly,
            "MT.Guild.Teleport");
        // Called here as well as from the ZNetScene patch, so a network that already exists gets
        // the release RPC.
        RegisterNetwork();
        // Circles loaded before the CircleAdded subscription never raise that event, so they are
        // attached by hand here.
        var loaded = TeleportApi.LoadedCircles;
        for (var index = 0; index < loaded.Count; ++index) Attach(loaded[index]);
    }

    /// <summary>Disables the integration.</summary>
    private void OnDisable()
    {
        TeleportApi.CircleAdded -= Attach;
        TeleportApi.ServerTravelCommitted -= PostFee;
        GuildOutpostBanner.Started -= BannerStarted;
        GuildOutpostBanner.Broken -= BannerBroken;
        // Unpatches and disposes in OnDisable, so a later OnEnable can register everything again.
        _harmony?.UnpatchSelf();
        _harmony = null;
        _economy?.Dispose(); _economy = null;
        _sales?.Dispose(); _sales = null;
        _banner?.Dispose(); _banner = null;
    }

    /// <summary>Attaches Guild behavior without giving Guild a TSE dependency.</summary>
    private static void Attach(TeleportCircle circle)
    {
        if (circle != null && circle.Ancient && circle.Info != null)
            GuildOutpostAttachment.Attach(circle.gameObject, new GuildCircleAdapter(circle));
    }

    /// <summary>Requires a nearby banner owned by the exact committed seller.</summary>
    private static bool AuthorizeSale(long sellerId, ZDO circle)
    {
        // Searches banner ZDOs in sectors around the circle's zone. The first banner with the v2
        // prefab, the same creator and a position within 8 units (squared 64) wins. For example, a
        // banner 6 units away (36) passes and one 9 units away (81) is skipped.
        if (sellerId == 0 || circle == null || ZDOMan.instance == null) return false;
        var position = circle.GetPosition();
        NearbyBanners.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), BannerSectors,
            NearbyBanners);
        for (var index = 0; index < NearbyBanners.Count; ++index)
        {
            var banner = NearbyBanners[index];
            if (banner == null || banner.GetPrefab() != BannerPrefab
                || banner.GetLong(ZDOVars.s_creator, 0) != sellerId
                || (banner.GetPosition() - position).sqrMagnitude > 8f * 8f) continue;
            // Records the matching banner on the circle ZDO; Release later requires this exact id.
            circle.Set(BannerKey, banner.m_uid);
            NearbyBanners.Clear();
            return true;
        }
        NearbyBanners.Clear();
        return false;
    }

    /// <summary>Accepts the authenticated local player only after real addition.</summary>
    private static bool TrySell(Player player, GuildOutpostBanner banner)
    {
        var piece = banner != null ? banner.GetComponent<Piece>() : null;
        // Only the banner's creator can sell. The circle must be within 8 units of the banner,
        // ancient, owned by Free and activated by that player, and the result is whatever
        // RequestSale reports.
        if (player == null || piece == null || piece.GetCreator() != player.GetPlayerID()) return false;
        var circle = TeleportApi.FindNearest(banner.transform.position, 8f);
        if (circle?.Info == null || !circle.Ancient
            || circle.Info.Owner != CircleOwner.Free || !circle.ActivatedBy(player)) return false;
        return circle.RequestSale(player);
    }

    /// <summary>Automates the safest supported start while retaining Guild's command.</summary>
    private static void BannerStarted(GuildOutpostBanner banner)
    {
        var player = Player.m_localPlayer;
        if (!GuildServiceAccess.IsRegistered(player)) return;
        var view = banner != null ? banner.GetComponent<ZNetView>() : null;
        var piece = banner != null ? banner.GetComponent<Piece>() : null;
        // Runs only on the banner's owning client, only for its creator, and only once per banner.
        if (player == null || view == null || !view.IsValid() || !view.IsOwner()
            || piece == null || piece.GetCreator() != player.GetPlayerID()
            || view.GetZDO().GetBool("mt_est_circulo", false)) return;
        // The flag is set before the sale attempt, so a failed sale is not retried automatically
        // on a later start.
        view.GetZDO().Set("mt_est_circulo", true);
        TrySell(player, banner);
    }

    /// <summary>Routes release of an abandoned banner through an authenticated server.</summary>
    private static void BannerBroken(GuildOutpostBanner banner)
    {
        var view = banner != null ? banner.GetComponent<ZNetView>() : null;
        var piece = banner != null ? banner.GetComponent<Piece>() : null;
        // A creator id of 0 means nobody can be credited, so nothing is sent.
        if (view == null || !view.IsValid() || !view.IsOwner() || piece == null
            || piece.GetCreator() == 0 || ZNet.instance == null) return;
        var circle = TeleportApi.FindNearest(banner.transform.position, 8f);
        var circleView = circle != null ? circle.GetComponent<ZNetView>() : null;
        if (circleView == null || !circleView.IsValid()) return;
        // Payload order is world UID, creator id, circle ZDOID, banner ZDOID; Release reads it
        // back in exactly this order.
        var package = new ZPackage();
        package.Write(ZNet.instance.GetWorldUID());
        package.Write(piece.GetCreator());
        package.Write(circleView.GetZDO().m_uid);
        package.Write(view.GetZDO().m_uid);
        RegisterNetwork();
        // On a server the call is local, so the read position is rewound and Release runs with the
        // server's own UID, which it accepts without a peer lookup.
        if (ZNet.instance.IsServer())
        {
            package.SetPos(0);
            Release(ZNet.GetUID(), package);
        }
        else ReleaseRouter?.InvokeRoutedRPC("MT_GuildCircleRelease_v2", package);
    }

    /// <summary>Command router is created/registered with Valheim's own RPC pattern.</summary>
    private static ZRoutedRpc ReleaseRouter;
    private const string ReleaseRpc = "MT_GuildCircleRelease_v2";
    private const string BannerKey = "mt_circulo_banner_v2";

    internal static void RegisterNetwork()
    {
        // Registers once per ZRoutedRpc instance. A new instance, such as after joining another
        // session, gets the handler registered again.
        if (ZRoutedRpc.instance == null || ReleaseRouter == ZRoutedRpc.instance) return;
        ReleaseRouter = ZRoutedRpc.instance;
        ReleaseRouter.Register<ZPackage>(ReleaseRpc, Release);
    }

    /// <summary>Server receives a building removal and returns the circle to base.</summary>
    private static void Release(long sender, ZPackage message)
    {
        // Messages over 128 bytes are dropped before parsing; the four fields fit well under that.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || message == null
            || message.Size() > 128) return;
        try
        {
            if (message.ReadLong() != ZNet.instance.GetWorldUID()) return;
            var playerId = message.ReadLong();
            var circleId = message.ReadZDOID();
            var bannerId = message.ReadZDOID();
            // A remote sender is accepted only if its character ZDO carries the same player id as
            // the payload. The circle must also still point at the named banner.
            var authorized = sender == ZNet.GetUID();
            var peer = authorized ? null : ZNet.instance.GetPeer(sender);
            var player = peer != null ? ZDOMan.instance?.GetZDO(peer.m_characterID) : null;
            if (!authorized)
                authorized = player != null
                    && player.GetLong(ZDOVars.s_playerID, 0) == playerId;
            if (!authorized) return;
            var circle = ZDOMan.instance?.GetZDO(circleId);
            if (circle == null
                || circle.GetZDOID(BannerKey) != bannerId) return;
            TeleportCircle.TryRelease(circle, playerId);
        }
        catch (Exception caught)
        {
            // Parse and release failures are logged by exception type only and never propagate
            // into the RPC dispatcher.
            UnityEngine.Debug.LogWarning(
                "MT Guild circle release: " + caught.GetType().Name);
        }
    }

    /// <summary>Posts the guild travel fare to the ledger after a committed trip.</summary>
    private void PostFee(long playerId, Vector3 position, CircleInfo destination,
        string receipt, bool scroll)
    {
        // Scroll travel and client-side commits never post a fare.
        if (scroll || ZNet.instance == null || !ZNet.instance.IsServer()
            || playerId == 0 || destination == null) return;
        var amount = GuildOutpostRules.TravelFare(
            destination.Owner == CircleOwner.Guild, destination.SellerId, playerId,
            GuildOutpostSettings.Fare);
        if (amount == 0) return;
        // The circle is located from the destination id's second and third colon-separated fields.
        // For example, "x:123:45" gives ZDOID(123, 45), and any other shape skips the posting.
        var parts = destination.Id.Split(':');
        if (parts.Length != 3
            || !long.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var high)
            || !uint.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var low)) return;
        var circle = ZDOMan.instance?.GetZDO(new ZDOID(high, low));
        long day;
        // Day is 0 when no world calendar is available.
        day = PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetWorldCalendar(
            out var calendar) ? calendar.CurrentDate.Day : 0;
        var result = GuildOutpostController.PostTravelFee(circle,
            new GuildCircleAdapter(destination), receipt, day,
            amount);
        // AlreadyPosted counts as success, so a repeated commit with the same receipt is not
        // logged.
        if (result != GuildOutpostFeeResult.Posted
            && result != GuildOutpostFeeResult.AlreadyPosted)
        {
            base.Logger.LogWarning("Travel fare ledger rejected " + result);
        }
    }
}

/// <summary>Keeps all shared ZDO RPC definitions registered in every network.</summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class GuildCircleNetworkRegistration
{
    /// <summary>Registers after the scene has created Valheim's common RPC routes.</summary>
    private static void Postfix() => GuildTeleportIntegration.RegisterNetwork();
}
