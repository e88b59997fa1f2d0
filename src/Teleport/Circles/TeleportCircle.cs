/*
 * Component for circle objects that rebuilds its CircleInfo from the networked ZDO on every read,
 * through Info. It registers with TeleportApi while enabled. On Start it stores a missing owner
 * value, and it schedules a one-time lift for ancient circles. The static TrySell and TryRelease
 * run on the server, rewrite the ownership keys on the ZDO and tell TeleportApi when the circle is
 * loaded. Interaction either sends an activation request or opens the circle window. The hover
 * text counts the activated circles that can be reached from this one.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Teleport.Persistence;
using PRIRONOR.Teleport.Public;
using PRIRONOR.Teleport.Travel;
using UnityEngine;

namespace PRIRONOR.Teleport.Circles
{
    // Decision-free behavior for persistent circle prefabs. It caches no active
    // state: every check reads/asks the shared circle instance.
    public sealed class TeleportCircle : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Shared ZDO keys. OwnerKey holds a CircleOwner cast to int, and -1 means it has not been
        /// written yet. SaleOrderKey holds UTC ticks, and 0 means no sale.
        /// </summary>
        internal const string OwnerKey = "mt_circulo_dueno";
        internal const string SellerKey = "mt_circulo_vendedor";
        internal const string SaleOrderKey = "mt_circulo_venta_orden";
        internal const string FirstDiscovererKey = "mt_circulo_primer_descubridor";

        // Set once an ancient circle has been lifted onto the floor beneath it,
        // so the lift runs only one time per circle.
        private const string RaisedKey = "mt_circulo_elevado_v1";
        /// <summary>
        /// Layers that RiseAboveFloor's raycasts treat as floor.
        /// </summary>
        private static readonly int FloorMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece");

        // Marks ancient circles.
        public bool Ancient = false;

        private ZNetView _view;
        private WearNTear _wear;

        // The player recorded as the circle's first discoverer, or 0.
        public static long FirstDiscoverer(ZDO zdo)
        {
            return zdo == null ? 0L : zdo.GetLong(FirstDiscovererKey, 0L);
        }

        /// <summary>
        /// Null while the view is missing or invalid. Each read builds a new snapshot, so two reads
        /// can differ if the ZDO changed in between.
        /// </summary>
        public CircleInfo Info
        {
            get
            {
                return _view == null || !_view.IsValid()
                    ? null
                    : CircleWorldSnapshot.FromZdo(_view.GetZDO(), Ancient);
            }
        }

        /// <summary>
        /// Destroyed is attached to the WearNTear destroyed callback here and detached again in
        /// OnDestroy.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _wear = GetComponent<WearNTear>();
            if (_wear != null)
            {
                _wear.m_onDestroyed += Destroyed;
            }
        }

        /// <summary>
        /// The circle stays in TeleportApi's registry only while the component is enabled.
        /// </summary>
        private void OnEnable()
        {
            TeleportApi.Add(this);
        }

        private void OnDisable()
        {
            TeleportApi.Remove(this);
        }

        private void Start()
        {
            // Ancient circles keep their natural ground, except those that
            // belong to a sealed tower.
            if (Ancient && (_view == null || !_view.IsValid()
                || string.IsNullOrEmpty(_view.GetZDO().GetString("mt_circulo_sealed_tower",
                    string.Empty))))
            {
                NaturalGroundKeeper.Keep(gameObject, 9f);
            }
            // The lift is delayed by three seconds; RiseAboveFloor checks ownership and the raised
            // flag on its own.
            if (Ancient)
            {
                Invoke("RiseAboveFloor", 3f);
            }

            CircleInfo info = Info;
            if (info == null)
            {
                return;
            }

            // Only the ZDO owner writes the owner key, and only when it is still unset, so the
            // owner from the first snapshot is stored and later reads find it.
            if (_view.IsOwner() && _view.GetZDO().GetInt(OwnerKey, -1) < 0)
            {
                _view.GetZDO().Set(OwnerKey, (int)info.Owner);
            }

            // Existing discoveries predate the shared map cache.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && CircleDiscovery.IsActivated(localPlayer, info.Id))
            {
                CircleDiscovery.Remember(localPlayer, info);
            }
        }

        /// <summary>
        /// Runs only on the ZDO owner, and only once per circle. It raises the circle to the
        /// highest floor hit found less than one unit above it.
        /// </summary>
        private void RiseAboveFloor()
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }

            ZDO zdo = _view.GetZDO();
            if (zdo.GetBool(RaisedKey, false))
            {
                return;
            }

            Vector3 center = transform.position;
            float floorY = center.y;
            // Ray 0 is cast from the centre, and rays 1–4 are cast from points 1.2 units out at
            // quarter turns. Each starts 1.5 above and reaches 2 down, so it samples from 1.5
            // above to 0.5 below the centre.
            for (int ray = 0; ray < 5; ray++)
            {
                // Spread across the footprint so a partially supported circle
                // rises from the part that still has floor underneath.
                Vector3 start = center
                    + (ray == 0 ? Vector3.zero : Quaternion.Euler(0f, ray * 90f, 0f)
                        * Vector3.forward * 1.2f)
                    + Vector3.up * 1.5f;
                foreach (RaycastHit hit in Physics.RaycastAll(start, Vector3.down, 2f,
                    FloorMask, QueryTriggerInteraction.Ignore))
                {
                    // Colliders belonging to a circle never count as floor.
                    if (hit.collider.GetComponentInParent<TeleportCircle>() != null)
                    {
                        continue;
                    }

                    // floorY starts at the circle's own height, so a hit lower than the circle
                    // never moves it down. Only surfaces under the one-unit ceiling can raise it.
                    if (hit.point.y > floorY && hit.point.y < center.y + 1f)
                    {
                        floorY = hit.point.y;
                    }
                }
            }

            // Claimed once measured, so the circle never lifts again.
            zdo.Set(RaisedKey, true);
            // Differences under 0.03 units count as resting. Example: centre y 10 and best hit
            // 10.4 give 10.4 ≥ 10.03, so the circle moves to 10.42.
            if (floorY < center.y + 0.03f)
            {
                // Already resting on the floor.
                return;
            }

            // Writing the ZDO position as well lets other clients see the new height.
            transform.position = new Vector3(center.x, floorY + 0.02f, center.z);
            zdo.SetPosition(transform.position);
        }

        private void OnDestroy()
        {
            if (_wear != null)
            {
                _wear.m_onDestroyed -= Destroyed;
            }
        }

        /// <summary>
        /// Only neutral circles are removed from the local player's discoveries when destroyed.
        /// </summary>
        private void Destroyed()
        {
            CircleInfo info = Info;
            if (info != null && info.Owner == CircleOwner.Neutral
                && Player.m_localPlayer != null)
            {
                CircleDiscovery.Forget(Player.m_localPlayer, info.Id);
            }
        }

        /// <summary>
        /// Clients answer from the local discovery record, while the server checks the proof stored
        /// on the ZDO. A null player is checked as id 0.
        /// </summary>
        public bool ActivatedBy(Player player)
        {
            if (Info == null)
            {
                return false;
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return CircleDiscovery.IsActivated(player, Info.Id);
            }

            return CircleNetwork.HasProof(
                _view.GetZDO(),
                player != null ? player.GetPlayerID() : 0L);
        }

        // Asks the network to put this circle up for sale.
        public bool RequestSale(Player player)
        {
            return CircleNetwork.Sell(player, this);
        }

        // Server-side sale decision. Anything not free, unproven, out of range
        // or not allowed by the economy is left untouched and reported back as
        // a failure.
        internal static bool TrySell(ZDO zdo, long sellerId, Vector3 sellerPosition)
        {
            // Refuses on clients, for a zero seller, and for any prefab other than
            // "MT_CirculoAntiguo".
            if (zdo == null || sellerId == 0L || ZNet.instance == null
                || !ZNet.instance.IsServer()
                || zdo.GetPrefab() != StringExtensionMethods.GetStableHashCode("MT_CirculoAntiguo"))
            {
                return false;
            }

            CircleInfo info = CircleWorldSnapshot.FromZdo(zdo, true);
            // 64 is a squared distance, so the seller must be within 8 units of the circle.
            if (info == null || info.Owner != CircleOwner.Free
                || !CircleNetwork.HasProof(zdo, sellerId)
                || (sellerPosition - zdo.GetPosition()).sqrMagnitude > 64f
                || !TeleportApi.CanSell(sellerId, zdo))
            {
                return false;
            }

            // The sale makes the owner Guild, records the seller and stamps the sale time as UTC
            // ticks.
            zdo.Set(OwnerKey, (int)CircleOwner.Guild);
            zdo.Set(SellerKey, sellerId);
            zdo.Set(SaleOrderKey, DateTime.UtcNow.Ticks);

            // The ZDO changes even when the circle is not loaded; TeleportApi is told only when a
            // scene instance exists.
            GameObject instance = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(zdo.m_uid)
                : null;
            TeleportCircle circle = instance != null
                ? instance.GetComponent<TeleportCircle>()
                : null;
            if (circle != null)
            {
                TeleportApi.Changed(circle);
            }

            return true;
        }

        // Returns a sold circle to the free pool. Only the listed seller can
        // reverse its own sale.
        public static bool TryRelease(ZDO zdo, long sellerId)
        {
            // Uses the same guards as TrySell.
            if (zdo == null || sellerId == 0L || ZNet.instance == null
                || !ZNet.instance.IsServer()
                || zdo.GetPrefab() != StringExtensionMethods.GetStableHashCode("MT_CirculoAntiguo"))
            {
                return false;
            }

            CircleInfo info = CircleWorldSnapshot.FromZdo(zdo, true);
            if (info == null || info.Owner != CircleOwner.Guild
                || info.SellerId != sellerId)
            {
                return false;
            }

            // Clearing the seller and sale order to 0 puts the keys back in their unsold state.
            zdo.Set(OwnerKey, (int)CircleOwner.Free);
            zdo.Set(SellerKey, 0L);
            zdo.Set(SaleOrderKey, 0L);

            GameObject instance = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(zdo.m_uid)
                : null;
            TeleportCircle circle = instance != null
                ? instance.GetComponent<TeleportCircle>()
                : null;
            if (circle != null)
            {
                TeleportApi.Changed(circle);
            }

            return true;
        }

        /// <summary>
        /// Held presses and any user who is not the local player are ignored. If the circle is not
        /// activated yet, the result only tells whether the activation request was sent.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player) || player != Player.m_localPlayer
                || Info == null)
            {
                return false;
            }

            CircleInfo info = Info;
            if (!CircleDiscovery.IsActivated(player, info.Id))
            {
                if (CircleNetwork.Activate(player, this))
                {
                    return true;
                }

                Debug.LogWarning($"[MT.Teleport] Activation request not sent for {info.Id}.");
                return false;
            }

            CircleDiscovery.Remember(player, info);
            return UI.CircleWindow.Open(player, this, null);
        }

        /// <summary>
        /// Only teleport scrolls used by a player are handled here.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return user is Player player && Items.TeleportScroll.Is(item)
                && Items.TeleportScroll.Use(player, item);
        }

        public string GetHoverName()
        {
            return Localization.Tr.Get("tele_circulo_name");
        }

        public float GetHoverOffset()
        {
            return 2f;
        }

        /// <summary>
        /// The text is built from the name, an optional ownership line, a status line in colour and
        /// a use-key prompt.
        /// </summary>
        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            CircleInfo info = Info;
            string ownership = string.Empty;
            // An ownership line appears only when an economy exists and the circle is not Neutral.
            // Free uses one key, a sale by the local player uses another, and every other case
            // shows the guild key.
            if (info != null && TeleportApi.Economy != null
                && info.Owner != CircleOwner.Neutral)
            {
                ownership = "\n" + Localization.Tr.Get(info.Owner == CircleOwner.Free
                    ? "tele_dueno_libre"
                    : info.SellerId != 0L && player != null
                        && info.SellerId == player.GetPlayerID()
                        ? "tele_dueno_vendido_tuyo"
                        : "tele_dueno_gremio");
            }

            // The game's localizer, when present, turns $KEY_Use into the bound key.
            string use = "\n[<color=yellow><b>$KEY_Use</b></color>] ";
            if (global::Localization.instance != null)
            {
                use = global::Localization.instance.Localize(use);
            }

            // An inactive circle, or a missing player or info, shows the activation prompt instead
            // of a destination count.
            if (player == null || info == null || !ActivatedBy(player))
            {
                return GetHoverName() + ownership + "\n<color=#FF9900>"
                    + Localization.Tr.Get("tele_circulo_sin_activar") + "</color>"
                    + use + Localization.Tr.Get("tele_circulo_activar");
            }

            IReadOnlyList<CircleInfo> activated = TeleportApi.GetActivated(player);
            int destinations = 0;
            for (int index = 0; index < activated.Count; index++)
            {
                Vector3 d = activated[index].Position - transform.position;
                // 36 is a squared horizontal distance, so only circles at least 6 units away
                // count, and this circle itself never does. Example: an offset of (3, 4) gives 25,
                // which is not counted.
                if (d.x * d.x + d.z * d.z >= 36f)
                {
                    destinations++;
                }
            }

            return GetHoverName() + ownership + "\n<color=#00FFCC>"
                + destinations + " "
                + Localization.Tr.Get("tele_circulo_destinations_active") + "</color>"
                + use + Localization.Tr.Get("tele_circulo_open_menu");
        }
    }
}
