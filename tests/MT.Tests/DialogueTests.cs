/*
 * Drives the Dialogue plugin through the shared host fixture. Each test spawns friendly NPCs in
 * front of the local player, runs host commands such as waits, key presses and screen dumps, and
 * reads the log for spoken lines or menu entries. Each instance resets the fixture when it is
 * built and records what it spawns and registers. Dispose releases those registrations, destroys
 * what still exists and waits briefly. Said matches only lines logged with the "[Say] Dverger: "
 * prefix, whatever name the NPC was given, so every speaking NPC here comes from the default
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Npc;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Dialogue: NPC speech and the conversation window, through the plugin as host/ loads it.</summary>
    [Collection("host")]
    public sealed class DialogueTests : IDisposable
    {
        private readonly HostFixture _fixture;
        /// <summary>
        /// Objects made by Friend or by a test; Dispose destroys the ones still alive.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Registrations that Dispose releases, so later tests do not see this test's providers.
        /// </summary>
        private readonly List<IDisposable> _leases = new List<IDisposable>();

        /// <summary>
        /// xUnit builds a new instance for each test, so the reset runs before every test in the
        /// "host" collection and clears what earlier tests left behind.
        /// </summary>
        public DialogueTests(HostFixture fixture) { fixture.Reset(); _fixture = fixture; }

        public void Dispose()
        {
            foreach (IDisposable lease in _leases) lease.Dispose();
            // The implicit bool check of a Unity object skips objects already destroyed, such as
            // an NPC killed during the test.
            foreach (GameObject go in _spawned) if (go) ZNetScene.instance.Destroy(go);
            // Gives the host a tenth of a second to carry out the destructions before the next
            // test resets it.
            _fixture.Run("wait 0.1");
        }

        /// <summary>A friendly human NPC, as the plugins that bring NPCs place one: a humanoid of the players' faction.</summary>
        private Humanoid Friend(string name, float ahead = 2f, string prefab = "Dverger")
        {
            Transform player = Player.m_localPlayer.transform;
            // With the defaults, the clone stands 2 m along the player's facing, which the
            // conversation tests rely on to be within talking range.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), player.position + player.forward * ahead, Quaternion.identity);
            _spawned.Add(go);
            var npc = go.GetComponent<Humanoid>();
            // The faction, not the prefab, is what makes this NPC a friend of the local player.
            npc.m_faction = Character.Faction.Players;
            npc.m_name = name;
            return npc;
        }

        /// <summary>What was printed while the calling plugin's own call ran.</summary>
        private string During(Action action)
        {
            // Remembers how long the log was so that only the lines appended during the action are
            // returned. For example, 120 lines before and 123 after gives the last 3, joined by
            // newlines.
            int from = _fixture.Host.Log.Count;
            action();
            return string.Join("\n", _fixture.Host.Log.Skip(from));
        }

        /// <summary>
        /// Interacts with the NPC as the local player, with both flags false, and returns what was
        /// logged during that call.
        /// </summary>
        private string Use(Character npc) => During(() => Player.m_localPlayer.Interact(npc.gameObject, false, false));

        private static bool Said(string log, string line) => log.Contains("[Say] Dverger: " + line);

        [Fact]
        public void AFriendlyNpcGreetsThePlayerWhoComesNear()
        {
            // The greetings are a bag shared by every NPC that gives no line twice within 30 min: two greetings earlier in the run would silence this one.
            FreshPhrases();
            // Only proximity is set up here, so the 20 s wait has to cover both the scan finding
            // the player and the line being printed.
            Friend("Astrid");
            string log = _fixture.Run("wait 20");
            // Either greeting passes, because the selector may pick either phrase.
            Assert.True(Said(log, "Hello, Tester.") || Said(log, "Well met, Tester."), log);
        }

        /// <summary>
        /// Party that treats only Member as a follower led by the local player. It always refuses
        /// hiring, ignores mission reports and always reports one member nearby.
        /// </summary>
        private sealed class Party : ICompanionPartyProvider
        {
            public Character Member;
            public int CountNear(Vector3 point, float radius) => 1;
            /// <summary>
            /// Gives the local player's id as leader only for Member. Any other character gets 0
            /// and false.
            /// </summary>
            public bool TryGetLeaderId(Character character, out long playerId) { playerId = character == Member ? Player.m_localPlayer.GetPlayerID() : 0L; return playerId != 0L; }
            public bool IsFollowing(Character character) => character == Member;
            public void ReportMissionCompleted(Player leader, Vector3 point, int missionRank, int rankPoints, bool highRiskMerit) { }
            public bool CanHire(Character character) => false;
            public int GetHirePrice(Character character) => 0;
            public bool TryHire(Player player, Character character, out string message) { message = null; return false; }
        }

        [Fact]
        public void ACompanionTellsOfTrustItsMemoryHasEarnedOnce()
        {
            Humanoid npc = Friend("Astrid");
            ZDO zdo = npc.GetComponent<ZNetView>().GetZDO();
            // Writes the dialogue memory straight into the NPC's ZDO: the local player as leader
            // and mt_dlg_salvo at 8.
            zdo.Set("mt_dlg_lider", Player.m_localPlayer.GetPlayerID());
            zdo.Set("mt_dlg_salvo", 8);
            Assert.True(MTFoundationPlugin.TryGetCompanionParty(out ICompanionPartyService party));
            // The try/finally gives the slot back even if an assertion fails.
            IDisposable lease = party.Register(new Party { Member = npc });
            try
            {
                string log = _fixture.Run("wait 30");
                Assert.True(Said(log, "I'm glad to travel with you, Tester."), log);
                // After the line is said, the NPC's record mt_dlg_conf is expected to read 1.
                Assert.Equal(1, zdo.GetInt("mt_dlg_conf"));
            }
            finally
            {
                // This party took the Companions roster's place in the service's one slot: the Companions plugin enabled anew registers it again.
                lease.Dispose();
                // Finds the Companions plugin in BepInEx's table of loaded plugins. Casting it to
                // Behaviour lets the test set enabled to false and then true, so Unity calls
                // OnDisable and then OnEnable.
                var companions = (Behaviour)BepInEx.Bootstrap.Chainloader.PluginInfos[PRIRONOR.Companions.MTCompanionsPlugin.Guid].Instance;
                companions.enabled = false;
                companions.enabled = true;
            }
        }

        [Fact]
        public void ACompanionGreetsItsLeaderBackAfterAMinuteAway()
        {
            FreshPhrases();
            Humanoid npc = Friend("Astrid");
            Assert.True(MTFoundationPlugin.TryGetCompanionParty(out ICompanionPartyService party));
            IDisposable lease = party.Register(new Party { Member = npc });
            try
            {
                // The NPC's spawn point anchors both teleports.
                Vector3 at = npc.transform.position;
                // goto is a dev command, so cheats are switched on first unless they already are.
                if (!Terminal.m_cheat) _fixture.Run("devcommands");
                // Seen near first, so the return is no first-sight reunion; then over a minute 30 m off.
                _fixture.Run("wait 10", $"goto {(int)at.x + 30} {(int)at.z}", "wait 65", $"goto {(int)at.x + 2} {(int)at.z}");
                // Back within 2 m of the NPC, the welcome line has 20 s to appear.
                string log = _fixture.Run("wait 20");
                Assert.True(Said(log, "You're back, Tester!"), log);
            }
            finally
            {
                lease.Dispose();
                var companions = (Behaviour)BepInEx.Bootstrap.Chainloader.PluginInfos[PRIRONOR.Companions.MTCompanionsPlugin.Guid].Instance;
                companions.enabled = false;
                companions.enabled = true;
            }
        }

        [Fact]
        public void AWitnessLamentsAFallenAllyAndRemembersTheLoss()
        {
            Humanoid witness = Friend("Astrid");
            Humanoid fallen = Friend("Bjorn", 4f);
            // Both NPCs get the same mt_grupo_mision value, 7, which is what ties them together as
            // allies here.
            foreach (Humanoid npc in new[] { witness, fallen }) npc.GetComponent<ZNetView>().GetZDO().Set("mt_grupo_mision", 7);
            // Gives the dialogue scan time to notice both NPCs before one of them dies.
            _fixture.Run("wait 4");
            var hit = new HitData();
            // 10000 blunt is far above a Dverger's 200 health, so the hit kills Bjorn at once.
            hit.m_damage.m_blunt = 10000f;
            fallen.Damage(hit);
            string log = _fixture.Run("wait 3");
            Assert.True(Said(log, "Rest now, Bjorn."), log);
            // The witness keeps the time of the loss as a nonzero mt_dlg_ally_fallen_at in its
            // ZDO.
            Assert.NotEqual(0L, witness.GetComponent<ZNetView>().GetZDO().GetLong("mt_dlg_ally_fallen_at"));
        }

        [Fact]
        public void ANpcAnswersThePlayersWave()
        {
            // Saved so that the finally block can put the sea back for later tests.
            float sea = ZoneSystem.instance.m_waterLevel;
            // The stand-in world has no terrain: the sea is lowered so that the NPC stands on land, not swimming.
            ZoneSystem.instance.m_waterLevel = -100f;
            try
            {
                Humanoid npc = Friend("Astrid");
                npc.gameObject.AddComponent<ZSyncAnimation>();
                npc.gameObject.AddComponent<NpcHumanAppearance>();
                // It greets the player first, once MT Dialogue's 3 s scan has found it; its answer waits 4 s after that line.
                string greeted = "";
                // Polls in 0.5 s steps for up to 40 rounds, 20 s in all, and stops as soon as any
                // Dverger line appears.
                for (int i = 0; i < 40 && !greeted.Contains("[Say] Dverger:"); i++) greeted += _fixture.Run("wait 0.5");
                // The wave starts only after the greeting, so that the answer's 4 s delay is
                // counted from a known line.
                Player.m_localPlayer.StartEmote("wave");
                // 6 s covers the 4 s delay with room to spare.
                string log = _fixture.Run("wait 6");
                Assert.True(Said(log, "Ha! Likewise, Tester."), log);
            }
            finally { ZoneSystem.instance.m_waterLevel = sea; }
        }

        /// <summary>
        /// Gets the private static Selector field of DialogueDirector by reflection and calls Reset
        /// on it, which clears the record of recently used phrases. The call throws if the type or
        /// the field cannot be found by these names.
        /// </summary>
        private static void FreshPhrases() =>
            ((PRIRONOR.Dialogue.Rules.PhraseSelector)typeof(PRIRONOR.Dialogue.Rules.PhraseSelector).Assembly.GetType("PRIRONOR.Dialogue.Runtime.DialogueDirector")
                .GetField("Selector", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Reset();

        [Fact]
        public void ANpcSpeaksOnAFactAnotherPluginPublishes()
        {
            // Its one line is not said twice within 30 min: an NPC that saw an earlier test's cast may have said it.
            FreshPhrases();
            Humanoid npc = Friend("Astrid");
            // Lets the 3 s scan pick up the NPC before the fact is published.
            _fixture.Run("wait 4");
            Assert.True(MTFoundationPlugin.TryGetNpcFacts(out INpcFactService facts));
            // A Cast fact naming "Fireball" must be accepted and should draw the spell line.
            Assert.True(facts.Publish(npc, NpcFactKind.Cast, "Fireball"));
            Assert.True(Said(_fixture.Run("wait 3"), "Magic, answer me!"));
        }

        [Fact]
        public void AnNpcCallsOutTheBossItFights()
        {
            // Its one line is not said twice within 30 min.
            FreshPhrases();
            Humanoid npc = Friend("Astrid");
            // It greets the player first; the boss comes once that line is out, past the 2 s that an urgent line waits after another.
            string greeted = "";
            for (int i = 0; i < 40 && !greeted.Contains("[Say] Dverger:"); i++) greeted += _fixture.Run("wait 0.5");
            _fixture.Run("wait 2");
            Transform player = Player.m_localPlayer.transform;
            // Eikthyr is placed 12 m in front of the player.
            GameObject boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), player.position + player.forward * 12f, Quaternion.identity);
            _spawned.Add(boss);
            // Reports one point of damage from the boss to the NPC's AI, so the NPC knows whom it
            // is fighting without a real hit.
            npc.GetBaseAI().OnDamaged(1f, boss.GetComponent<Character>());
            string log = _fixture.Run("wait 3");
            Assert.True(Said(log, "That's $enemy_eikthyr! Stand your ground!"), log);
        }

        [Fact]
        public void UseOnAFriendlyNpcOpensTheConversationMenu()
        {
            Humanoid npc = Friend("Astrid");
            // The root menu of the conversation offers Talk and Goodbye.
            Use(npc);
            string root = _fixture.Run("screen");
            Assert.Contains("screen: Talk", root);
            Assert.Contains("screen: Goodbye", root);
            // Return opens the Talk submenu, whose list holds the guild question.
            string talk = _fixture.Run("wait 0.5", "key Return", "screen");
            Assert.Contains("screen: Where is the nearest guild?", talk);
            // Backspace goes back to the root menu.
            Assert.Contains("screen: Goodbye", _fixture.Run("key Backspace", "screen"));
            // Escape closes the conversation without opening the game menu.
            Assert.DoesNotContain("screen: Talk", _fixture.Run("key Escape", "screen"));
            Assert.False(Menu.IsVisible());
        }

        /// <summary>
        /// Always answers with an exact position 500 m along +z from the world origin, wherever it
        /// is asked from.
        /// </summary>
        private sealed class Guilds : IGuildDirectoryProvider
        {
            public bool TryFindNearest(Vector3 from, out Vector3 position, out bool exact) { position = new Vector3(0f, 0f, 500f); exact = true; return true; }
        }

        [Fact]
        public void AskedForTheNearestGuildTheNpcPointsAndPinsItOnTheMap()
        {
            Humanoid npc = Friend("Astrid");
            // A Minimap is created so the pin has a map to land on; Dispose removes it.
            var map = new GameObject("Map").AddComponent<Minimap>();
            _spawned.Add(map.gameObject);
            Assert.True(MTFoundationPlugin.TryGetGuildDirectory(out IGuildDirectoryService guilds));
            // The registration is released in Dispose.
            _leases.Add(guilds.Register(new Guilds()));
            Use(npc);
            _fixture.Run("wait 0.5", "key Return");
            // The mouse rests on the fifth row of the Talk submenu (1920x1080 screen): "Where is the nearest guild?".
            Input.mousePosition = new Vector3(1660f, 648f, 0f);
            string log = _fixture.Run("wait 0.1", "key Return");
            Input.mousePosition = Vector3.zero;
            Assert.True(Said(log, "The guild lies north, about 500 m. I marked it on your map."), log);
            // Exactly one pin must be placed: an Icon3 at z 500.
            Minimap.PinData pin = Assert.Single(map.m_pins);
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            Assert.Equal(500f, pin.m_pos.z);
        }

        [Fact]
        public void TheNpcHoldsStillFacingThePlayerWhileTalking()
        {
            Humanoid npc = Friend("Astrid");
            // Spawned with identity rotation, the NPC first faces +z.
            Assert.True(Vector3.Dot(npc.transform.forward, Vector3.forward) > 0.9f);
            Use(npc);
            _fixture.Run("wait 1");
            // Talking turns it to face -z, which is toward the player when the player faces +z.
            Assert.True(Vector3.Dot(npc.transform.forward, Vector3.back) > 0.9f, npc.transform.forward.ToString());
        }

        [Fact]
        public void ALineSentOverTheSessionRpcIsShownOnlyNearTheLocalPlayer()
        {
            // 30 m ahead, the NPC is far from the player.
            Humanoid npc = Friend("Astrid", 30f);
            ZDOID id = npc.GetComponent<ZNetView>().GetZDO().m_uid;
            // Sends the routed RPC MT_DialogoDecir to everybody with the NPC's id, a phrase key,
            // the listener name "Sven" and 60. The host handles it locally.
            void Send(string key) => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "MT_DialogoDecir", id, key, "Sven", 60);
            Assert.False(Said(During(() => Send("dialogo_gen_saludo")), "Hello, Sven."));
            // Moved to 3 m from the player along +z, where the same key is shown.
            npc.transform.position = Player.m_localPlayer.transform.position + Vector3.forward * 3f;
            Assert.True(Said(During(() => Send("dialogo_gen_saludo")), "Hello, Sven."));
            // A menu key such as conv_talk prints no spoken line, even near the player.
            Assert.DoesNotContain("[Say]", During(() => Send("conv_talk")));
        }

        [Fact]
        public void AnNpcInAFightRefusesToTalk()
        {
            Humanoid npc = Friend("Astrid");
            // A Skeleton 40 m ahead, made an enemy by the Undead faction.
            Humanoid foe = Friend("Foe", 40f, "Skeleton");
            foe.m_faction = Character.Faction.Undead;
            // One point of damage reported from the foe puts the NPC in a fight.
            npc.GetBaseAI().OnDamaged(1f, foe);
            // Use then gets the refusal instead of the menu.
            Assert.True(Said(Use(npc), "Not now, we're fighting!"));
            Assert.DoesNotContain("screen: Talk", _fixture.Run("screen"));
        }

        [Fact]
        public void TheConversationClosesWhenTheNpcIsFartherThanSixMetres()
        {
            Humanoid npc = Friend("Astrid");
            Use(npc);
            Assert.Contains("screen: Talk", _fixture.Run("screen"));
            // Moving it 10 m along +z leaves it at least 8 m from the player (10 m minus the 2 m
            // start), past the six-metre limit.
            npc.transform.position += Vector3.forward * 10f;
            Assert.DoesNotContain("screen: Talk", _fixture.Run("wait 0.1", "screen"));
        }
    }
}
