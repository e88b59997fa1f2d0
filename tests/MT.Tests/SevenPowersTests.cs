/*
 * Integration tests drive the MT assembly's Seven Powers features on a live game host, through
 * console commands, interactions, logged messages and reflection. All tests share one host through
 * the "host" collection. The constructor therefore snapshots the world's global keys, the local
 * player's custom data and the map pins, and Dispose restores them and destroys everything a test
 * spawned. Private members of MT are reached by name through T, Get and Toggle. Toggle zeroes a
 * timed behaviour's timer so its next update runs at once. A typical test spawns a prefab,
 * disables its AI, runs "interact"/"click"/"wait" steps, then asserts on log text, ZDO values or
 * ranking claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Ranking;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Seven Powers: the ranking, the power creatures, the monument, duels, recruiting, trade and the bridges.</summary>
    [Collection("host")]
    public sealed class SevenPowersTests : IDisposable
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so private timers, static
        /// config entries and private methods of MT types can be read, written or invoked.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Loaded once for the whole test class; T resolves every type name against this assembly.
        /// </summary>
        private static readonly Assembly Mt = Assembly.Load("MT");
        private readonly HostFixture _f;
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Global keys present before the test; Dispose removes any key added after this snapshot,
        /// such as seat claims and "appeared" flags, so they don't carry into the next test.
        /// </summary>
        private readonly List<string> _keys;
        /// <summary>
        /// A copy, not a reference, so the test's own writes to m_customData can't change what
        /// Dispose puts back.
        /// </summary>
        private readonly Dictionary<string, string> _data;

        public SevenPowersTests(HostFixture fixture)
        {
            _f = fixture;
            // The fixture is reset first, so every snapshot below records the state after the
            // reset.
            _f.Reset();
            _keys = ZoneSystem.instance.GetGlobalKeys();
            _data = new Dictionary<string, string>(Me.m_customData);
            // ToList copies the pins, so pins the test adds can be told apart from them and
            // removed later.
            _pins = Minimap.instance.m_pins.ToList();
            // FindObjectsOfType returns only active objects; indexing [0] throws if no
            // MonumentMapPins behaviour is running, which fails the test before it starts.
            _discovery = (Behaviour)UnityEngine.Object.FindObjectsOfType(T("Monument.MonumentMapPins"))[0];
            _discovery.enabled = false; // a monument's discovery pin would stand in other parts' map tests
        }

        private readonly List<Minimap.PinData> _pins;
        private readonly Behaviour _discovery;

        public void Dispose()
        {
            // Unity's bool conversion skips objects a test has already destroyed itself, such as
            // the Kalman in the badge test.
            foreach (GameObject go in _spawned) if (go) ZNetScene.instance.Destroy(go);
            // Except against the snapshot picks out only the keys added during the test.
            foreach (string key in ZoneSystem.instance.GetGlobalKeys().Except(_keys)) ZoneSystem.instance.RemoveGlobalKey(key);
            Me.m_customData.Clear();
            // Clearing first and then copying the snapshot back drops added entries and restores
            // changed ones.
            foreach (var pair in _data) Me.m_customData[pair.Key] = pair.Value;
            // Empties the inventory, so the coins given for scouting don't reach the next test.
            Me.GetInventory().RemoveAll();
            // Removes only pins absent from the snapshot, such as clue pins and the Orsted pin.
            Minimap.instance.m_pins.RemoveAll(pin => !_pins.Contains(pin));
            Toggle("Kernel.PowerRecognition", "_nextSeat", true); // the player's seat is read again, or NPCs would still bow to a seat taken back
            // One short wait gives the re-enabled recognition behaviour a frame to read the seat
            // again before the discovery pins run.
            _f.Run("wait 0.1");
            _discovery.enabled = true;
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// GetType is called with throwOnError true, so a type name that doesn't resolve throws
        /// here instead of returning null.
        /// </summary>
        private static Type T(string name) => Mt.GetType("PRIRONOR.SevenPowers." + name, true);

        /// <summary>
        /// A static property is tried first and a static field second; because ?? acts on the
        /// value, a property that returns null also falls through to the field lookup, and a name
        /// that is neither ends in a NullReferenceException.
        /// </summary>
        private static object Get(Type type, string member) =>
            (object)type.GetProperty(member, Any)?.GetValue(null) ?? type.GetField(member, Any).GetValue(null);

        /// <summary>
        /// Places the prefab `ahead` metres along the player's facing, records it for cleanup in
        /// Dispose, and waits briefly so its components initialise before the test uses it.
        /// </summary>
        private GameObject Spawn(string prefab, float ahead = 3f)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Me.transform.position + Me.transform.forward * ahead, Quaternion.identity);
            _spawned.Add(go);
            _f.Run("wait 0.1");
            return go;
        }

        private static void Kill(Character victim)
        {
            // Hits of 1000 blunt are repeated until the victim dies, so the death doesn't depend
            // on its health; the cap of 200 keeps a victim that can't die from hanging the test.
            // Making the player the attacker credits the kill to them.
            for (int i = 0; i < 200 && !victim.IsDead(); i++)
            {
                var hit = new HitData { m_point = victim.transform.position };
                hit.m_damage.m_blunt = 1000f;
                hit.SetAttacker(Me);
                victim.Damage(hit);
            }
        }

        [Fact]
        public void Potencias_prints_the_seven_seats()
        {
            string output = _f.Run("potencias");
            // Checks "#1 " through "#7 "; the trailing space keeps a rank from matching the start
            // of a longer number.
            for (int rank = 1; rank <= 7; rank++) Assert.Contains("#" + rank + " ", output);
        }

        [Fact]
        public void Orsted_debug_command_toggles_his_decision_log()
        {
            // A public static flag; the test flips it twice so the value is the same afterwards.
            FieldInfo flag = T("Orsted.OrstedBrain").GetField("DebugDecisions");
            bool before = (bool)flag.GetValue(null);
            // "devcommands" is run first so that mt_orsted_debug is accepted.
            _f.Run("devcommands", "mt_orsted_debug");
            Assert.NotEqual(before, (bool)flag.GetValue(null));
            _f.Run("mt_orsted_debug");
            Assert.Equal(before, (bool)flag.GetValue(null));
        }

        [Fact]
        public void The_seven_power_creatures_are_registered_with_their_masters()
        {
            for (int rank = 1; rank <= 7; rank++)
            {
                // PrefabForRank maps each rank 1–7 to a prefab name; each prefab must exist in
                // ZNetScene and carry a "…Master" component or OrstedBrain.
                GameObject prefab = ZNetScene.instance.GetPrefab(PowerRankingRules.PrefabForRank(rank));
                Assert.NotNull(prefab);
                Assert.Contains(prefab.GetComponents<MonoBehaviour>(), c => c.GetType().Name.EndsWith("Master") || c.GetType().Name == "OrstedBrain");
            }
        }

        [Fact]
        public void A_spawned_monument_opens_its_window_on_interact()
        {
            Spawn("MT_MonumentoPotencias_Mundo");
            string screen = _f.Run("interact MT_MonumentoPotencias", "screen");
            Assert.Matches(@"screen: Find \(\d+ coins\)", screen);
            Assert.Contains("title_7", screen);
            // Closes the monument window so it doesn't stay open into the next test.
            _f.Run("click monument_close_button", "wait 0.1");
        }

        [Fact]
        public void A_power_is_challenged_defeated_and_its_seat_claimed()
        {
            GameObject kalman = Spawn("MT_Kalman");
            kalman.GetComponent<MonsterAI>().enabled = false; // he would kill a player without food in one blow
            // The first use only warns; the second use confirms and starts the duel.
            Assert.Contains("[Message Center] Ask again to fight kalman_name to the death.", _f.Run("interact MT_Kalman"));
            Assert.Contains("[Message Center] A duel to the death with kalman_name begins.", _f.Run("interact MT_Kalman", "wait 0.1"));
            Kill(kalman.GetComponent<Character>());
            // Gives the death handling time to write the seat claim before it is read.
            _f.Run("wait 0.5");
            // Kalman's seat is 7, the lowest, so defeating him writes the claim for rank 7.
            Assert.True(PowerRanking.TryReadClaim(7, out string holder, out _));
            Assert.Equal(Me.GetHoverName(), holder);
            Assert.Contains(Me.GetHoverName(), _f.Run("potencias"));
        }

        private GameObject DefeatedKalman()
        {
            GameObject kalman = Spawn("MT_Kalman");
            kalman.GetComponent<MonsterAI>().enabled = false;
            // Setting the ZDO flag directly marks him as defeated without fighting a duel.
            kalman.GetComponent<ZNetView>().GetZDO().Set("mt_kalman_vencido", true);
            return kalman;
        }

        [Fact]
        public void A_defeated_power_follows_its_challenger_on_use_then_takes_orders_in_conversation()
        {
            GameObject kalman = DefeatedKalman();
            ZDO zdo = kalman.GetComponent<ZNetView>().GetZDO();
            // Once defeated, use makes him follow; the ZDO then stores order 1 and the leader's
            // player ID.
            Assert.Contains("[Message Center] kalman_name follows you.", _f.Run("interact MT_Kalman", "wait 0.1"));
            Assert.Equal(1, zdo.GetInt("mt_kalman_orden"));
            Assert.Equal(Me.GetPlayerID(), zdo.GetLong("mt_kalman_leader_player_id"));
            // Recruited, he is a companion on the players' side: Use opens the conversation with his orders.
            Assert.Contains("screen: order_guard", _f.Run("interact MT_Kalman", "wait 0.1", "click Orders", "wait 0.1", "screen"));
        }

        /// <summary>
        /// Reads a named string member of SevenPowersConfig through Get; the tests set the returned
        /// names as global keys to meet a power's boss requirement.
        /// </summary>
        private static string Key(string member) => (string)Get(T("Kernel.SevenPowersConfig"), member);

        /// <summary>Switches a timed world behaviour on (due at once) or off.</summary>
        private static void Toggle(string behaviour, string timer, bool on)
        {
            // Passing true includes inactive objects, so a disabled behaviour can still be found
            // and switched on; First throws if none of that exact type exists.
            MonoBehaviour runner = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true).First(b => b.GetType() == T(behaviour));
            runner.enabled = on;
            // A zero timer makes the behaviour due on its next update, whether it is being
            // switched on or off.
            runner.GetType().GetField(timer, Any).SetValue(runner, 0f);
        }

        [Fact]
        public void The_placer_raises_a_monument_at_a_cell_site_near_the_player()
        {
            // The world UID seeds MonolithRules, so cell points and monolith presence are fixed
            // per world.
            long world = ZNet.instance.GetWorldUID();
            // A cell whose monolith point lies in a biome of the monuments (the world's biomes are rings about the start).
            int cx = Enumerable.Range(-3, 7).First(c =>
            {
                PRIRONOR.SevenPowers.Monument.MonolithRules.CellPoint(world, c, 0, out float px, out float pz);
                return PRIRONOR.SevenPowers.Monument.MonolithRules.HasMonolith(world, c, 0)
                    && (WorldGenerator.instance.GetBiome(new Vector3(px, 0f, pz)) & PRIRONOR.SevenPowers.Monument.MonolithPlacer.Biomes) != 0;
            });
            PRIRONOR.SevenPowers.Monument.MonolithRules.CellPoint(world, cx, 0, out float x, out float z);
            // The player moves to the cell point at the fixture's home height.
            Me.transform.position = new Vector3(x, _f.Home.y, z);
            // Enabled for a single short wait and then disabled, so the placer runs once.
            Toggle("Monument.MonolithPlacer", "_next", true);
            _f.Run("wait 0.1");
            Toggle("Monument.MonolithPlacer", "_next", false);
            // Single requires exactly one world monument to be loaded after placement.
            var monument = PRIRONOR.SevenPowers.Monument.PowersMonument.Loaded.Single(m => m.IsWorldMonument);
            _spawned.Add(monument.gameObject);
            Assert.True(Vector3.Distance(monument.transform.position, Me.transform.position) < 40f);
            // The placed cell is marked by its global key.
            Assert.True(ZoneSystem.instance.GetGlobalKey(PRIRONOR.SevenPowers.Monument.MonolithRules.CellKey(cx, 0)));
        }

        [Fact]
        public void The_monument_scouts_the_current_power_for_coins_and_pins_it()
        {
            ZoneSystem.instance.SetGlobalKey(Key("KalmanRequiredBoss"));
            // Spawned 12 m ahead, so the monument spawned next, at the default 3 m, stands apart
            // from him.
            Spawn("MT_Kalman", 12f).GetComponent<MonsterAI>().enabled = false;
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 100);
            Spawn("MT_MonumentoPotencias_Mundo");
            // "Find ( #2" is the label of the scouting button for rank 2.
            string log = _f.Run("interact MT_MonumentoPotencias", "click Find ( #2", "wait 0.5");
            Assert.Matches(@"\[Message Center\] \S+ is (about \d+ m \S+ of the stone, in|somewhere in) \S+\.", log);
            // The player starts with 100 coins and 25 remain, so one scouting costs 75.
            Assert.Equal(25, Me.GetInventory().CountItems("$item_coins"));
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name.StartsWith("Clue: "));
        }

        [Fact]
        public void Scouting_an_absent_power_places_it_in_its_biome_at_least_600_m_away()
        {
            ZoneSystem.instance.SetGlobalKey(Key("KalmanRequiredBoss"));
            // ToList is taken before destroying so the character collection isn't changed while
            // being enumerated; with no Kalman left, the scout must place him.
            foreach (Character old in Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Kalman")).ToList()) ZNetScene.instance.Destroy(old.gameObject);
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 100);
            Spawn("MT_MonumentoPotencias_Mundo");
            string log = _f.Run("interact MT_MonumentoPotencias", "click Find ( #2", "wait 0.5");
            Assert.Matches(@"\[Message Center\] The scout found \S+\.\n", log);
            // Single requires that scouting created exactly one Kalman.
            Character kalman = Character.GetAllCharacters().Single(c => c.name.StartsWith("MT_Kalman"));
            _spawned.Add(kalman.gameObject);
            Assert.True(Vector3.Distance(kalman.transform.position, Me.transform.position) >= 600f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("mt_kalman_aparecido"));
        }

        [Fact]
        public void A_world_monument_nearby_is_pinned_and_remembered()
        {
            Spawn("MT_MonumentoPotencias_Mundo", 10f);
            // Making the pin behaviour due at once lets the monument spawned 10 m ahead be
            // discovered in one wait.
            Toggle("Monument.MonumentMapPins", "_next", true);
            string log = _f.Run("wait 0.1");
            // Toggle switched a MonumentMapPins behaviour on; it is switched off again, as the
            // constructor left it, until Dispose.
            _discovery.enabled = false;
            Assert.Contains("[Message TopLeft] Found: monument_name", log);
            // Discovered monuments are stored in the player's custom data under this prefix.
            Assert.Contains(Me.m_customData.Keys, key => key.StartsWith("MT.SevenPowers.Monuments.v1."));
        }

        [Fact]
        public void The_current_power_appears_at_night_beside_a_monument()
        {
            ZoneSystem.instance.SetGlobalKey(Key("KalmanRequiredBoss"));
            Spawn("MT_MonumentoPotencias_Mundo", 10f);
            // m_netTime is private, so it is set through reflection.
            FieldInfo clock = typeof(ZNet).GetField("m_netTime", Any);
            double now = (double)clock.GetValue(ZNet.instance), day = EnvMan.instance.m_dayLengthSec;
            // Moves the clock to 0.1 of the way through the current day, the point the test treats
            // as night; with a 1200 s day and now = 5000, floor(5000/1200)·1200 = 4800, plus 120
            // gives 4920.
            clock.SetValue(ZNet.instance, Math.Floor(now / day) * day + 0.1 * day);
            Toggle("Kernel.PowerEncounters", "_nextCheck", true);
            string log = _f.Run("wait 0.1");
            Toggle("Kernel.PowerEncounters", "_nextCheck", false);
            // The real time is restored before the asserts, so a failure doesn't leave the clock
            // moved.
            clock.SetValue(ZNet.instance, now);
            _spawned.AddRange(Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Kalman")).Select(c => c.gameObject));
            Assert.Contains("[Message Center] kalman_appears", log);
            Assert.True(ZoneSystem.instance.GetGlobalKey("mt_kalman_aparecido"));
            Assert.Contains(_spawned, go => go && go.name.StartsWith("MT_Kalman"));
        }

        /// <summary>Seats 7 down to below the given rank are claimed by the player, so that rank is the current one.</summary>
        private static void ClaimBelow(int rank)
        {
            // ClaimBelow(2) claims seats 7, 6, 5, 4 and 3 for the player, leaving seat 2 as the
            // next to challenge.
            for (int seat = 7; seat > rank; seat--) ZoneSystem.instance.SetGlobalKey(PowerRankingRules.ClaimKey(seat, Me.GetPlayerName(), 1));
        }

        [Fact]
        public void Orsted_is_first_heard_of_as_a_rumor_with_a_monument_pin()
        {
            ClaimBelow(2);
            ZoneSystem.instance.SetGlobalKey(Key("RequiredBoss"));
            // Removing the flag makes this player eligible for the first rumor again.
            Me.m_customData.Remove("mt_orsted_rumor");
            Toggle("Orsted.OrstedEncounters", "_next", true);
            string log = _f.Run("wait 0.1");
            Assert.Contains("[Message Center] orsted_rumor", log);
            Assert.True(Me.m_customData.ContainsKey("mt_orsted_rumor"));
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == "orsted_pin");
            // The rumor stage only pins and announces; no Orsted may be spawned yet.
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("MT_Orsted"));
        }

        [Fact]
        public void Orsteds_friendly_duel_ends_at_his_health_floor_and_makes_the_player_his_friend()
        {
            Character orsted = Spawn("MT_Orsted").GetComponent<Character>();
            orsted.GetComponent<MonsterAI>().enabled = false;
            Assert.Contains("duel_friendly_start", _f.Run("interact MT_Orsted", "click duel_friendly", "wait 0.1"));
            var hit = new HitData { m_point = orsted.transform.position };
            // A hit far above any health pool checks that the friendly duel stops him at his floor
            // instead of killing him.
            hit.m_damage.m_blunt = 1000000f;
            hit.SetAttacker(Me);
            orsted.Damage(hit);
            _f.Run("wait 0.1");
            Assert.False(orsted.IsDead());
            // Health must end at 10% of maximum, compared to two decimals.
            Assert.Equal(0.1f, orsted.GetHealth() / orsted.GetMaxHealth(), 2);
            Assert.True(Me.m_customData.ContainsKey("mt_orsted_duel_won"));
            // Winning the friendly duel also gives the player Orsted's seat 2.
            Assert.True(PowerRanking.TryReadClaim(2, out string holder, out _) && holder == Me.GetHoverName());
        }

        [Fact]
        public void Badigadi_appears_once_in_his_mountains()
        {
            ClaimBelow(3);
            ZoneSystem.instance.SetGlobalKey(Key("BadigadiRequiredBoss"));
            Heightmap ground = Heightmap.FindHeightmap(Me.transform.position);
            // The chance is a private static config entry; its value is saved and put back after
            // the loop.
            var chance = (BepInEx.Configuration.ConfigEntry<float>)T("Kernel.SevenPowersConfig").GetField("_badigadiChance", Any).GetValue(null);
            float before = chance.Value;
            // The ground under the player is forced to Mountain for the attempts and set back to
            // Meadows afterwards.
            ground.m_biome = Heightmap.Biome.Mountain;
            chance.Value = 0.1f;
            string log = "";
            // Appearance is random at chance 0.1, so up to 300 attempts are made, stopping once
            // the appeared key is set.
            for (int i = 0; i < 300 && !ZoneSystem.instance.GetGlobalKey("mt_badigadi_aparecido"); i++)
            {
                Toggle("Badigadi.BadigadiEncounters", "_next", true);
                log += _f.Run("wait 0.02");
            }
            ground.m_biome = Heightmap.Biome.Meadows;
            chance.Value = before;
            _spawned.AddRange(Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Badigadi")).Select(c => c.gameObject));
            Assert.Contains("[Message Center] badigadi_appears", log);
            Assert.Single(_spawned, go => go && go.name.StartsWith("MT_Badigadi"));
            // With the appeared key set, another due check must not announce him again.
            Toggle("Badigadi.BadigadiEncounters", "_next", true);
            Assert.DoesNotContain("badigadi_appears", _f.Run("wait 0.1"));
        }

        private static List<PRIRONOR.Foundation.Public.Npc.ConversationOption> Talk(GameObject npc)
        {
            Assert.True(PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetConversation(out var talk));
            var options = new List<PRIRONOR.Foundation.Public.Npc.ConversationOption>();
            // Collect fills the list with the options the conversation offers for this NPC and
            // player.
            talk.Collect(npc.GetComponent<Character>(), Me, options);
            return options;
        }

        [Fact]
        public void Orsted_and_Badigadi_offer_their_duels_in_conversation()
        {
            GameObject orsted = Spawn("MT_Orsted");
            orsted.GetComponent<MonsterAI>().enabled = false;
            Assert.Subset(Talk(orsted).Select(o => o.Title).ToHashSet(), new HashSet<string> { "duel_friendly", "duel_death" });
            // The caption joins the seat number and the seat title with " · ".
            Assert.Equal("Power 2 · " + PowerRanking.Title(2), orsted.GetComponent<PRIRONOR.Foundation.Public.Npc.NpcConversationPresentation>().Caption);
            GameObject badigadi = Spawn("MT_Badigadi", 6f);
            badigadi.GetComponent<MonsterAI>().enabled = false;
            Assert.Equal(new[] { "duel_death" }, Talk(badigadi).Select(o => o.Title));
        }

        [Fact]
        public void Badigadi_strikes_with_his_fists_in_a_duel()
        {
            Character badigadi = Spawn("MT_Badigadi", 2f).GetComponent<Character>();
            var blows = new List<float>();
            // Records only damage dealt by Badigadi, ignoring other sources.
            Action<float, Character> hit = (damage, by) => { if (by == badigadi) blows.Add(damage); };
            Me.m_onDamaged += hit;
            // duel_death is clicked twice: the first click warns and the second starts the duel;
            // the final wait lets him land a blow.
            Assert.Contains("A duel to the death with badigadi_name begins.", _f.Run("interact MT_Badigadi", "click duel_death", "wait 0.1", "click duel_death", "wait 1"));
            Me.m_onDamaged -= hit;
            // His fists' 110 blunt (his opening technique deals 0.96 of it), not the 10 of a bare hand.
            Assert.InRange(blows.First(), 100f, 110f);
        }

        [Fact]
        public void A_guardian_wears_its_seat_badge_until_a_player_claims_it_and_is_bowed_to()
        {
            Character kalman = DefeatedKalman().GetComponent<Character>();
            Assert.NotNull(PRIRONOR.Foundation.Public.Npc.NameplateRegistry.BadgeOf(kalman));
            Assert.Null(PRIRONOR.Foundation.Public.Npc.NameplateRegistry.BadgeOf(Me));
            // Claiming seat 7 for the player moves the badge from Kalman to the player.
            ZoneSystem.instance.SetGlobalKey(PowerRankingRules.ClaimKey(7, Me.GetPlayerName(), 1));
            _f.Run("wait 0.1");
            Assert.Null(PRIRONOR.Foundation.Public.Npc.NameplateRegistry.BadgeOf(kalman));
            Assert.NotNull(PRIRONOR.Foundation.Public.Npc.NameplateRegistry.BadgeOf(Me));
            ZNetScene.instance.Destroy(kalman.gameObject);
            int from = _f.Host.Log.Count; // the Dverger may be bowed to already in the frames it is spawned in
            Spawn("Dverger").GetComponent<Character>().m_faction = Character.Faction.Players;
            Toggle("Kernel.PowerRecognition", "_nextSeat", true);
            Toggle("Kernel.PowerRecognition", "_nextReaction", true); // Kalman may have been bowed to once the claim was read
            _f.Run("wait 1.1");
            // Skip(from) limits the search to log lines written after the Dverger was spawned.
            string bow = _f.Host.Log.Skip(from).First(l => l.Contains("[Say] Dverger: "));
            Assert.Contains(Me.GetPlayerName(), bow);
            Assert.Contains(PowerRanking.Title(7), bow);
        }

        [Fact]
        public void A_guardian_takes_55_percent_of_a_hit_but_all_of_a_fall()
        {
            Character kalman = Spawn("MT_Kalman").GetComponent<Character>();
            kalman.GetComponent<MonsterAI>().enabled = false;
            // Returns the health lost to one 100-blunt hit of the given type.
            float Hit(HitData.HitType type)
            {
                float health = kalman.GetHealth();
                var hit = new HitData { m_point = kalman.transform.position, m_hitType = type };
                hit.m_damage.m_blunt = 100f;
                kalman.Damage(hit);
                return health - kalman.GetHealth();
            }
            // If a fall costs the full 100 and an ordinary hit costs 55, the ratio is 55 / 100 =
            // 0.55.
            Assert.Equal(0.55f, Hit(HitData.HitType.Undefined) / Hit(HitData.HitType.Fall), 2);
        }

        [Fact]
        public void The_technique_gods_flying_slash_hits_an_enemy_where_two_of_its_spheres_meet_once()
        {
            GameObject god = Spawn("MT_TechniqueGod");
            god.GetComponent<MonsterAI>().enabled = false;
            // The master component is fetched by its reflected type, and its private
            // ExecuteFlyingSlash is invoked directly.
            Component master = god.GetComponent(T("TechniqueGod.TechniqueGodMaster"));
            float Slash(float ahead)
            {
                Character enemy = Spawn("Greydwarf", 3f + ahead).GetComponent<Character>();
                // Raising health to 10000 keeps the enemy alive, so damage is read as 10000 minus
                // the remaining health.
                enemy.SetMaxHealth(10000f); enemy.SetHealth(10000f);
                master.GetType().GetMethod("ExecuteFlyingSlash", Any).Invoke(master, new object[] { enemy });
                return 10000f - enemy.GetHealth();
            }
            Slash(3f); // the first also lands his sword swing
            // Equal damage at 3 m and at 4.5 m shows the enemy is hit the same number of times
            // wherever it stands along the slash, including where two spheres overlap.
            Assert.Equal(Slash(3f), Slash(4.5f));
        }

        [Fact]
        public void A_power_effect_is_drawn_from_the_pool_and_returned_when_done()
        {
            // Draws a circle effect at the player; the last argument is the duration the later
            // wait of 0.6 exceeds.
            PRIRONOR.SevenPowers.Vfx.PowerVfx.Circle(Me.transform.position, 2f, 0.5f);
            // Counts only active, unparented cylinders, which is how a drawn effect differs from
            // one returned to the pool.
            Func<bool> drawn = () => UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Any(r => r.name == "MT_PowerFx_Cylinder" && r.transform.parent == null);
            Assert.True(drawn());
            _f.Run("wait 0.6");
            Assert.False(drawn());
        }

        [Fact]
        public void Trade_bridge_opens_a_defeated_powers_store_on_alt_use()
        {
            Assert.True(PowersCommerceApi.IsAvailable);
            DefeatedKalman();
            _f.Run("interact alt MT_Kalman", "wait 0.1");
            // Alt use must leave the commerce UI holding input focus.
            Assert.True(PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetFocus(out var focus) && focus.HasFocus);
        }

        [Fact]
        public void The_bridges_register_aura_spells_and_techniques_once()
        {
            Assert.NotNull(OrstedPowersApi.Spells);
            Assert.NotNull(OrstedPowersApi.Techniques);
            // The aura provider is already registered, so a second registration must throw.
            Assert.Throws<InvalidOperationException>(() => OrstedAuraApi.Register(new NoAura()));
        }

        /// <summary>
        /// An empty provider whose only use is to attempt that second registration.
        /// </summary>
        private sealed class NoAura : IOrstedAuraProvider
        {
            public void Attach(Character actor) { }
            public void Publish(Character actor, bool active) { }
            public void Clear(Character actor) { }
        }
    }
}
