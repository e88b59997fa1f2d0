/*
 * Runs a bounty hunt for the local player, from the first clue to the spawned outlaw camp.
 * Starting a hunt picks a far camp point in the bounty's biome and stores it in the player's
 * custom data under a key per world. It also pins a point shifted up to 120 units from the camp on
 * the map. Tick acts once a second: it watches the distance to the stored camp and gives a smoke
 * hint. When the player is close and the nearby power allows, it builds the camp and marks the
 * site spawned so it is built once. Ending the hunt removes the pin and the stored site.
 */
using System;
using System.Globalization;
using PRIRONOR.Guild.Encounters;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Shared.Progression;
using UnityEngine;

namespace PRIRONOR.Guild.Missions.Bounties
{
    internal static class GuildBountyHunt
    {
        /// <summary>
        /// Falls back to "0" when no network object exists, so all such sessions share one site
        /// key.
        /// </summary>
        private static string World { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0"; } }
        private const string SiteKey = "mt_guild_bounty_site.";
        /// <summary>
        /// Game time before which Tick does nothing; a single value shared by every call, since
        /// only the local player is handled.
        /// </summary>
        private static float _next;
        /// <summary>
        /// One-shot message flags; StartHunt clears both so a new hunt announces again.
        /// </summary>
        private static bool _smokeSaid;
        private static bool _powerWarningSaid;

        internal static GuildBountySite Site(Player player)
        {
            string text;
            // No player, no custom data or no stored entry all read as no hunt.
            return player != null && player.m_customData != null && player.m_customData.TryGetValue(SiteKey + World, out text) ? GuildBountyHuntRules.Read(text) : null;
        }

        private static void Save(Player player, GuildBountySite site)
        {
            // Passing null removes the entry, which is how a hunt is cleared.
            if (site == null) player.m_customData.Remove(SiteKey + World);
            else player.m_customData[SiteKey + World] = GuildBountyHuntRules.Write(site);
        }

        internal static bool StartHunt(Player player, GuildBountyDefinition def, out string message)
        {
            message = string.Empty;
            // Power is checked up front against the player alone; Tick checks again against the
            // power near the camp before spawning.
            if (!BanditEncounterRules.CanSpawn(GuildEncounterPower.Own(player))) { message = Tr.Get("guild_bounty_power_required"); return false; }
            UnityEngine.Vector3 camp;
            if (!FindCamp(player.transform.position, GuildBountyHuntRules.BiomeName(def.BiomeNameKey), out camp)) { message = Tr.Get("guild_bounty_no_clues"); return false; }
            // The pin is offset by up to 120 units so the map shows the area rather than the exact
            // camp, while X and Z keep the true spot.
            var drift = UnityEngine.Random.insideUnitCircle * 120f;
            var site = new GuildBountySite { BountyId = def.Id, X = camp.x, Z = camp.z, PinX = camp.x + drift.x, PinZ = camp.z + drift.y };
            Save(player, site);
            _smokeSaid = false; _powerWarningSaid = false;
            AddPin(def, site);
            message = string.Format(CultureInfo.InvariantCulture, Tr.Get("guild_bounty_clues"), Tr.Get(def.NameKey), Tr.Get(def.BiomeNameKey));
            return true;
        }
        internal static void ShowOnMap(Player player)
        {
            var site = Site(player);
            if (site != null && Minimap.instance != null) Minimap.instance.ShowPointOnMap(new Vector3(site.PinX, 0f, site.PinZ));
        }
        internal static void EndHunt(Player player)
        {
            var site = Site(player);
            // The pin is removed at the stored pin point, not the camp, since that is where AddPin
            // placed it.
            if (site != null && Minimap.instance != null) Minimap.instance.RemovePin(new Vector3(site.PinX, 0f, site.PinZ), 1f);
            Save(player, null);
        }

        private static void AddPin(GuildBountyDefinition def, GuildBountySite site)
        {
            if (Minimap.instance == null) return;
            Minimap.instance.AddPin(new Vector3(site.PinX, 0f, site.PinZ), Minimap.PinType.Icon3, string.Format(CultureInfo.InvariantCulture, Tr.Get("guild_bounty_pin"), Tr.Get(def.NameKey), def.GoldReward), true, false, 0L, default(Splatform.PlatformUserID));
        }

        internal static void Tick(Player player)
        {
            // Runs at most once per second of game time, and only for the living local player.
            if (player == null || player != Player.m_localPlayer || player.IsDead() || Time.time < _next) return;
            _next = Time.time + 1f;
            var site = Site(player);
            if (site == null || site.Spawned) return;
            GuildBountyDefinition def = GuildBountyManager.GetBountyById(site.BountyId);
            // A site whose bounty is gone or is no longer the active one is dropped, so a stale
            // hunt cannot spawn a camp.
            if (def == null || GuildBountyManager.GetActiveBountyId(player) != def.Id) { Save(player, null); return; }

            Vector3 camp = new Vector3(site.X, 0f, site.Z);
            Vector3 gap = player.transform.position - camp; gap.y = 0f;
            // Distances are compared squared on the ground plane. The smoke hint comes once within
            // 160 units; the camp check runs only within 90.
            if (!_smokeSaid && gap.sqrMagnitude < 160f * 160f)
            { _smokeSaid = true; player.Message(MessageHud.MessageType.Center, Tr.Get("guild_bounty_smoke")); }
            if (gap.sqrMagnitude > 90f * 90f) return;
            if (!BanditEncounterRules.CanSpawn(GuildEncounterPower.Near(camp))) {
                // Announce once per approach: spawn is checked every second it stays silent.
                if (!_powerWarningSaid) player.Message(MessageHud.MessageType.Center, Tr.Get("guild_bounty_party_power_required"));
                _powerWarningSaid = true; return;
            }
            _powerWarningSaid = false;
            // If building fails, the site stays unspawned and the next tick retries.
            if (!BuildCamp(def, camp)) return;
            site.Spawned = true;
            Save(player, site);
        }

        /// <summary>
        /// Returns false without marking anything so Tick can try again later; on success it spawns
        /// one boss and its escorts in a ring around a fire pit.
        /// </summary>
        private static bool BuildCamp(GuildBountyDefinition def, Vector3 camp)
        {
            float power = GuildEncounterPower.Near(camp);
            if (!BanditEncounterRules.CanSpawn(power)) return false;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || !GuildBanditSpawner.Ground(ref camp)) return false;
            GameObject boss = scene.GetPrefab(def.PrefabName), fire = scene.GetPrefab("fire_pit");
            if (boss == null) return false;
            if (fire != null) GameObject.Instantiate(fire, camp - Vector3.up * 0.2f, Quaternion.identity);
            int escorts = GuildBountyHuntRules.Escorts(def.RequiredRank, UnityEngine.Random.value);
            GuildBountyEscort kind = GuildBountyHuntRules.EscortKind(def.RequiredRank, UnityEngine.Random.value);
            // Where the nearby power caps ranks below 2, renegade escorts are swapped for
            // barbarians.
            if (BanditEncounterRules.MaximumRank(power) < 2) kind = GuildBountyEscort.Barbarians;
            string prefab = kind == GuildBountyEscort.Renegades ? "MT_AventureroRenegado" : "MT_BarbaroNomada";
            int bountyTier = Math.Max(0, Math.Min(5, def.RequiredRank));
            // i counts the boss plus the escorts, and n 0 is the boss, placed on the ring like the
            // others. With 3 escorts, 4 spots are spread around a ring of radius 3.
            for (int i = escorts + 1, n = 0; n < i; n++) {
                float x, z; GuildBanditRules.RingSpot(n, i, 3f, out x, out z);
                Vector3 spot = camp + new Vector3(x, 0f, z); GuildBanditSpawner.Ground(ref spot);
                GameObject prefabToSpawn = n == 0 ? boss : scene.GetPrefab(prefab);
                if (prefabToSpawn == null) continue;
                // The small forward offset keeps the look direction non-zero if a spot lands on
                // the camp centre.
                GameObject body = GameObject.Instantiate(prefabToSpawn, spot, Quaternion.LookRotation(camp - spot + Vector3.forward * 0.01f));
                // Only escorts get a rank and level here; the boss keeps its prefab stats. Every
                // body gets the camp as its home.
                if (n > 0) GuildBandit.Setup(body, kind == GuildBountyEscort.Renegades ? GuildBanditRules.RenegadeRank(bountyTier, UnityEngine.Random.value) : GuildBanditRules.MemberRank(bountyTier, UnityEngine.Random.value), GuildBanditRules.Level(false, UnityEngine.Random.value), ZDOID.None, power);
                GuildBandit.SetHome(body, camp, camp);
            }
            Debug.Log("[PRIRONOR.Guild] Outlaw camp of " + def.Id + " with " + escorts + " " + kind + " at " + camp.ToString("0") + ".");
            return true;
        }

        /// <summary>
        /// Samples random points 400 to 1500 units away, then 400 to 3000, with 300 tries per pass.
        /// It takes the first point above water, in the wanted biome, in a median area and outside
        /// no-build locations.
        /// </summary>
        private static bool FindCamp(Vector3 from, string biomeName, out Vector3 camp)
        {
            camp = Vector3.zero;
            WorldGenerator generator = WorldGenerator.instance; ZoneSystem zones = ZoneSystem.instance;
            if (generator == null || zones == null) return false;
            Heightmap.Biome biome;
            // A name that is not a biome becomes None, and None lets any biome pass the check
            // below.
            try { biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), biomeName); } catch { biome = Heightmap.Biome.None; }
            for (int w = 0; w < 2; w++)
            {
                float farthest = w == 0 ? 1500f : 3000f;
                for (int n = 0; n < 300; n++)
                {
                    var dir = UnityEngine.Random.insideUnitCircle.normalized;
                    float d = UnityEngine.Random.Range(400f, farthest);
                    Vector3 p = new Vector3(from.x + dir.x * d, 0f, from.z + dir.y * d);
                    float h = generator.GetHeight(p.x, p.z);
                    // Rejects points less than 2 units above the water level.
                    if (h < zones.m_waterLevel + 2f) continue;
                    if (biome != Heightmap.Biome.None && generator.GetBiome(p.x, p.z, 0.02f, false) != biome) continue;
                    p.y = h;
                    if (generator.GetBiomeArea(p) == Heightmap.BiomeArea.Median && !Location.IsInsideNoBuildLocation(p))
                    { camp = p; return true; }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Stored hunt state: X and Z are the real camp, PinX and PinZ the shown pin, and Spawned stops
    /// a second camp from being built.
    /// </summary>
    public sealed class GuildBountySite
    {
        public float X;
        public float Z;
        public float PinX;
        public float PinZ;
        public bool Spawned;
        public string BountyId = string.Empty;
    }
}
