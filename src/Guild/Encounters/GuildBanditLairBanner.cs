/*
 * Runs a bandit lair placed in the world. On the ZDO owner only, the lair checks every few seconds
 * whether its warlord still exists. When the warlord is gone it records a conquest time, and later
 * it reoccupies the site with a warlord, any missing troops and a stocked chest once
 * GuildLairRules allows it. Occupation state, conquest time and the warlord and chest ids live in
 * the lair's ZDO, so they persist and follow ownership. Every client with a valid view separately
 * pins the lair on the local map when its player comes near. The warlord component speaks one
 * challenge to a nearby local player, and the static helper makes non-networked visual copies of
 * prefabs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Guild.Localization;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters
{
    public sealed class GuildBanditLairBanner : MonoBehaviour
    {
        /// <summary>
        /// Selects the layout, radius, troop count, treasure count and loot gold through
        /// GuildLairRules, and also which map pin label is shown.
        /// </summary>
        public GuildLairKind Kind;

        /// <summary>
        /// ZDO keys, hashed once from their strings. ConqueredKey holds the world time in seconds
        /// of the last conquest, and 0 means the lair has never been conquered.
        /// </summary>
        private static readonly int OccupiedKey = "mt_bandidos_ocupada".GetStableHashCode();
        private static readonly int ConqueredKey = "mt_bandidos_conquista".GetStableHashCode();
        /// <summary>
        /// Buffer passed to NpcNeighborhood.Gather by LivingTroops. It is static, so all lairs
        /// reuse one list instead of allocating one per count.
        /// </summary>
        private static readonly List<Character> TroopNearby = new List<Character>();

        private const float Every = 5f;
        private const float CountRadius = 35f;
        private const float ChestOffset = 1.8f;
        /// <summary>
        /// Distance within which the local player discovers the lair for the map pin.
        /// </summary>
        private const float SeenRadius = 45f;
        private const string WarlordKey = "mt_bandidos_caudillo";
        private const string ChestKey = "mt_bandidos_cofre";
        private const string ChestPrefab = "piece_chest_wood";
        /// <summary>
        /// Prefix of the per-player custom data key that marks a lair as already discovered.
        /// </summary>
        private const string SeenPrefix = "mt_guild_lair_seen.";

        private ZNetView _view;
        private float _next;
        /// <summary>
        /// Set once the player has come within SeenRadius, and stops MarkOnMap for the rest of this
        /// object's life.
        /// </summary>
        private bool _seen;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            // The first tick falls at a random moment 1 to 5 seconds after load, which spreads out
            // lairs that load together.
            _next = Time.time + UnityEngine.Random.Range(1f, Every);
            // Called with the lair radius plus a 3 m margin.
            Foundation.Public.World.NaturalGroundKeeper.Keep(gameObject, GuildLairRules.Radius(Kind) + 3f);
        }

        private void Start()
        {
            // Site generation runs only where this instance owns the ZDO and is the server.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The banner finds its own entry in the layout by prefab name and works back to the
            // site origin. It undoes the piece's stored rotation from this object's rotation, then
            // subtracts the stored offset, turned by that rotation, from this object's position.
            // Only the first matching piece is used.
            var pieces = GuildLairCustomLayout.Layout(Kind);
            var name = Utils.GetPrefabName(gameObject);
            for (var i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                if (p.Prefab != name) continue;
                var rot = transform.rotation * Quaternion.Inverse(new Quaternion(p.Rx, p.Ry, p.Rz, p.Rw));
                var pos = transform.position - rot * new Vector3(p.X, p.Y, p.Z);
                // The predicate matches doors, plus any stake_wall that
                // SiteEntranceRules.AtCircularOpening places on the opening of a circle of the
                // lair radius minus 2 m.
                Foundation.Public.World.GeneratedSiteUpgrade.Apply(_view, pos, rot, GuildLairRules.FootprintRadius(pieces, Kind), (obj, local) =>
                    obj.GetComponent<Door>() != null ||
                    (Utils.GetPrefabName(obj) == "stake_wall" &&
                     Foundation.Public.World.SiteEntranceRules.AtCircularOpening(local.x, local.z, GuildLairRules.Radius(Kind) - 2f, 2f)),
                    false, true);
                return;
            }
        }

        private void Update()
        {
            // Limits the rest of Update to once every Every seconds.
            if (Time.time < _next) return;
            _next = Time.time + Every;

            if (_view == null || !_view.IsValid()) return;
            // Map discovery runs on every client, before the owner check, because the pin and the
            // message are for the local player.
            MarkOnMap();

            // The occupation cycle below runs only on the ZDO owner, and only once all the game
            // managers it uses exist.
            if (!_view.IsOwner() || ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null || WorldGenerator.instance == null) return;

            var zdo = _view.GetZDO();
            var time = ZNet.instance.GetTimeSeconds();

            // An occupied lair stays occupied while the warlord's ZDO exists. Once it is gone the
            // conquest time is stored, clamped to at least 1 so it never reads back as the 0 that
            // means never conquered.
            if (zdo.GetBool(OccupiedKey, false))
            {
                if (WarlordAlive(zdo)) return;

                zdo.Set(OccupiedKey, false);
                zdo.Set(ConqueredKey, Math.Max(1L, (long)time));
                Debug.Log("[PRIRONOR.Guild] Bandit lair conquered at " + transform.position.ToString("0") + ".");
                return;
            }

            // A lair never conquered is occupied at once. Otherwise GuildLairRules.Reoccupy
            // decides from the elapsed time, the required days (which depend on whether the
            // calendar reports winter), the day length and whether anyone is within 60 m.
            var conqueredAt = zdo.GetLong(ConqueredKey, 0L);
            IWorldCalendarService calendar;
            var winter = PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetWorldCalendar(out calendar)
                && calendar.CurrentDate.Season == WorldSeason.Winter;

            if (conqueredAt == 0L || GuildLairRules.Reoccupy(time, conqueredAt, GuildLairRules.DaysToReoccupy(winter), DayLength, SomeoneNear()))
            {
                Occupy(zdo);
            }
        }

        private static float DayLength
        {
            // Falls back to 1800 seconds while EnvMan is not available.
            get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; }
        }

        private static bool WarlordAlive(ZDO zdo)
        {
            // The warlord counts as alive while a ZDO with the stored id exists; an unset id or a
            // destroyed warlord both give false.
            var uid = zdo.GetZDOID(WarlordKey);
            return !uid.IsNone() && ZDOMan.instance.GetZDO(uid) != null;
        }

        private bool SomeoneNear()
        {
            // 60 m squared, compared against squared distances so no square root is needed.
            const float range = 60f * 60f;

            var local = Player.m_localPlayer;
            if (local != null && (local.transform.position - transform.position).sqrMagnitude < range) return true;

            // Peers are tested by their reference positions, which covers players on other
            // machines.
            var peers = ZNet.instance.GetPeers();
            for (var i = 0; i < peers.Count; i++)
            {
                if (peers[i] != null && (peers[i].m_refPos - transform.position).sqrMagnitude < range) return true;
            }
            return false;
        }

        private void Occupy(ZDO zdo)
        {
            // The value from GuildEncounterPower.Near gates the spawn and scales gear and loot.
            var power = GuildEncounterPower.Near(transform.position);
            // When BanditEncounterRules rejects the power value nothing spawns, and the lair is
            // tried again on a later tick.
            if (!BanditEncounterRules.CanSpawn(power)) return;

            var biome = GuildBanditRules.BiomeRank((int)WorldGenerator.instance.GetBiome(transform.position));
            // Biomes that BiomeRank does not list are treated as rank 1.
            if (biome < 0) biome = 1;

            var troopCount = GuildLairRules.Troops(Kind);
            // Posts 0 to troopCount on the ring. The warlord takes post 0, troop i takes post i +
            // 1, and all are spaced by the same total.
            var count = troopCount + 1;
            var warlord = Spawn("MT_CaudilloBandido", 0, count);
            // If the warlord cannot be placed nothing is stored, and the whole occupation is tried
            // again next tick.
            if (warlord == null) return;

            GuildBandit.Setup(warlord, GuildLairRules.WarlordGearRank(biome), 3, ZDOID.None, power);
            zdo.Set(WarlordKey, warlord.GetComponent<ZNetView>().GetZDO().m_uid);

            // The loop starts at the number of living troops still homed here, so only missing
            // ones spawn. For example, 4 troops with 3 alive spawns only index 3, at post 4.
            for (var i = LivingTroops(); i < troopCount; i++)
            {
                var member = Spawn("MT_BarbaroNomada", i + 1, count);
                if (member == null) continue;

                GuildBandit.Setup(
                    member,
                    GuildBanditRules.MemberRank(biome, UnityEngine.Random.value),
                    GuildBanditRules.Level(false, UnityEngine.Random.value),
                    ZDOID.None,
                    power);
                // The squad role depends on the troop's index and the total troop count.
                var squad = member.GetComponent<GuildBanditSquad>();
                if (squad != null) squad.SetRole(GuildBanditSquadRules.MemberRole(i, troopCount));
            }

            // Chest stocking and the occupied flag come after spawning and do not depend on every
            // troop having been placed.
            FillChest(zdo, BanditEncounterRules.Rank(biome, power));
            zdo.Set(OccupiedKey, true);
            Debug.Log("[PRIRONOR.Guild] Bandit lair (" + Kind + ") occupied at " + transform.position.ToString("0") + ".");
        }

        /// <summary>
        /// Places a prefab at post index of total, turned by the lair's rotation and grounded by
        /// GuildBanditSpawner.Ground, with a random yaw. Returns null when the prefab is unknown or
        /// Ground refuses the point. The home is set to the lair center so LivingTroops can
        /// recognise the spawn later.
        /// </summary>
        private GameObject Spawn(string prefabName, int index, int total)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;

            float dx, dz;
            GuildLairRules.Post(index, total, out dx, out dz);
            var point = transform.position + transform.rotation * new Vector3(dx, 0f, dz);
            if (!GuildBanditSpawner.Ground(ref point)) return null;

            var spawned = UnityEngine.Object.Instantiate(
                prefab,
                point,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            GuildBandit.SetHome(spawned, transform.position);
            return spawned;
        }

        private int LivingTroops()
        {
            var center = transform.position;
            var living = 0;

            // Each gathered character is checked again against the exact radius. Only living
            // GuildBandit members that are not warlords, and whose home lies within 1 m of this
            // lair's center, are counted.
            NpcNeighborhood.Gather(center, CountRadius, TroopNearby);
            foreach (var character in TroopNearby)
            {
                if (character == null || character.IsDead()) continue;
                if ((character.transform.position - center).sqrMagnitude > CountRadius * CountRadius) continue;
                if (character.GetComponent<GuildBandit>() == null || character.GetComponent<GuildBanditWarlord>() != null) continue;
                if ((GuildBandit.HomeOf(character) - center).sqrMagnitude < 1f) living++;
            }
            return living;
        }

        private void FillChest(ZDO zdo, int biomeRank)
        {
            // The chest is found by its stored id. If it is missing, a new one is placed 1.8 m to
            // the lair's right and 0.2 m below the grounded point, and its id is stored only when
            // its view is valid.
            var existing = ZNetScene.instance.FindInstance(zdo.GetZDOID(ChestKey));
            if (existing == null)
            {
                var prefab = ZNetScene.instance.GetPrefab(ChestPrefab);
                var point = transform.position + transform.right * ChestOffset;
                if (prefab == null || !GuildBanditSpawner.Ground(ref point)) return;

                existing = UnityEngine.Object.Instantiate(prefab, point - Vector3.up * 0.2f, transform.rotation);
                var view = existing.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) zdo.Set(ChestKey, view.GetZDO().m_uid);
            }

            var container = existing.GetComponent<Container>();
            var inventory = container != null ? container.GetInventory() : null;
            // Loot goes only into an empty chest, so reoccupying a lair whose chest was not looted
            // adds nothing.
            if (inventory == null || inventory.NrOfItems() > 0 || ObjectDB.instance == null) return;

            // Coins scale with lair kind and rank; after that, Treasures(Kind) single items are
            // each rolled on their own.
            Put(inventory, "Coins", GuildLairRules.LootGold(Kind, biomeRank));
            for (var i = 0; i < GuildLairRules.Treasures(Kind); i++)
            {
                Put(inventory, GuildLairRules.Treasure(biomeRank, UnityEngine.Random.value), 1);
            }
        }

        private static void Put(Inventory inventory, string item, int amount)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            // Unknown item names and amounts of zero or less are skipped.
            if (prefab != null && amount > 0) inventory.AddItem(prefab, amount);
        }

        private void MarkOnMap()
        {
            var local = Player.m_localPlayer;
            // _seen stops repeat checks for this object, while the player's custom data keeps the
            // discovery for that character.
            if (_seen || local == null || Minimap.instance == null) return;
            if ((local.transform.position - transform.position).sqrMagnitude > SeenRadius * SeenRadius) return;

            _seen = true;
            // The key uses the rounded x and z in invariant culture. A lair at (1234.6, 40, -87.2)
            // gives the prefix followed by 1235_-87.
            var key = SeenPrefix
                + Mathf.RoundToInt(transform.position.x).ToString(CultureInfo.InvariantCulture)
                + "_"
                + Mathf.RoundToInt(transform.position.z).ToString(CultureInfo.InvariantCulture);
            if (local.m_customData.ContainsKey(key)) return;

            local.m_customData[key] = "1";
            // The pin label depends on whether the lair is a fort.
            Minimap.instance.AddPin(
                transform.position,
                Minimap.PinType.Icon3,
                Tr.Get(Kind == GuildLairKind.Fort ? "guild_lair_pin_fort" : "guild_lair_pin_camp"),
                true,
                false,
                0L,
                default(Splatform.PlatformUserID));
            local.Message(MessageHud.MessageType.Center, Tr.Get("guild_lair_found"));
        }
    }

    /// <summary>
    /// Once per second, until it has spoken, checks whether the local player is within 25 m. The
    /// first time they are, it shows one challenge line above the warlord. The flag belongs to the
    /// instance, so a reloaded warlord can speak again.
    /// </summary>
    public sealed class GuildBanditWarlord : MonoBehaviour
    {
        private const float Every = 1f;
        private const float ChallengeRadius = 25f;

        private Character _self;
        private float _next;
        private bool _challenged;

        private void Awake()
        {
            _self = GetComponent<Character>();
        }

        private string Speaker()
        {
            var band = GetComponent<GuildBandit>();
            // Uses the GuildBandit speaker name, built from the hover name, when that component
            // exists.
            return band != null ? band.SpeakerName(_self.GetHoverName()) : _self.GetHoverName();
        }

        private void Update()
        {
            if (_challenged || Time.time < _next) return;
            _next = Time.time + Every;

            var local = Player.m_localPlayer;
            if (_self == null || _self.IsDead() || local == null) return;
            if ((local.transform.position - transform.position).sqrMagnitude > ChallengeRadius * ChallengeRadius) return;

            _challenged = true;
            Chat.instance?.SetNpcText(
                gameObject,
                Vector3.up * 2.4f,
                30f,
                5f,
                Speaker(),
                Tr.Get("guild_warlord_say"),
                false);
        }
    }

    /// <summary>
    /// Makes a local-only visual copy of a networked prefab.
    /// </summary>
    internal static class GuildBanditLocalVfx
    {
        internal static GameObject Copy(GameObject prefab, Vector3 point)
        {
            // m_forceDisableInit is raised during Instantiate so the copy's ZNetView skips its
            // network setup. The finally block restores the previous value even if Instantiate
            // throws.
            var disable = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject copy;
            try
            {
                copy = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = disable;
            }

            // Every script except ZSFX is disabled and destroyed, which keeps sound playing.
            // Scripts are disabled first because Destroy only takes effect at the end of the
            // frame.
            var components = copy.GetComponentsInChildren<MonoBehaviour>(true);
            for (var i = 0; i < components.Length; i++)
            {
                if (components[i] is ZSFX) continue;
                components[i].enabled = false;
                UnityEngine.Object.Destroy(components[i]);
            }

            // Colliders are disabled and destroyed as well.
            var colliders = copy.GetComponentsInChildren<Collider>(true);
            for (var i = 0; i < colliders.Length; i++)
            {
                colliders[i].enabled = false;
                UnityEngine.Object.Destroy(colliders[i]);
            }
            return copy;
        }
    }
}
