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
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly Assembly Mt = Assembly.Load("MT");
        private readonly HostFixture _f;
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<string> _keys;
        private readonly Dictionary<string, string> _data;

        public SevenPowersTests(HostFixture fixture)
        {
            _f = fixture;
            _f.Reset();
            _keys = ZoneSystem.instance.GetGlobalKeys();
            _data = new Dictionary<string, string>(Me.m_customData);
            _pins = Minimap.instance.m_pins.ToList();
            _discovery = (Behaviour)UnityEngine.Object.FindObjectsOfType(T("Monument.MonumentMapPins"))[0];
            _discovery.enabled = false; // a monument's discovery pin would stand in other parts' map tests
        }

        private readonly List<Minimap.PinData> _pins;
        private readonly Behaviour _discovery;

        public void Dispose()
        {
            foreach (GameObject go in _spawned) if (go) ZNetScene.instance.Destroy(go);
            foreach (string key in ZoneSystem.instance.GetGlobalKeys().Except(_keys)) ZoneSystem.instance.RemoveGlobalKey(key);
            Me.m_customData.Clear();
            foreach (var pair in _data) Me.m_customData[pair.Key] = pair.Value;
            Me.GetInventory().RemoveAll();
            Minimap.instance.m_pins.RemoveAll(pin => !_pins.Contains(pin));
            _f.Run("wait 0.1");
            _discovery.enabled = true;
        }

        private static Player Me => Player.m_localPlayer;

        private static Type T(string name) => Mt.GetType("PRIRONOR.SevenPowers." + name, true);

        private static object Get(Type type, string member) =>
            (object)type.GetProperty(member, Any)?.GetValue(null) ?? type.GetField(member, Any).GetValue(null);

        private GameObject Spawn(string prefab, float ahead = 3f)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Me.transform.position + Me.transform.forward * ahead, Quaternion.identity);
            _spawned.Add(go);
            _f.Run("wait 0.1");
            return go;
        }

        private static void Kill(Character victim)
        {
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
            for (int rank = 1; rank <= 7; rank++) Assert.Contains("#" + rank + " ", output);
        }

        [Fact]
        public void Orsted_debug_command_toggles_his_decision_log()
        {
            FieldInfo flag = T("Orsted.OrstedBrain").GetField("DebugDecisions");
            bool before = (bool)flag.GetValue(null);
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
            Assert.Contains("monument_find", screen);
            Assert.Contains("title_7", screen);
            _f.Run("click monument_close_button", "wait 0.1");
        }

        [Fact]
        public void A_power_is_challenged_defeated_and_its_seat_claimed()
        {
            GameObject kalman = Spawn("MT_Kalman");
            kalman.GetComponent<MonsterAI>().enabled = false; // he would kill a player without food in one blow
            Assert.Contains("duel_lethal_confirm", _f.Run("interact MT_Kalman"));
            Assert.Contains("duel_lethal_start", _f.Run("interact MT_Kalman", "wait 0.1"));
            Kill(kalman.GetComponent<Character>());
            _f.Run("wait 0.5");
            Assert.True(PowerRanking.TryReadClaim(7, out string holder, out _));
            Assert.Equal(Me.GetHoverName(), holder);
            Assert.Contains(Me.GetHoverName(), _f.Run("potencias"));
        }

        private GameObject DefeatedKalman()
        {
            GameObject kalman = Spawn("MT_Kalman");
            kalman.GetComponent<MonsterAI>().enabled = false;
            kalman.GetComponent<ZNetView>().GetZDO().Set("mt_kalman_vencido", true);
            return kalman;
        }

        [Fact]
        public void Trade_bridge_opens_a_defeated_powers_store_on_alt_use()
        {
            Assert.True(PowersCommerceApi.IsAvailable);
            DefeatedKalman();
            _f.Run("interact alt MT_Kalman", "wait 0.1");
            Assert.True(PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetFocus(out var focus) && focus.HasFocus);
        }

        [Fact]
        public void The_bridges_register_aura_spells_and_techniques_once()
        {
            Assert.NotNull(OrstedPowersApi.Spells);
            Assert.NotNull(OrstedPowersApi.Techniques);
            Assert.Throws<InvalidOperationException>(() => OrstedAuraApi.Register(new NoAura()));
        }

        private sealed class NoAura : IOrstedAuraProvider
        {
            public void Attach(Character actor) { }
            public void Publish(Character actor, bool active) { }
            public void Clear(Character actor) { }
        }
    }
}
