/*
 * Drives the journal book through the shared host and checks both the screen text and the state
 * behind it. Each test sends key, click, type and wait commands through the fixture's Run, which
 * returns a log whose "screen:" lines show what is drawn. It then checks that text against the
 * book's active page, input focus, the registries and config values. The small providers defined
 * here are registered through the public registries and disposed inside the test, so the next test
 * finds the book without them. The constructor and Dispose both close the book, so every test
 * starts and ends with it shut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.Talents;
using PRIRONOR.Journal.UI;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Journal: the book (MT Journal) as host/ loads it, and the pages and services other plugins use.</summary>
    [Collection("host")]
    public sealed class JournalTests : IDisposable
    {
        /// <summary>
        /// Host shared by every class in the "host" collection; xUnit injects it and runs that
        /// collection's tests one after another, so the static book instance is never driven by two
        /// tests at once.
        /// </summary>
        private readonly HostFixture _fixture;

        /// <summary>
        /// Resets the host first, then closes the book as a user dismissal, so a book left open by
        /// a failed test cannot change which page the first key press opens.
        /// </summary>
        public JournalTests(HostFixture fixture)
        {
            fixture.Reset();
            _fixture = fixture;
            Book.Close(FocusCloseReason.UserDismissed);
        }

        /// <summary>
        /// Closes the book again after each test, including one whose asserts failed, because the
        /// book is a single static instance.
        /// </summary>
        public void Dispose() => Book.Close(FocusCloseReason.UserDismissed);

        /// <summary>
        /// Every test reads and drives this same singleton, which is why the constructor and
        /// Dispose close it.
        /// </summary>
        private static JournalBookWindow Book => JournalBookWindow.Instance;
        /// <summary>
        /// Harmony field reference to the server's private network time, so a test can write the
        /// world clock directly and then put the saved value back.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<ZNet, double> NetTime = HarmonyLib.AccessTools.FieldRefAccess<ZNet, double>("m_netTime");
        /// <summary>
        /// Local player's id, the key under which the chronicle stores and returns entries.
        /// </summary>
        private static long Me => Player.m_localPlayer.GetPlayerID();
        /// <summary>
        /// Appends a "screen" command, so the returned log ends with a dump of what is drawn;
        /// called with no lines it only dumps the current screen.
        /// </summary>
        private string Screen(params string[] lines) => _fixture.Run(lines.Append("screen").ToArray());

        /// <summary>
        /// Fails the test at this point if the journal registry is not available, instead of with a
        /// null reference later.
        /// </summary>
        private static IJournalPageRegistry Pages()
        {
            Assert.True(MTFoundationPlugin.TryGetJournal(out IJournalPageRegistry pages));
            return pages;
        }

        /// <summary>
        /// Page provider with one page and a fixed identity. Its page id is the constructor
        /// argument, and its provider id is that argument prefixed with "tests.".
        /// </summary>
        private sealed class Page : IJournalPageProvider, IJournalIdentityProvider
        {
            private readonly string _id;
            /// <summary>
            /// Replaceable drawing callback; tests swap it to draw long text, power cards or a
            /// talent tree, and RenderPage only forwards to it.
            /// </summary>
            internal Action<IJournalContext> Render = c => c.DrawTitle("Written by another plugin");
            internal Page(string id = "tests_page") { _id = id; }
            public string ProviderId => "tests." + _id;
            public int Priority => 0;
            public IReadOnlyList<JournalPageDescriptor> GetPages() => new[] { new JournalPageDescriptor(_id, "tests_page_title", 500) };
            public void RenderPage(string pageId, IJournalContext context) => Render(context);
            /// <summary>
            /// Returns the same identity for any player id, so the book's header shows it for the
            /// local player.
            /// </summary>
            public bool TryGetIdentity(long playerId, out JournalIdentity identity)
            {
                identity = new JournalIdentity("Ser Tester", "III", null);
                return true;
            }
        }

        /// <summary>
        /// Opening the book reads the world clock and the biome, and takes input focus; Escape
        /// gives focus back without also opening the game menu.
        /// </summary>
        [Fact]
        public void J_opens_the_book_with_the_world_date_and_place_and_Escape_closes_it()
        {
            // In the morning of a new world's first day, day 1 of the world's clock.
            double now = NetTime(ZNet.instance);
            // The clock is saved just above and set to 1.3 day lengths here, so the date is
            // computed from a known time instead of whatever the host's clock holds.
            NetTime(ZNet.instance) = 1.3 * EnvMan.instance.m_dayLengthSec;
            string shown = Screen("key J");
            // Restored before any assert runs, so a failing assert cannot leave the world clock
            // moved for later tests.
            NetTime(ZNet.instance) = now;
            Assert.True(Book.IsOpen);
            Assert.Contains("screen: journal title", shown);
            Assert.Contains("Day 2 of journal season spring, year 1 · journal biome meadows", shown);
            Assert.Contains("screen: Tester", shown);
            Assert.True(MTFoundationPlugin.TryGetFocus(out IFocusService focus) && focus.HasFocus);

            // The same Escape press that closes the book must not reach the menu, hence the check
            // that the menu stays hidden.
            string closed = Screen("key Escape");
            Assert.False(Book.IsOpen);
            Assert.DoesNotContain("journal title", closed);
            Assert.False(focus.HasFocus);
            Assert.False(Menu.IsVisible());

            // With the book shut, Escape opens the menu, and J pressed while the menu is visible
            // must not open the book over it.
            Screen("key Escape", "key J");
            Assert.True(Menu.IsVisible());
            Assert.False(Book.IsOpen);
            // Closes the menu so the next test starts with neither the menu nor the book visible.
            Screen("key Escape");
            Assert.False(Menu.IsVisible());
        }

        /// <summary>
        /// F8 sets the active page id to sword_techniques whether or not that page has a provider
        /// in this test; P switches to the packs page, and P pressed on that page closes the book.
        /// </summary>
        [Fact]
        public void P_and_F8_jump_to_the_packs_and_guide_pages_and_P_again_closes()
        {
            Screen("key F8");
            Assert.Equal("sword_techniques", Book.ActivePageId);
            Assert.Contains("— 1 · journal page packs —", Screen("key P"));
            Assert.Equal("packs", Book.ActivePageId);
            Screen("key P");
            Assert.False(Book.IsOpen);
        }

        /// <summary>
        /// With a provider for sword_techniques registered, F8 draws that page. From there the
        /// guide page links back to packs.
        /// </summary>
        [Fact]
        public void F8_opens_the_sword_techniques_when_registered_and_the_guide_then_offers_the_packs()
        {
            // The using block disposes the registration even when an assert fails, so later tests
            // see no sword_techniques provider.
            using (Pages().Register(new Page("sword_techniques") { Render = c => c.DrawTitle("Sword techniques") }))
            {
                Assert.Contains("screen: Sword techniques", Screen("key F8"));
                Assert.Equal("sword_techniques", Book.ActivePageId);
                string guide = Screen("click journal nav guide");
                Assert.Contains("screen: journal guide equipment title", guide);
                Screen("click journal guide open packs");
                Assert.Equal("packs", Book.ActivePageId);
            }
        }

        [Fact]
        public void Tabs_and_page_keys_move_around_the_book_and_a_page_whose_provider_left_falls_back_to_packs()
        {
            var page = new Page { Render = c => { for (int i = 0; i < 60; i++) c.DrawParagraph("line " + i); } };
            IJournalPageRegistration registration = Pages().Register(page);
            try
            {
                // Its tab lies past the rail's viewport once every plugin's chapter stands, so the book is opened on it.
                Screen("key J");
                // Switches the already open book to the registered page by id, without clicking
                // its tab.
                Book.Open("tests_page");
                Assert.Equal("tests_page", Book.ActivePageId);
                Assert.Contains("screen: line 0", Screen());
                Assert.DoesNotContain("screen: line 0", Screen("key PageDown"));
                Assert.Contains("screen: line 0", Screen("key Home"));
            }
            finally { registration.Dispose(); }
            // The registration was disposed in finally while the book still showed tests_page. The
            // next screen therefore falls back to the packs page instead of drawing a page whose
            // provider is gone.
            Assert.Contains("— 1 · journal page packs —", Screen());
            Assert.Equal("packs", Book.ActivePageId);
        }

        /// <summary>
        /// Action provider with one loadout and two actions. The first action carries a usage,
        /// which the packs page shows as a cooldown, and has a cast mode whose label alternates on
        /// each cycle. The second action is unknown and has requirement text.
        /// </summary>
        private sealed class Blade : IActionProvider, IActionKnowledge, IActionRequirements, IActionCastModes
        {
            internal int Cycles;
            public string ProviderId => "tests.blade";
            public int Priority => 0;
            public IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts() => new[] { new ActionLoadoutDescriptor("tests_blade", "tests_blade_name") };
            public string GetActiveLoadoutId() => "tests_blade";
            public IReadOnlyList<ActionDescriptor> GetDescriptors() => new[]
            {
                new ActionDescriptor("tests_cut", "tests_cut_name", "tests_cut_text", null, "tests_blade")
                    .WithUsage(new ActionUsage(ActionCastKind.Instant, null, 0f, 4f)),
                new ActionDescriptor("tests_thrust", "tests_thrust_name", "tests_thrust_text", null, "tests_blade"),
            };
            /// <summary>
            /// It reports no slot or action state, and Invoke passes every press through, so this
            /// provider never handles a key itself.
            /// </summary>
            public bool TryGetSlotState(int slotIndex, out ActionSlotState state) { state = default; return false; }
            public bool TryGetActionState(string actionId, out ActionSlotState state) { state = default; return false; }
            public ActionInvocationResult Invoke(ActionInvocation invocation) => ActionInvocationResult.PassThrough();
            /// <summary>
            /// Every action except tests_thrust counts as known, which makes the packs page show
            /// the thrust's requirement text.
            /// </summary>
            public bool IsKnown(string actionId) => actionId != "tests_thrust";
            public string GetRequirementText(string actionId) => actionId == "tests_thrust" ? "Needs a second rank" : null;
            public bool TryGetCastMode(string actionId, out string label, out string description)
            {
                // The label follows the parity of Cycles: 0 gives "Swing", and after one
                // CycleCastMode Cycles is 1, giving "Lunge". Only tests_cut reports having a mode.
                label = Cycles % 2 == 0 ? "Swing" : "Lunge";
                description = null;
                return actionId == "tests_cut";
            }
            /// <summary>
            /// Always succeeds and counts calls, so the test can see that one click on the label
            /// cycled the mode exactly once.
            /// </summary>
            public bool CycleCastMode(string actionId) { Cycles++; return true; }
        }

        /// <summary>
        /// Loadout and action names are localization keys with no translation, so they appear on
        /// screen with spaces in place of underscores, and the test clicks and matches them in that
        /// form.
        /// </summary>
        [Fact]
        public void The_packs_page_edits_the_packs_of_Foundations_coordinator()
        {
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            var blade = new Blade();
            using (actions.Register(blade))
            {
                IActionPackCoordinator packs = actions.Packs;
                string shown = Screen("key P");
                Assert.Contains("screen: • tests blade name", shown);
                Assert.Contains("screen: tests thrust name", shown);
                // "+" adds a second pack and makes it the active one (zero-based index 1); "−"
                // brings the count back to one.
                Screen("click +");
                Assert.Equal(2, packs.GetPackCount("tests_blade"));
                Assert.Equal(1, packs.GetActivePackIndex("tests_blade"));
                Screen("click −");
                Assert.Equal(1, packs.GetPackCount("tests_blade"));

                // Selecting the unknown action shows the text from GetRequirementText; selecting
                // the known one shows the cooldown from its usage, 4 seconds.
                shown = Screen("click tests thrust name");
                Assert.Contains("Needs a second rank", shown);
                shown = Screen("click tests cut name");
                Assert.Contains("screen: Cooldown 4 s", shown);
                // Clicking the mode label calls CycleCastMode once, and the redraw reads the new
                // label.
                shown = Screen("click Swing");
                Assert.Equal(1, blade.Cycles);
                Assert.Contains("screen: Lunge", shown);
            }
        }

        /// <summary>
        /// RequestOpenPage opens the book on another plugin's page with no key press. That page's
        /// header shows the identity provider's name and rank. Escape first closes the power card's
        /// detail, and only a second Escape closes the book.
        /// </summary>
        [Fact]
        public void Another_plugins_page_draws_in_the_book_with_its_identity_and_Escape_closes_its_detail_first()
        {
            var card = new JournalPowerCard("tests_power", null, "Storm Cut", "A cut that calls the wind.", "ready", null, true, null);
            var page = new Page { Render = c => { c.DrawTitle("Written by another plugin"); c.DrawPowerGrid("tests_page", new[] { card }); c.DrawPowerDetail("tests_page"); } };
            using (Pages().Register(page))
            {
                Assert.True(Pages().RequestOpenPage("tests_page"));
                string shown = Screen();
                Assert.Contains("screen: Written by another plugin", shown);
                Assert.Contains("screen: Ser Tester  ·  journal rank label III", shown);
                shown = Screen("click Storm Cut");
                Assert.Contains("screen: A cut that calls the wind.", shown);
                Assert.DoesNotContain("calls the wind", Screen("key Escape"));
                Assert.True(Book.IsOpen);
                Screen("key Escape");
                Assert.False(Book.IsOpen);
            }
        }

        /// <summary>
        /// Talent provider with a single tree of two nodes and no rules of its own. It learns
        /// whatever it is asked and records each reset, so the test can check exactly what the page
        /// requested.
        /// </summary>
        private sealed class Talents : ITalentProvider
        {
            internal readonly List<string> Learned = new List<string>();
            internal int Resets;
            private readonly TalentTreeDefinition _tree = new TalentTreeDefinition("tests_tree", "Tree of tests", new[]
            {
                new TalentNodeDefinition("edge", 1, 0, "Keen Edge", "Cuts deeper.", null, "damage"),
                new TalentNodeDefinition("guard", 1, 1, "Iron Guard", "Blocks harder.", null, "defense"),
            });
            public string ProviderId => "tests.talents";
            public IReadOnlyList<TalentTreeDefinition> GetTrees() => new[] { _tree };
            /// <summary>
            /// Returns the key itself, so the page draws raw keys as text.
            /// </summary>
            public string GetText(string key) => key;
            /// <summary>
            /// Rank is fixed at 1; the page shows "1 points" before anything is learned and "0
            /// points" after one node.
            /// </summary>
            public int GetRank(string treeId) => 1;
            /// <summary>
            /// Tiers are 1-based positions in Learned: after learning "edge", tier 1 returns
            /// "edge", and tier 2 is past the count and returns null.
            /// </summary>
            public string GetChoice(string treeId, int tier) => tier <= Learned.Count ? Learned[tier - 1] : null;
            public bool TryLearn(string treeId, string nodeId) { Learned.Add(nodeId); return true; }
            public bool TryReset(string treeId) { Learned.Clear(); Resets++; return true; }
        }

        /// <summary>
        /// "talent learn" learns the first node and spends the single point. Reset asks for
        /// confirmation: the first click leaves Resets at 0, and only the accept click clears
        /// Learned.
        /// </summary>
        [Fact]
        public void A_talent_tree_in_a_page_learns_a_node_and_resets_after_a_second_click()
        {
            var talents = new Talents();
            using (TalentRegistry.Register(talents))
            using (Pages().Register(new Page { Render = c => c.DrawTalentTree("tests_tree") }))
            {
                Pages().RequestOpenPage("tests_page");
                string shown = Screen();
                Assert.Contains("screen: 1 points", shown);
                shown = Screen("click talent learn");
                Assert.Equal(new[] { "edge" }, talents.Learned);
                Assert.Contains("screen: 0 points", shown);
                shown = Screen("click talent reset");
                Assert.Equal(0, talents.Resets);
                shown = Screen("click talent reset accept");
                Assert.Equal(1, talents.Resets);
                Assert.Empty(talents.Learned);
            }
        }

        /// <summary>
        /// Two lookups, each asserted, so a missing chronicle registry or service fails the test
        /// here instead of later.
        /// </summary>
        private static IJournalChronicleService Chronicle()
        {
            Assert.True(MTFoundationPlugin.TryGetJournalChronicle(out IJournalChronicleRegistry chronicles));
            Assert.True(chronicles.TryGet(out IJournalChronicleService service));
            return service;
        }

        /// <summary>
        /// A Guid makes the event id new on every run, so an earlier run's save cannot already hold
        /// it. The first Record returns true and a repeat returns false. A different player id with
        /// a new event is also refused.
        /// </summary>
        [Fact]
        public void The_chronicle_records_an_event_once_per_world_in_the_players_save()
        {
            string eventId = "tests.record." + Guid.NewGuid().ToString("N");
            Assert.True(Chronicle().Record(Me, eventId, "tests_met", "Ragnar"));
            Assert.False(Chronicle().Record(Me, eventId, "tests_met", "Ragnar"));
            Assert.False(Chronicle().Record(Me + 1, eventId + ".other", "tests_met"));

            JournalChronicleEntry entry = Chronicle().GetEntries(Me).Last();
            // The stored id is the world's UID, a colon, then the event id, so the same event can
            // be recorded again in another world.
            Assert.Equal(ZNet.instance.GetWorldUID() + ":" + eventId, entry.EventId);
            Assert.Equal("Meadows", entry.BiomeId);
            Assert.Equal(new[] { "Ragnar" }, entry.Arguments);
            Assert.StartsWith("1\n", Player.m_localPlayer.m_customData["PRIRONOR.Journal.v2.Chronicle"]);
        }

        /// <summary>
        /// Words are added for the key so entries read as sentences with their argument filled in.
        /// The day length is cut to 1 second, so the 1.2-second wait puts the two records on
        /// different days, and therefore on different leaves.
        /// </summary>
        [Fact]
        public void The_guide_opens_the_chronicle_which_lists_a_day_per_leaf()
        {
            Localization.instance.AddWord("tests_met", "Met {0} by the river.");
            long dayLength = EnvMan.instance.m_dayLengthSec;
            try
            {
                // The original length was saved above and is restored in finally, so later tests
                // run on a normal day.
                EnvMan.instance.m_dayLengthSec = 1L;
                Chronicle().Record(Me, "tests.leaf." + Guid.NewGuid().ToString("N"), "tests_met", "Astrid");
                _fixture.Run("wait 1.2");
                Chronicle().Record(Me, "tests.leaf." + Guid.NewGuid().ToString("N"), "tests_met", "Bjorn");
                Screen("key F8", "click journal nav guide");
                string shown = Screen("click open chronicle");
                Assert.Equal("chronicle", Book.ActivePageId);
                // The chronicle opens on the leaf of the latest day, holding only the second
                // entry; "earlier" turns to the previous day's leaf, which holds only the first.
                Assert.Contains("screen: Met Bjorn by the river.", shown);
                Assert.Contains("screen: In journal biome meadows", shown);
                shown = Screen("click earlier");
                Assert.Contains("screen: Met Astrid by the river.", shown);
                Assert.DoesNotContain("Bjorn", shown);
            }
            finally { EnvMan.instance.m_dayLengthSec = dayLength; }
        }

        /// <summary>
        /// Typing filters the settings page down to one entry. "+" raises it from 10 to 11. Reset
        /// needs an accept click before it takes effect.
        /// </summary>
        [Fact]
        public void The_settings_page_finds_edits_and_resets_the_config_of_MT_plugins()
        {
            // The config is read from the plugin's own ConfigFile via BepInEx's chainloader, so
            // the test checks the value the page wrote, not only what it draws.
            ConfigFile config = Chainloader.PluginInfos["elriren.mt.foundation"].Instance.Config;
            var distance = (ConfigEntry<float>)config[new ConfigDefinition("Performance", "NameplateDistance")];
            Screen("key F8", "click journal nav guide");
            Screen("click open settings");
            Assert.Equal("settings", Book.ActivePageId);
            string shown = Screen("type nameplate");
            Assert.Contains("screen: 1 settings, 0 changed", shown);
            Assert.Contains("screen: Nameplate Distance", shown);

            Screen("click +");
            Assert.Equal(11f, distance.Value);
            // After the reset click, the value is unchanged and still counts as one changed
            // setting; only the accept click puts it back to 10.
            Assert.Contains("screen: 1 settings, 1 changed", Screen("click MT Foundation", "click settings reset"));
            Assert.Equal(11f, distance.Value);
            Screen("click reset accept");
            Assert.Equal(10f, distance.Value);
        }
    }
}
