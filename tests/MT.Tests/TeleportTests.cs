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
        private static readonly Assembly Mt = Assembly.Load("MT");
        private readonly HostFixture _f;
        private readonly Dictionary<string, string> _data;
        private readonly List<GameObject> _circles = new List<GameObject>();

        public TeleportTests(HostFixture fixture)
        {
            _f = fixture;
            _f.Reset();
            _data = new Dictionary<string, string>(Me.m_customData);
        }

        public void Dispose()
        {
            _f.Run("key Escape");
            foreach (GameObject circle in _circles) if (circle) ZNetScene.instance.Destroy(circle);
            Me.m_customData.Clear();
            foreach (var pair in _data) Me.m_customData[pair.Key] = pair.Value;
            Rule("Persistence.CircleDiscovery", "Reset");
            _f.Reset();
        }

        private static Player Me => Player.m_localPlayer;

        private static object Rule(string type, string method, params object[] args) =>
            Mt.GetType("PRIRONOR.Teleport." + type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);

        /// <summary>Two circles 16 m apart, each activated from 2 m; the player is left at the second.</summary>
        private Vector3 ActivateTwo()
        {
            Vector3 first = _f.Home + new Vector3(0f, 0f, 2f);
            foreach (Vector3 at in new[] { first, first + new Vector3(16f, 0f, 0f) })
            {
                _circles.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_CirculoAntiguo"), at, Quaternion.identity));
                Me.transform.position = at - new Vector3(0f, 0f, 2f);
                Assert.Contains("Circle activated", _f.Run("wait 0.1", "interact MT_CirculoAntiguo", "wait 0.5"));
            }
            return first;
        }

        [Fact]
        public void Travel_from_one_activated_circle_to_the_other_with_pins_and_the_void()
        {
            Vector3 first = ActivateTwo();
            foreach (GameObject circle in _circles)
                Assert.Contains(Minimap.instance.m_pins, p => Vector3.Distance(p.m_pos, circle.transform.position) < 1.5f);
            string window = _f.Run("interact MT_CirculoAntiguo", "wait 0.2", "screen");
            Assert.Contains("Choose a destination", window);
            _f.Run("click Travel", "wait 0.5");
            Assert.True((bool)Rule("Travel.VoidTravelPresentation", "get_IsActive"));
            _f.Run("wait 3");
            Assert.True(Vector3.Distance(Me.transform.position, first) < 1f, "player at " + Me.transform.position);
            Assert.False((bool)Rule("Travel.VoidTravelPresentation", "get_IsActive"));
        }

        [Fact]
        public void The_scroll_opens_the_window_is_used_up_on_arrival_and_is_sold_by_traders()
        {
            Vector3 first = ActivateTwo();
            Inventory inventory = Me.GetInventory();
            GameObject prefab = ZNetScene.instance.GetPrefab("MT_PergaminoGremio");
            inventory.AddItem(prefab, 1);
            ItemDrop.ItemData scroll = inventory.GetAllItems().First(i => i.m_dropPrefab == prefab);
            Me.transform.position += new Vector3(0f, 0f, -30f);
            Me.UseItem(inventory, scroll, false);
            Assert.Contains("The scroll carries you", _f.Run("wait 0.2", "screen"));
            _f.Run("key Alpha1", "click Travel", "wait 3");
            Assert.True(Vector3.Distance(Me.transform.position, first) < 1f || Vector3.Distance(Me.transform.position, first + new Vector3(16f, 0f, 0f)) < 1f,
                "player at " + Me.transform.position);
            Assert.False(inventory.ContainsItem(scroll));
            GameObject haldor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), _f.Home + new Vector3(6f, 0f, 6f), Quaternion.identity);
            _circles.Add(haldor);
            _f.Run("wait 0.1");
            Assert.Contains(haldor.GetComponent<Trader>().m_items, t => t.m_prefab != null && t.m_prefab.gameObject == prefab && t.m_price == 60);
        }

        [Fact]
        public void Requests_and_aliases_keep_to_their_rules()
        {
            // Activation needs the player at that very circle, within 6 m; the first discoverer stays.
            Assert.True((bool)Rule("Rules.TeleportTravelRules", "CanInteract", 1, true, true, true, 36f));
            Assert.False((bool)Rule("Rules.TeleportTravelRules", "CanInteract", 1, true, true, true, 37f));
            Assert.False((bool)Rule("Rules.TeleportTravelRules", "CanInteract", 3, false, true, true, 1f));
            Assert.Equal(7L, (long)Rule("Rules.TeleportTravelRules", "FirstDiscoverer", 7L, 9L));
            // A ruin's operation id is its cell key, which the support patch recognises by prefix.
            Assert.StartsWith("mt_circulo_c_", (string)Rule("Rules.CircleWorldRules", "GlobalKey", -3, 4));
            var data = new Dictionary<string, string>();
            Assert.False((bool)Rule("Rules.CircleAliasRules", "Set", data, "c1", new string('x', 41)));
            Assert.True((bool)Rule("Rules.CircleAliasRules", "Set", data, "c1", " Home "));
            Assert.Equal("Home", Rule("Rules.CircleAliasRules", "Get", data, "c1"));
            Assert.True((bool)Rule("Rules.CircleAliasRules", "Set", data, "c1", ""));
            Assert.Empty(data);
        }
    }
}
