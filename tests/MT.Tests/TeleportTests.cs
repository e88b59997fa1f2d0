/*
 * Drives the teleport feature end to end in a live host through console-like commands run by
 * HostFixture. The tests activate circles, open their window, travel through the void, rename a
 * circle, read the scroll, buy it from a trader, bring followers along, and let ruins and tower
 * circles rise in the world. Rule reaches the static rule classes under PRIRONOR.Teleport by
 * reflection for checks that need no world. Each test records every object it spawns in _circles
 * and leaves the player's custom data as a snapshot. Dispose destroys those objects, restores the
 * data and clears all activations, so the next test starts with no known circles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Teleport: activating circles, travelling between them, the scroll, and the rules they rest on.</summary>
    [Collection("host")]
    public sealed class TeleportTests : IDisposable
    {
        /// <summary>
        /// Loaded once and shared by Rule and by the lookups in the ruin test.
        /// </summary>
        private static readonly Assembly Mt = Assembly.Load("MT");
        private readonly HostFixture _f;
        /// <summary>
        /// Copy of the player's custom data taken before the test; Dispose writes it back in full.
        /// </summary>
        private readonly Dictionary<string, string> _data;
        /// <summary>
        /// Every object a test spawns, including companions and the trader, not only circles.
        /// Dispose destroys whatever is still alive.
        /// </summary>
        private readonly List<GameObject> _circles = new List<GameObject>();

        public TeleportTests(HostFixture fixture)
        {
            _f = fixture;
            _f.Reset();
            _data = new Dictionary<string, string>(Me.m_customData);
        }

        public void Dispose()
        {
            // Closes any window a test left open, before its objects are destroyed.
            _f.Run("key Escape");
            // The Unity truthiness check skips objects that the test or the game has already
            // destroyed.
            foreach (GameObject circle in _circles) if (circle) ZNetScene.instance.Destroy(circle);
            // Data is cleared before restoring, so keys a test added do not survive alongside the
            // snapshot.
            Me.m_customData.Clear();
            foreach (var pair in _data) Me.m_customData[pair.Key] = pair.Value;
            // Discovery is reset after the data is restored, so the reloaded pins see no activated
            // circles.
            Rule("Persistence.CircleDiscovery", "Reset");
            // The map's circle pins follow the activations, now none.
            Rule("UI.CircleMapPins", "Reload");
            _f.Reset();
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Looks up both public and non-public static members, since the rule classes mix both. A
        /// missing type makes GetType return null, so the call fails with a null reference.
        /// </summary>
        private static object Rule(string type, string method, params object[] args) =>
            Mt.GetType("PRIRONOR.Teleport." + type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);

        /// <summary>Two free circles 16 m apart (in one world in three the Home cell's are the Guild's, with a fare), each activated from 2 m; the player is left at the second.</summary>
        private Vector3 ActivateTwo()
        {
            // The player stands at Home while interacting with the first circle, 2 m to its south.
            // The second circle sits 16 m east of the first.
            Vector3 first = _f.Home + new Vector3(0f, 0f, 2f);
            foreach (Vector3 at in new[] { first, first + new Vector3(16f, 0f, 0f) })
            {
                _circles.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_CirculoAntiguo"), at, Quaternion.identity));
                // The owner is forced to Free, so no fare or Guild rule can block activation
                // whatever the world rolled.
                _circles[_circles.Count - 1].GetComponent<ZNetView>().GetZDO().Set("mt_circulo_dueno", (int)PRIRONOR.Teleport.Public.CircleOwner.Free);
                Me.transform.position = at - new Vector3(0f, 0f, 2f);
                // The 0.1 s wait lets the new object register before the interaction. The 0.5 s
                // wait lets the activation message reach the log that Run returns.
                Assert.Contains("Circle activated", _f.Run("wait 0.1", "interact MT_CirculoAntiguo", "wait 0.5"));
            }
            return first;
        }

        [Fact]
        public void Travel_from_one_activated_circle_to_the_other_with_pins_and_the_void()
        {
            Vector3 first = ActivateTwo();
            // Each activated circle must have a map pin within 1.5 m of it.
            foreach (GameObject circle in _circles)
                Assert.Contains(Minimap.instance.m_pins, p => Vector3.Distance(p.m_pos, circle.transform.position) < 1.5f);
            // The player still stands at the second circle after ActivateTwo, so this interaction
            // opens the second circle's window and Travel goes to the first.
            string window = _f.Run("interact MT_CirculoAntiguo", "wait 0.2", "screen");
            Assert.Contains("Choose a destination", window);
            _f.Run("click Travel", "wait 0.5");
            // Shortly after Travel the void presentation is running. After 3 s it has ended and
            // the player is within 1 m of the first circle.
            Assert.True((bool)Rule("Travel.VoidTravelPresentation", "get_IsActive"));
            _f.Run("wait 3");
            Assert.True(Vector3.Distance(Me.transform.position, first) < 1f, "player at " + Me.transform.position);
            Assert.False((bool)Rule("Travel.VoidTravelPresentation", "get_IsActive"));
        }

        [Fact]
        public void A_circle_renamed_in_its_window_shows_its_new_name_there_and_on_its_pin()
        {
            ActivateTwo();
            string window = _f.Run("interact MT_CirculoAntiguo", "wait 0.2", "click Rename", "click CircleAlias", "type Hearth", "click Save", "screen");
            Assert.Contains("screen: Name saved", window);
            // Splitting the screen dump into lines makes this match only a line that is exactly
            // the new name, not text that merely contains it.
            Assert.Contains("screen: Hearth", window.Split('\n'));
            // Exactly one pin carries the new name, so the rename replaces the pin's label instead
            // of adding a second pin.
            Assert.Single(Minimap.instance.m_pins, p => p.m_name == "Hearth");
        }

        [Fact]
        public void The_scroll_read_from_hotbar_slot_1_opens_the_window_travels_to_the_chosen_row_and_is_used_up()
        {
            Vector3 first = ActivateTwo();
            Inventory inventory = Me.GetInventory();
            GameObject prefab = ZNetScene.instance.GetPrefab("MT_PergaminoGremio");
            inventory.AddItem(prefab, 1);
            ItemDrop.ItemData scroll = inventory.GetAllItems().First(i => i.m_dropPrefab == prefab);
            ItemDrop.ItemData inSlot1 = inventory.GetItemAt(0, 0);
            // Whatever item held slot (0,0) takes the scroll's old grid position, so the two items
            // swap and never overlap.
            if (inSlot1 != null && inSlot1 != scroll) inSlot1.m_gridPos = scroll.m_gridPos;
            scroll.m_gridPos = new Vector2i(0, 0);
            // Moving 30 m south takes the player out of interaction range of both circles, so only
            // the scroll can open the travel window.
            Me.transform.position += new Vector3(0f, 0f, -30f);
            Vector3 reading = Me.transform.position;
            string window = _f.Run("key 1", "wait 0.2", "screen");
            Assert.Contains("The scroll carries you", window);
            Assert.Contains("screen: Travel", window);
            // Reading the scroll only opens the window; the player stays within 0.5 m of where it
            // was read.
            Assert.True(Vector3.Distance(Me.transform.position, reading) < 0.5f, "player at " + Me.transform.position);
            // Pressing 1 again while the window is open makes the travel choice. Either circle is
            // accepted as the destination.
            _f.Run("key 1", "wait 3");
            Assert.True(Vector3.Distance(Me.transform.position, first) < 1f || Vector3.Distance(Me.transform.position, first + new Vector3(16f, 0f, 0f)) < 1f,
                "player at " + Me.transform.position);
            // The scroll item is gone from the inventory after the trip.
            Assert.False(inventory.ContainsItem(scroll));
        }

        [Fact]
        public void The_market_of_a_trader_sells_the_scroll_at_its_price()
        {
            Inventory inventory = Me.GetInventory();
            GameObject prefab = ZNetScene.instance.GetPrefab("MT_PergaminoGremio");
            // Scrolls and coins are removed first and exactly 60 coins are given. The price shown
            // as 60 must then take the purse to 0 and yield one scroll.
            foreach (ItemDrop.ItemData held in inventory.GetAllItems().Where(i => i.m_dropPrefab == prefab).ToList()) inventory.RemoveItem(held);
            inventory.RemoveItem("$item_coins", inventory.CountItems("$item_coins"));
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 60);
            // The trader goes into _circles so Dispose destroys it.
            _circles.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), _f.Home + new Vector3(2f, 0f, 2f), Quaternion.identity));
            // The alternate interaction opens the trader's market, which must list the scroll with
            // 60 under it.
            Assert.Contains("screen: Teleport scroll\nscreen: 60", _f.Run("wait 0.1", "interact alt Haldor", "screen"));
            _f.Run("click Teleport scroll", "click market_buy #2", "wait 0.3");
            // The stack sizes of all scroll items are summed, so one scroll counts as 1 however
            // the inventory split it.
            Assert.Equal(1, inventory.GetAllItems().Where(i => i.m_dropPrefab == prefab).Sum(i => i.m_stack));
            Assert.Equal(0, inventory.CountItems("$item_coins"));
        }

        [Fact]
        public void A_following_companion_and_Orsted_travel_along()
        {
            Vector3 first = ActivateTwo();
            long me = Me.GetPlayerID();
            GameObject companion = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_Aventurero"), Me.transform.position + Vector3.right * 2f, Quaternion.identity);
            GameObject orsted = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_Orsted"), Me.transform.position + Vector3.left * 2f, Quaternion.identity);
            _circles.Add(companion);
            _circles.Add(orsted);
            _f.Run("wait 0.1");
            // These ZDO values make the companion follow this player and put the power's order
            // under this player as leader.
            ZDO hired = companion.GetComponent<ZNetView>().GetZDO(), power = orsted.GetComponent<ZNetView>().GetZDO();
            hired.Set("mt_npc_lider", me);
            hired.Set("mt_npc_sigue", true);
            power.Set("mt_pot_orden", 1);
            power.Set("mt_pot_lider_player_id", me);
            // ReadState is invoked directly so the brain applies the new ZDO values before travel,
            // instead of on a later update.
            typeof(PRIRONOR.SevenPowers.Orsted.OrstedBrain).GetMethod("ReadState", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(orsted.GetComponent<PRIRONOR.SevenPowers.Orsted.OrstedBrain>(), null);
            // The 1.8 s wait covers the trip. Afterwards the player must be at the first circle
            // and both followers within 3.5 m of it.
            _f.Run("interact MT_CirculoAntiguo", "wait 0.2", "click Travel", "wait 1.8");
            Assert.True(Vector3.Distance(Me.transform.position, first) < 1f, "player at " + Me.transform.position);
            foreach (GameObject follower in new[] { companion, orsted })
                Assert.True(Vector3.Distance(follower.transform.position, first) < 3.5f, follower.name + " at " + follower.transform.position);
        }

        [Fact]
        public void A_ruin_with_its_ancient_circle_rises_in_the_circle_cell_the_player_stands_in()
        {
            // The world UID feeds the circle rules, so the cell chosen below depends on the world
            // the host loaded.
            long world = ZNet.instance.GetWorldUID();
            // A Guild camp or lair or a village built there first would rule the ruin's site out: take a cell with none.
            Func<string, string, object[], bool> has = (type, method, args) => (bool)Mt.GetType("PRIRONOR." + type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
            var zone = new object[5];
            // Scans cells 3 to 42 of row 0 for one that has a circle, has no selected zone yet,
            // and holds no camp, lair or village. The zone array is reassigned only when a cell
            // has a circle, and First stops at the match, so after the scan it holds the arguments
            // SelectedZone filled for the chosen cell. If no cell qualifies, First throws.
            int cell = Enumerable.Range(3, 40).First(c => (bool)Rule("Rules.CircleWorldRules", "HasCircle", world, c, 0)
                && Rule("Rules.CircleWorldRules", "SelectedZone", zone = new object[] { world, c, 0, 0, 0 }) == null
                && !has("Guild.World.GuildCampCellRules", "HasCamp", new object[] { world, c, 0 }) && !has("Guild.Encounters.GuildLairCellSpawner", "HasLair", new object[] { world, c, 0 })
                && !has("Villages.World.VillageCellRules", "HasVillage", new object[] { world, (int)zone[3] >> 4, 0 }));
            string key = (string)Rule("Rules.CircleWorldRules", "GlobalKey", cell, 0);
            // Entries 3 and 4 of the filled array are zone coordinates; multiplying by 64 gives a
            // world position at Home's height.
            Vector3 site = new Vector3((int)zone[3] * 64f, _f.Home.y, (int)zone[4] * 64f);
            try
            {
                Me.transform.position = site;
                // The two waits, 13 s in all, give the world time to raise the ruin. It must then
                // have set the cell's global key and placed a circle within 40 m of the site,
                // tagged with that key as its operation.
                _f.Run("wait 11", "wait 2");
                Assert.True(ZoneSystem.instance.GetGlobalKey(key));
                Assert.Contains(UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None), v => v.name.StartsWith("MT_CirculoAntiguo") &&
                    v.GetZDO().GetString("mt_blueprint_operation_v2", "") == key && Vector3.Distance(v.transform.position, site) < 40f);
            }
            finally
            {
                // Everything networked within 150 m of the site except the player is destroyed,
                // and the global key is removed. Otherwise a later run would find the cell already
                // used.
                foreach (ZNetView piece in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (piece.GetZDO() != null && piece.gameObject != Me.gameObject && Vector3.Distance(piece.transform.position, site) < 150f) ZNetScene.instance.Destroy(piece.gameObject);
                ZoneSystem.instance.RemoveGlobalKey(key);
            }
        }

        [Fact]
        public void A_circle_rises_on_a_fortress_roof_and_a_ruin_faces_a_boss_altar()
        {
            // Far from every other test's site, in one zone: the ruin's site at one corner, the fortress at the other, the altar 120 m north of the site.
            Vector3 here = new Vector3(-6400f, _f.Home.y, -6400f), site = here + new Vector3(-25f, 0f, -25f);
            GameObject fortress = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Hildir_plainsfortress"), here + new Vector3(25f, 0f, 25f), Quaternion.identity);
            GameObject altar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyrnir"), site + new Vector3(0f, 0f, 120f), Quaternion.identity);
            string tower = "mt_circulo_sealed_tower_-100_-100";
            // The ruin's key comes from the altar's x and z divided by 16, rounded, and offset by
            // the fixed constant passed to GlobalKey. This ties the expected ruin to the altar's
            // position.
            string ruin = (string)Rule("Rules.CircleWorldRules", "GlobalKey", 1000000 + Mathf.RoundToInt(altar.transform.position.x / 16f), 1000000 + Mathf.RoundToInt(altar.transform.position.z / 16f));
            try
            {
                Me.transform.position = here;
                // 13.2 s of waiting lets both the tower circle and the ruin rise.
                _f.Run("wait 0.2", "wait 13");
                var circles = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.name.StartsWith("MT_CirculoAntiguo")).ToList();
                // The tower circle must carry the tower key and stand more than 11 m above the
                // fortress's base, on its roof.
                Assert.Contains(circles, v => v.GetZDO().GetString("mt_circulo_sealed_tower", "") == tower && v.transform.position.y > fortress.transform.position.y + 11f);
                Assert.True(ZoneSystem.instance.GetGlobalKey(ruin));
                // The ruin's circle must be within 5 m of the site in the horizontal plane,
                // whatever its height.
                Assert.Contains(circles, v => v.GetZDO().GetString("mt_blueprint_operation_v2", "") == ruin && Utils.DistanceXZ(v.transform.position, site) < 5f);
            }
            finally
            {
                foreach (ZNetView piece in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    if (piece.GetZDO() != null && piece.gameObject != Me.gameObject && Vector3.Distance(piece.transform.position, here) < 200f) ZNetScene.instance.Destroy(piece.gameObject);
                foreach (GameObject location in new[] { fortress, altar })
                {
                    Vector2s zone = ZoneSystem.GetZone(location.transform.position);
                    // The zone's location instance is removed along with the objects; without this
                    // the zone would stay registered as holding the fortress or altar.
                    ZoneSystem.instance.m_locationInstances.Remove(new Vector2i(zone.x, zone.y));
                    UnityEngine.Object.Destroy(location);
                }
                ZoneSystem.instance.RemoveGlobalKey(tower);
                ZoneSystem.instance.RemoveGlobalKey(ruin);
            }
        }

        [Fact]
        public void A_built_circle_that_is_destroyed_is_forgotten()
        {
            // A player-built circle instead of a world one. The creator is set to this player
            // before the interaction.
            GameObject built = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_PortalGremio"), _f.Home + new Vector3(0f, 0f, 2f), Quaternion.identity);
            _circles.Add(built);
            built.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Me.GetPlayerID());
            Assert.Contains("Circle activated", _f.Run("wait 0.1", "interact MT_PortalGremio", "wait 0.5"));
            // Searches the player's activated circles for one at the built circle's position; used
            // before and after destruction.
            Func<bool> known = () => PRIRONOR.Teleport.Public.TeleportApi.GetActivated(Me).Any(c => Vector3.Distance(c.Position, _f.Home + new Vector3(0f, 0f, 2f)) < 1f);
            Assert.True(known());
            // Destroyed through WearNTear, the path a broken building takes. One short wait later
            // the circle must no longer be listed.
            built.GetComponent<WearNTear>().Destroy();
            _f.Run("wait 0.1");
            Assert.False(known());
        }

        [Fact]
        public void Requests_and_aliases_keep_to_their_rules()
        {
            // Activation needs the player at that very circle, within 6 m; the first discoverer stays.
            Assert.True((bool)Rule("Rules.TeleportTravelRules", "CanInteract", 1, true, true, true, 36f));
            // The last argument is a squared distance: 36 is 6 m squared and passes, 37 is just
            // beyond and fails.
            Assert.False((bool)Rule("Rules.TeleportTravelRules", "CanInteract", 1, true, true, true, 37f));
            Assert.False((bool)Rule("Rules.TeleportTravelRules", "CanInteract", 3, false, true, true, 1f));
            // With 7 already recorded and 9 arriving, 7 is kept.
            Assert.Equal(7L, (long)Rule("Rules.TeleportTravelRules", "FirstDiscoverer", 7L, 9L));
            // A ruin's operation id is its cell key, which the support patch recognises by prefix.
            Assert.StartsWith("mt_circulo_c_", (string)Rule("Rules.CircleWorldRules", "GlobalKey", -3, 4));
            var data = new Dictionary<string, string>();
            // A 41-character alias is refused. " Home " is stored trimmed as "Home". An empty
            // alias removes the entry, leaving the dictionary empty.
            Assert.False((bool)Rule("Rules.CircleAliasRules", "Set", data, "c1", new string('x', 41)));
            Assert.True((bool)Rule("Rules.CircleAliasRules", "Set", data, "c1", " Home "));
            Assert.Equal("Home", Rule("Rules.CircleAliasRules", "Get", data, "c1"));
            Assert.True((bool)Rule("Rules.CircleAliasRules", "Set", data, "c1", ""));
            Assert.Empty(data);
        }
    }
}
