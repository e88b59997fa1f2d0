/*
 * Drives the guild features end to end in a running game host. Each test scripts input as command
 * steps through the fixture's Run. It then checks the returned screen and chat text, the player's
 * custom data, coins and world objects, and reaches private MT types by reflection. The
 * constructor and Dispose bracket every test, snapshotting and restoring custom data, emptying the
 * inventory and removing objects with a Spawned prefix. Helpers enrol the player, take board
 * offers, slay characters, place locations and move the world clock. Tests that change global
 * keys, the clock or circles undo those changes in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Guild: enrolment at the mission board, contracts accepted, advanced by a kill and claimed.</summary>
    [Collection("host")]
    public sealed class GuildTests : IDisposable
    {
        private readonly HostFixture _f;
        /// <summary>
        /// Copy of the player's custom data taken before the test runs. Dispose writes it back
        /// after clearing, so keys a test adds, such as membership or contracts, do not reach the
        /// next test.
        /// </summary>
        private readonly Dictionary<string, string> _data;

        /// <summary>
        /// Runs before every test, since xUnit builds a new instance per test. Reset runs first.
        /// The custom data is then copied into a new dictionary rather than referenced, because
        /// Dispose clears the live one before restoring from this copy.
        /// </summary>
        public GuildTests(HostFixture fixture)
        {
            _f = fixture;
            _f.Reset();
            _data = new Dictionary<string, string>(Me.m_customData);
            // The inventory starts empty, so coin counts are exact. Enrol adds 100 coins and the
            // 20 fee leaves the 80 that many tests assert.
            Me.GetInventory().RemoveAll();
        }

        public void Dispose()
        {
            // Escape closes any window the test left open, so leftover UI does not catch the next
            // test's clicks.
            _f.Run("key Escape", "wait 0.1");
            // Clearing before copying back drops keys added during the test instead of only
            // overwriting the saved ones.
            Me.m_customData.Clear();
            foreach (var pair in _data) Me.m_customData[pair.Key] = pair.Value;
            // Only networked objects whose name begins with a Spawned prefix are destroyed here.
            // ToList fixes the set before Destroy runs over it. Objects under other names are
            // removed by each test's own finally block.
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
                .Where(g => Spawned.Any(g.name.StartsWith)).ToList()) ZNetScene.instance.Destroy(go);
            Me.GetInventory().RemoveAll();
            _f.Run("wait 0.1");
        }

        /// <summary>
        /// Prefixes Dispose removes. MT_Guild_ covers boards, guards and banners. MT_Barbaro covers
        /// both the troop and the leader names the spawner test looks for.
        /// </summary>
        private static readonly string[] Spawned = { "MT_Guild_", "MT_BuzonGremio", "MT_PuestoMercadoGremio", "MT_TiendaArmasGremio", "MT_Barbaro" };

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Spawns a prefab and waits half a second, then runs the caller's step, usually an
        /// interact. It ends with a screen step, so the returned text includes what the opened
        /// window shows.
        /// </summary>
        private string Spawn(string prefab, string then) => _f.Run("devcommands", "spawn " + prefab, "devcommands", "wait 0.5", then, "wait 0.3", "screen");

        /// <summary>
        /// Reads a public property by name. GetProperty returns null for a missing name, so a wrong
        /// name ends in a NullReferenceException rather than a null value.
        /// </summary>
        private static object Prop(object o, string name) => o.GetType().GetProperty(name).GetValue(o);

        /// <summary>The player's open contracts, read the way the board reads them.</summary>
        private static IEnumerable<object> Contracts()
        {
            // throwOnError is true, so a missing store type fails the test at this line.
            Type store = System.Reflection.Assembly.Load("MT").GetType("PRIRONOR.Guild.Persistence.GuildMissionContractStore", true);
            // TryGetOpenContracts has an out parameter. Reflection writes it back into the args
            // array, so after Invoke args[1] holds the contracts.
            var args = new object[] { Me, null };
            // A new store instance is made on each call, with the nonpublic constructor allowed by
            // the true argument, so no store object is kept between reads.
            store.GetMethod("TryGetOpenContracts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Activator.CreateInstance(store, true), args);
            return ((System.Collections.IEnumerable)args[1]).Cast<object>();
        }

        /// <summary>The player deals the character a blow it can't survive.</summary>
        private static void Slay(Character target)
        {
            // The hit is placed at the target's own position with a slash value far above the
            // health of the characters these tests kill.
            var hit = new HitData { m_point = target.transform.position };
            hit.m_damage.m_slash = 100000f;
            // The player is made the attacker. Kill-counted contracts, bounty payouts and boss
            // standing in the tests below all depend on that kill credit.
            hit.SetAttacker(Me);
            target.Damage(hit);
        }

        /// <summary>
        /// Counts by the coins' shared name token, not by the "Coins" prefab name that AddItem
        /// takes.
        /// </summary>
        private static int Coins => Me.GetInventory().CountItems("$item_coins");

        /// <summary>The world's clock, which tests move on and put back.</summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<ZNet, double> NetTime = HarmonyLib.AccessTools.FieldRefAccess<ZNet, double>("m_netTime");

        /// <summary>A board in front of the player; interacting as a non-member opens enrolment, the name is typed and Enter joins.</summary>
        private string Enrol()
        {
            // These 100 coins cover the enrolment fee. Tests that need more add them separately.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 100);
            // The board is spawned and used in one script: the name is typed, Return submits it,
            // and the returned text carries the welcome line.
            return _f.Run("devcommands", "spawn MT_Guild_Mission_Board_v2", "devcommands", "wait 0.5",
                "interact MT_Guild_Mission_Board", "wait 0.2", "type Rolf", "key Return", "wait 0.3");
        }

        /// <summary>The open board is closed and taken down, and a new one is put up in front of the player and opened.</summary>
        private void ReplaceBoard()
        {
            // The board window is closed before its object is destroyed.
            _f.Run("key Escape", "wait 0.1");
            // Every object with the board prefix is destroyed, so the following interact step can
            // only reach the new board.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => v.name.StartsWith("MT_Guild_Mission_Board"))) ZNetScene.instance.Destroy(view.gameObject);
            _f.Run("devcommands", "spawn MT_Guild_Mission_Board_v2", "devcommands", "wait 0.5", "interact MT_Guild_Mission_Board", "wait 0.2");
        }

        [Fact]
        public void EnrollingAtTheBoardTakesTheFeeAndOpensTheBoard()
        {
            // Enrol's returned text is what the welcome check reads.
            string said = Enrol();
            Assert.Contains("Welcome to the guild, Rolf!", said);
            // Membership is stored as the string "1" under a versioned key in custom data. Dispose
            // later restores the snapshot without it.
            Assert.Equal("1", Me.m_customData["PRIRONOR.Guild.v2.Membership"]);
            Assert.Equal("Rolf", Me.m_customData["PRIRONOR.Guild.v2.AdventurerName"]);
            // 100 coins added to an empty inventory and 80 left means the fee taken was 20.
            Assert.Equal(80, Coins);
            Assert.Contains("guild_board_tab_missions", _f.Run("screen"));
        }

        /// <summary>Each board draws its own offers: boards are put up until an offer of that type that fits is taken; its mission.</summary>
        private object TakeOffer(string type, Func<object, bool> fits)
        {
            // Loops over boards until an offer fits. The assert at the top of each pass bounds the
            // loop.
            for (int board = 0; ; board++)
            {
                // Checked before the board is used, so board index 9 is the last attempt. Reaching
                // 10 fails with the offer type in the message.
                Assert.True(board < 10, "no fitting " + type + " offered");
                if (board > 0)
                {
                    // The unfitting contract accepted on the previous pass is dropped from custom
                    // data before the next board goes up. That keeps Contracts().Single() below
                    // down to one entry.
                    Me.m_customData.Remove("PRIRONOR.Guild.v2.MissionContracts");
                    ReplaceBoard();
                }
                // Clicks card faces 1, 2 and 3 in turn and keeps the first whose screen has a line
                // matching "screen: <type> <number> <word>". For Hunt that is a count and one word
                // after it. FirstOrDefault returns 0 when none match, since the range starts at 1.
                int card = Enumerable.Range(1, 3).FirstOrDefault(k => _f.Run("click guild_face_type… #" + k, "wait 0.1", "screen").Split('\n').Any(line => System.Text.RegularExpressions.Regex.IsMatch(line, "^screen: " + type + @" \d+ \w+$")));
                // No face of this type on this board: the next pass puts up another.
                if (card == 0) continue;
                _f.Run("click guild_face_type… #" + card, "wait 0.1", "click guild_journal_accept", "wait 0.2");
                // Single also asserts that exactly one contract is open, which the removal above
                // keeps true.
                object offered = Prop(Contracts().Single(), "Mission");
                // An offer that fails the caller's test stays accepted until the next pass removes
                // it.
                if (fits(offered)) return offered;
            }
        }

        [Fact]
        public void AHuntContractIsAcceptedAdvancedByAKillAndClaimed()
        {
            Enrol();
            // A hunt that counts in this all-Meadows world.
            object mission = TakeOffer("Hunt", offered =>
            {
                // A mission with no destination biome counts where it lists LocalBiomes. One with
                // a destination counts only there. Either way Meadows has to apply.
                string destination = (string)Prop(offered, "DestinationBiome");
                return string.IsNullOrEmpty(destination) ? ((string[])Prop(offered, "LocalBiomes")).Contains("Meadows") : destination == "Meadows";
            });
            // The objective id doubles as the prefab name spawned and as the name prefix searched
            // below.
            string prey = (string)Prop(mission, "ObjectiveId");
            int count = (int)Prop(mission, "ObjectiveCount");
            // One prey is spawned and slain per required kill.
            for (int i = 0; i < count; i++)
            {
                _f.Run("devcommands", "spawn " + prey, "devcommands");
                // Last picks a character whose name starts with the objective id after the new
                // spawn.
                Character deer = Character.GetAllCharacters().Last(c => c.name.StartsWith(prey));
                Slay(deer);
                // A short wait lets each kill be counted before the next spawn.
                _f.Run("wait 0.3");
            }
            // Progress must equal the count exactly, one per kill.
            Assert.Equal(count, (int)Prop(Contracts().Single(), "Progress"));
            // The ready chip on the contracts tab marks the contract as claimable.
            Assert.Contains("guild_face_chip_ready", _f.Run("click guild_board_tab_contracts", "wait 0.1", "screen"));
            _f.Run("click guild_journal_claim_reward", "wait 0.3");
            // The 80 left after enrolment is the baseline that the claimed reward must raise.
            Assert.True(Coins > 80, "the reward is paid in coins");
            // Claiming removes the contract from the open list.
            Assert.Empty(Contracts());
        }

        [Fact]
        public void TheMailboxOpensForAMemberWithTheWelcomeLetter()
        {
            // Enrolment comes first so the mailbox opens for a member.
            Enrol();
            string said = Spawn("MT_BuzonGremio", "interact MT_BuzonGremio");
            // The arrival notice and the greeting both show when the mailbox is used.
            Assert.Contains("guild_mail_arrived", said);
            Assert.Contains("guild_mail_greeting", said);
        }

        [Fact]
        public void TheBoardShowsNewsRankingBountiesExpeditionsAndPostings()
        {
            Enrol();
            // Splitting on "guild_news_" gives more than two parts only when the text holds that
            // token at least twice, for example the title plus an entry or the empty-state line.
            Assert.True(_f.Run("click guild_news_title", "wait 0.1", "screen").Split("guild_news_").Length > 2, "the news tab lists news or says it has none");
            // A new member is rank F. Points, the points needed and the place may be any numbers.
            Assert.Matches(@"screen: You: rank F, \d+/\d+ points, place \d+", _f.Run("click guild_ranking_title", "wait 0.1", "screen"));
            // The postings tab offers the form that opens a new posting.
            Assert.Contains("post_open_form", _f.Run("click post_tab", "wait 0.1", "screen"));
            // The bounties tab shows its accept button.
            Assert.Contains("guild_bounties_aceptar", _f.Run("click guild_bounties_title", "wait 0.1", "screen"));
        }

        [Fact]
        public void AStandTradesWithAMemberAndTheArmoryHeals()
        {
            // Before enrolment the stand must not open its market. This Spawn also leaves the
            // stand in place for the member's interact below.
            Assert.DoesNotContain("market_title", Spawn("MT_PuestoMercadoGremio", "interact MT_PuestoMercadoGremio"));
            Enrol();
            Assert.Contains("market_title", _f.Run("interact MT_PuestoMercadoGremio", "wait 0.2", "screen"));
            _f.Run("key Escape", "wait 0.1");
            // Health is set low so the armory's alternate use has something to heal.
            Me.SetHealth(10f);
            Spawn("MT_TiendaArmasGremio", "interact alt MT_TiendaArmasGremio");
            // 80 after enrolment and 55 after healing means the armory charged 25.
            Assert.Equal(55, Coins);
            // Health must be back to its maximum after the heal.
            Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
        }

        [Fact]
        public void TheWheelOverAStandsListBringsItsNinthOfferIntoViewToBeBought()
        {
            Enrol();
            // Eikthyr beaten, the material stand offers more than the eight rows its list shows.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            // The global key is removed in finally, so later tests see the world's keys as before.
            try
            {
                string shown = Spawn("MT_PuestoMercadoGremio", "interact MT_PuestoMercadoGremio");
                // The market window type is found by name in the MT assembly.
                Type window = System.Reflection.Assembly.Load("MT").GetType("PRIRONOR.Trade.Runtime.MarketTradeWindow", true);
                // Instance is static and CurrentEntries is an instance property, so one flag set
                // covering both is used for the two lookups.
                var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
                object open = window.GetProperty("Instance", flags).GetValue(null);
                // Display names in list order. names[8] is the ninth entry, one past the eight
                // rows the list shows.
                var names = ((System.Collections.IEnumerable)window.GetProperty("CurrentEntries", flags).GetValue(open)).Cast<object>().Select(r => (string)Prop(r, "DisplayName")).ToList();
                // The ninth name must be missing from the first screen. The trailing newline stops
                // a longer name with the same start from matching.
                Assert.DoesNotContain("screen: " + names[8] + "\n", shown);
                // The pointer rests on the list where the first row was clicked, and the wheel turns down there.
                Assert.Contains("screen: " + names[8] + "\n", _f.Run("click " + names[0], "scroll -3", "screen"));
                // Clicking the ninth row selects it, and the second market_buy match buys it.
                _f.Run("click " + names[8], "click market_buy #2", "wait 0.2");
                // One of the ninth item in the inventory confirms the purchase.
                Assert.Equal(1, Me.GetInventory().CountItems(names[8]));
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"); }
        }

        /// <summary>
        /// Resolves a type under the PRIRONOR.Guild namespace in the MT assembly, throwing at once
        /// if it is absent.
        /// </summary>
        private static Type G(string name) => System.Reflection.Assembly.Load("MT").GetType("PRIRONOR.Guild." + name, true);

        [Fact]
        public void TheServerBuildsACampWithItsBoardAndMailboxInTheStartCellWhereTheGuildDirectoryFindsIt()
        {
            // Arguments for TryGetPlannedSite: the world id, cell 0,0, the world generator and an
            // out Vector3 that reflection writes into args[4].
            object[] args = { ZNet.instance.GetWorldUID(), 0, 0, WorldGenerator.instance, null };
            Assert.True((bool)G("World.GuildCampCellSpawner").GetMethod("TryGetPlannedSite", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args));
            var site = (Vector3)args[4];
            // The player is moved onto the planned site so the camp is built where they stand.
            Me.transform.position = site;
            // An 11 second wait gives the camp time to be placed, and its log line comes back in
            // the returned text.
            string said = _f.Run("wait 11");
            // Everything within 30 m on the XZ plane counts as camp. The same list is destroyed in
            // finally.
            List<GameObject> camp = UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
                .Where(g => Utils.DistanceXZ(g.transform.position, site) < 30f).ToList();
            try
            {
                // The log must name the generated cell 0,0.
                Assert.Contains("Placed Guild camp perimeter in generated cell 0,0.", said);
                Assert.Contains(camp, g => g.name.StartsWith("MT_Guild_Mission_Board"));
                Assert.Contains(camp, g => g.name.StartsWith("MT_BuzonGremio"));
                // The guild directory that other plugins ask now knows the camp as built.
                Assert.True(PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetGuildDirectory(out var guilds));
                // The directory's nearest guild must be the very site planned above and flagged
                // exact.
                Assert.True(guilds.TryFindNearest(site, out Vector3 nearest, out bool exact));
                Assert.Equal(site, nearest);
                Assert.True(exact);
            }
            finally
            {
                // The player is skipped because standing on the site puts them within the 30 m
                // radius.
                foreach (GameObject go in camp) if (go != null && go != Me.gameObject) ZNetScene.instance.Destroy(go);
            }
        }

        /// <summary>
        /// Sets a private instance field by name. It is used for the player's placement ghost and
        /// the spawner's timer.
        /// </summary>
        private static void Field(object o, string name, object value) =>
            o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(o, value);

        [Fact]
        public void TheOutpostBannerGoesOnlyBesideAnActivatedCircleSellsItToTheGuildAndItsBreakFreesIt()
        {
            // Enrolment comes first so the banner can be sold to the guild.
            Enrol();
            _f.Run("key Escape");
            // Home plus 2 m along z, within reach of the interact step.
            Vector3 at = _f.Home + new Vector3(0f, 0f, 2f);
            GameObject prefab = ZNetScene.instance.GetPrefab("MT_Guild_Outpost_Banner_v2");
            // The circle is made[0]. Every later owner lookup reads it from there, and finally
            // destroys everything in the list.
            var made = new List<GameObject> { UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_CirculoAntiguo"), at, Quaternion.identity) };
            try
            {
                // A free ancient circle (a world circle's owner follows its cell by default).
                made[0].GetComponent<ZNetView>().GetZDO().Set("mt_circulo_dueno", 1);
                // The circle must be activated by this player before any banner can count as
                // beside it.
                Assert.Contains("Circle activated", _f.Run("wait 0.1", "interact MT_CirculoAntiguo", "wait 0.5"));
                // m_forceDisableInit is set only around the ghost's Instantiate, so the ghost's
                // ZNetView does not initialise. It is cleared at once so later objects initialise
                // normally.
                ZNetView.m_forceDisableInit = true;
                GameObject ghost = UnityEngine.Object.Instantiate(prefab, at + new Vector3(0f, 0f, 30f), Quaternion.identity);
                ZNetView.m_forceDisableInit = false;
                made.Add(ghost);
                // The ghost is handed to the player as the current placement, 30 m off the circle.
                Field(Me, "m_placementGhost", ghost);
                // At 30 m the placement is refused with the distance message.
                Assert.Matches(@"Place the banner within \d+ m of an ancient circle you activated\.", _f.Run("wait 0.1"));
                // The private placement status reads Invalid at that distance.
                Assert.Equal("Invalid", Me.GetType().GetField("m_placementStatus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Me).ToString());
                // Moved 3 m from the circle, the same ghost must become Valid.
                ghost.transform.position = at + new Vector3(3f, 0f, 0f);
                _f.Run("wait 0.1");
                Assert.Equal("Valid", Me.GetType().GetField("m_placementStatus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Me).ToString());
                // The ghost is taken off the player before it is destroyed, so the player never
                // refers to a destroyed object.
                Field(Me, "m_placementGhost", null);
                ZNetScene.instance.Destroy(ghost);

                // A real banner at the valid spot. SetCreator makes the player its builder, which
                // the seller id below checks.
                GameObject banner = UnityEngine.Object.Instantiate(prefab, at + new Vector3(3f, 0f, 0f), Quaternion.identity);
                made.Add(banner);
                banner.GetComponent<Piece>().SetCreator(Me.GetPlayerID(), default);
                _f.Run("wait 0.5");
                // The TeleportCircle component is fetched by type name and its Info read by
                // reflection.
                object info = Prop(made[0].GetComponent("TeleportCircle"), "Info");
                // After the wait the circle belongs to the guild.
                Assert.Equal("Guild", Prop(info, "Owner").ToString());
                // The player is recorded as seller.
                Assert.Equal(Me.GetPlayerID(), (long)Prop(info, "SellerId"));
                // m_onDestroyed is invoked directly, which runs the banner's destruction handlers
                // without damaging the piece.
                banner.GetComponent<WearNTear>().m_onDestroyed();
                _f.Run("wait 0.3");
                // With the banner gone, the circle is Free again.
                Assert.Equal("Free", Prop(Prop(made[0].GetComponent("TeleportCircle"), "Info"), "Owner").ToString());
            }
            finally
            {
                // Cleared again in finally in case an assert failed while the ghost was still set.
                Field(Me, "m_placementGhost", null);
                foreach (GameObject go in made) if (go != null) ZNetScene.instance.Destroy(go);
                // Discovered circles are reset so the next test starts without these.
                ForgetCircles();
            }
        }

        [Fact]
        public void TravelToAGuildCircleCostsTheFare()
        {
            // This test does not enrol, so these 100 coins are the player's only coins.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 100);
            Vector3 first = _f.Home + new Vector3(0f, 0f, 2f);
            var made = new List<GameObject>();
            try
            {
                // Two circles 16 m apart. The first is activated before the second is made.
                foreach (Vector3 at in new[] { first, first + new Vector3(16f, 0f, 0f) })
                {
                    made.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_CirculoAntiguo"), at, Quaternion.identity));
                    // The first circle gets 1, the value the banner tests use for a free circle.
                    // The second gets 2, the value the guild-circle tests use.
                    made[made.Count - 1].GetComponent<ZNetView>().GetZDO().Set("mt_circulo_dueno", made.Count == 1 ? 1 : 2);
                    // The player stands 2 m in front of each circle so the interact reaches it.
                    Me.transform.position = at - new Vector3(0f, 0f, 2f);
                    Assert.Contains("Circle activated", _f.Run("wait 0.1", "interact MT_CirculoAntiguo", "wait 0.5"));
                }
                Me.transform.position = first - new Vector3(0f, 0f, 2f);
                // Travel is chosen at the first circle, and three seconds are allowed for the
                // trip.
                string said = _f.Run("interact MT_CirculoAntiguo", "wait 0.2", "click Travel", "wait 3");
                // Arrival means ending within 1 m of the second circle. The message reports where
                // the player ended up.
                Assert.True(Vector3.Distance(Me.transform.position, made[1].transform.position) < 1f, "player at " + Me.transform.position);
                // 100 down to 80 means the fare was 20.
                Assert.Equal(80, Coins);
                // The fare must not have been refused by the ledger.
                Assert.DoesNotContain("Travel fare ledger rejected", said);
            }
            finally
            {
                foreach (GameObject go in made) if (go != null) ZNetScene.instance.Destroy(go);
                ForgetCircles();
            }
        }

        [Fact]
        public void AGuildCircleKeepsItsOutpostLedger()
        {
            // A guild circle, 30 m from home.
            GameObject circle = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_CirculoAntiguo"), _f.Home + new Vector3(0f, 0f, 30f), Quaternion.identity);
            circle.GetComponent<ZNetView>().GetZDO().Set("mt_circulo_dueno", 2);
            try
            {
                string said = _f.Run("wait 11");
                // The ledger key must be non-empty after the wait. The returned text is passed as
                // the message so the log shows on failure.
                Assert.False(string.IsNullOrEmpty(circle.GetComponent<ZNetView>().GetZDO().GetString("mt_guild_outpost_ledger_v2", "")), said);
            }
            finally
            {
                Clear(circle.transform.position, 20f);
            }
        }

        [Fact]
        public void AGuildOutpostPastItsGroundStagesBuildsAnUpgradeFromTheCatalog()
        {
            // The circle is put 200 m out from home.
            GameObject circle = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_CirculoAntiguo"), _f.Home + new Vector3(0f, 0f, 200f), Quaternion.identity);
            ZDO zdo = circle.GetComponent<ZNetView>().GetZDO();
            zdo.Set("mt_circulo_dueno", 2);
            // The ledger is seeded with a prepared state so the outpost starts past its ground
            // stages.
            zdo.Set("mt_guild_outpost_ledger_v2", "1|500|0|0|5|0|5|0\n");
            // The ground around the circle is loaded (the player stands there for no frame), beyond the 100 m the building keeps from players.
            Me.transform.position = circle.transform.position;
            // ZoneSystem.Update is called once by reflection while the player stands at the
            // circle, so its ground loads. The player is back home before any frame runs.
            typeof(ZoneSystem).GetMethod("Update", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ZoneSystem.instance, null);
            Me.transform.position = _f.Home;
            try
            {
                // Two 11 second waits give the outpost time to build.
                string said = _f.Run("wait 11", "wait 11");
                // A stone floor piece must exist whose blueprint operation value ends in ":5:0".
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ZNetView>(), v => v.GetZDO() != null && v.GetZDO().GetString("mt_blueprint_operation_v2", "").EndsWith(":5:0") && v.name.StartsWith("stone_floor_2x2"));
                // The ledger and the controller's StatusReason are joined, so the check passes if
                // either holds the marker and the failure shows both.
                Assert.Contains("|5|1|", zdo.GetString("mt_guild_outpost_ledger_v2", "") + Prop(circle.GetComponent(G("Outposts.GuildOutpostController")), "StatusReason"));
            }
            finally
            {
                // 80 m around the circle clears it and anything it built.
                Clear(circle.transform.position, 80f);
                ForgetCircles();
            }
        }

        [Fact]
        public void ABountyTakenAtTheBoardRaisesAnOutlawCampNearbyAndItsOutlawsDefeatPaysTheGold()
        {
            Enrol();
            Vector3 camp = Vector3.zero;
            try
            {
                // While registered, the combat ladder answers 3 for every player. Disposing the
                // registration at the end of the using ends that answer.
                using (PRIRONOR.Foundation.Public.Progression.CombatLadder.Register(p => 3))
                {
                    string accepted = _f.Run("click guild_bounties_title", "wait 0.1", "click guild_bounties_aceptar", "wait 0.2");
                    // The bounty pays 140 gold. 80 after enrolment plus 140 is the 220 asserted
                    // after the kill.
                    Assert.Matches(@"Bounty accepted: .+ in .+, 140 gold\.", accepted);
                    // Its clues in chat, as one sentence.
                    Assert.Matches(@"(?m)\] Hunt .+: look for clues in [^.]+\.$", accepted);
                    // Site is a private static of the bounty hunt type. It returns a value with X
                    // and Z fields, read by reflection.
                    object site = G("Missions.Bounties.GuildBountyHunt").GetMethod("Site", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { Me });
                    // The camp point gets a fixed height of 34 between X and Z.
                    camp = new Vector3((float)site.GetType().GetField("X").GetValue(site), 34f, (float)site.GetType().GetField("Z").GetValue(site));
                    // The player stands 30 m from the camp. The smoke token must show within 2.5
                    // seconds.
                    Me.transform.position = camp + new Vector3(0f, 0f, 30f);
                    Assert.Contains("guild_bounty_smoke", _f.Run("wait 2.5"));
                }
                // Single requires exactly one outlaw with this name prefix.
                Character outlaw = Character.GetAllCharacters().Single(c => c.name.StartsWith("MT_Bounty_Garreth"));
                Slay(outlaw);
                // The defeat is recorded in custom data as "1".
                Assert.Equal("1", Me.m_customData["mt_guild_bounty_defeated_garreth"]);
                Assert.Equal(220, Coins);
            }
            finally
            {
                // 60 m around the camp is cleared, and the player is sent home.
                Clear(camp, 60f);
                Me.transform.position = _f.Home;
            }
        }

        [Fact]
        public void AMembersStandingIsAnsweredToOtherPluginsAndTheJournalShowsTheGuildPage()
        {
            // The standing service must be registered before the player joins.
            Assert.True(PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetAdventurerStanding(out var standing));
            // A non-member has no rank to report.
            Assert.False(standing.TryGetRank(Me, out _));
            Enrol();
            _f.Run("key Escape", "wait 0.1");
            Assert.True(standing.TryGetRank(Me, out int rank));
            // Rank F is reported as 0.
            Assert.Equal(0, rank);
            // The journal page carries both the name line and the rank label.
            string shown = GuildPage();
            Assert.Contains("Rolf  ·  journal rank label F", shown);
            Assert.Contains("screen: Rank F", shown);
        }

        /// <summary>What the journal shows, opened at its guild page.</summary>
        private string GuildPage(string tab = "guild_tab_progress")
        {
            // The journal opens at guild_missions. Finally closes it as UserDismissed even when
            // the script throws.
            PRIRONOR.Journal.UI.JournalBookWindow.Instance.Open("guild_missions");
            try { return _f.Run("wait 0.1", "click " + tab, "wait 0.1", "screen"); }
            finally { PRIRONOR.Journal.UI.JournalBookWindow.Instance.Close(PRIRONOR.Foundation.Public.Focus.FocusCloseReason.UserDismissed); }
        }

        [Fact]
        public void ARankPlacementOnJoiningIsShownWithItsPointsOnTheJournalsStandingTab()
        {
            // A combat ladder rank of 2 places the new member at D without any points.
            using (PRIRONOR.Foundation.Public.Progression.CombatLadder.Register(p => 2))
                Assert.Contains("The guild places you at rank D.", Enrol());
            // Escape closes the board before the journal opens.
            _f.Run("key Escape", "wait 0.1");
            string shown = GuildPage();
            // "0 / 4500" is the rank D points bar with no points. Rank F must not appear.
            Assert.Contains("screen: 0 / 4500", shown);
            Assert.DoesNotContain("screen: Rank F", shown);
        }

        [Fact]
        public void AHiringPostedAtTheBoardEscrowsItsPayAndWithdrawingItPaysItBack()
        {
            Enrol();
            // The form is scrolled to its end (the pointer over it) to reach the publish button.
            _f.Run("click post_tab", "wait 0.2", "click post_open_form", "wait 0.1", "click post_trade_0", "key End", "wait 0.1", "click post_publish", "wait 0.3");
            // 80 minus the coins left being 40 means the posting held 40 in escrow.
            Assert.Equal(40, 80 - Coins);
            // Withdrawing pays the 40 back within the 7 second wait.
            Assert.Contains("You were paid 40 coins.", _f.Run("click post_withdraw", "wait 7"));
            // The player is back at the 80 left after enrolment.
            Assert.Equal(80, Coins);
        }

        /// <summary>
        /// The cell under which the hiring tests add the altar location and from which they remove
        /// it in finally.
        /// </summary>
        private static readonly Vector2i AltarCell = new Vector2i(9100, 9100);

        /// <summary>A member with coins hires trackers to an altar 600 m away by a button of the board's first scout card
        /// (Accompany, then Dispatch). Scouts are all away on some boards and days, and each board offers its own places:
        /// boards are put up a step aside until one offers the altar.</summary>
        private void Hire(string mode)
        {
            // 400 coins for the hire, on top of what Enrol adds.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 400);
            // The altar is registered 600 m east of home under the Eikthyrnir prefab name.
            ZoneSystem.instance.m_locationInstances[AltarCell] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "Eikthyrnir" }, m_position = _f.Home + new Vector3(600f, 0f, 0f) };
            // The private static _world is set to null so it is filled again, with the altar just
            // added.
            G("Runtime.GuildScoutLocations").GetField("_world", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Enrol();
            // Each pass reads the expeditions tab. While the altar motive is missing, the player
            // moves 3 m further along x and a new board goes up.
            for (int board = 1; !_f.Run("click guild_board_tab_expeditions", "wait 0.1", "screen").Contains("scout_motive_eikthyr"); board++)
            {
                // Boards 1 to 11 may be replaced. The twelfth pass fails.
                Assert.True(board < 12, "no board offers the altar");
                Me.transform.position = _f.Home + new Vector3(3f * board, 0f, 0f);
                ReplaceBoard();
            }
            // The buttons lie below the fold (the list is scrolled with the pointer over it); the first press asks for the
            // places, which were placed after the board first asked for them, and the second sends the company out.
            string press = "click guild_expedi… #" + (mode == "Accompany" ? 1 : 2);
            // The destination is picked, the list scrolled to its end, and the same button pressed
            // twice with a wait after each press.
            _f.Run("click guild_scout_dest_eikthyr", "key End", "wait 0.1", press, "wait 0.3", press, "wait 0.3");
        }

        /// <summary>The player's own open expedition, as the board reads it (null when none).</summary>
        private static object Mine() =>
            G("Expeditions.Runtime.ExpeditionClient").GetMethod("Mine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { Me });

        /// <summary>The player's own expedition sent the command the board's buttons send.</summary>
        private static void Send(string command)
        {
            // Send has several overloads. The one with three parameters is taken.
            System.Reflection.MethodInfo send = G("Expeditions.Runtime.ExpeditionClient").GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).First(m => m.Name == "Send" && m.GetParameters().Length == 3);
            // Send's first parameter is an enum, so the command name is parsed into it. The
            // player's expedition and a null third argument follow.
            send.Invoke(null, new[] { Enum.Parse(send.GetParameters()[0].ParameterType, command), Mine(), null });
        }

        [Fact]
        public void GuidesHiredToAccompanyThePlayerGatherBesideThemWhenTheyDepartAndTheExpeditionIsLostWithTheLastOfThem()
        {
            try
            {
                Hire("Accompany");
                // The wait lets the hire settle before Depart.
                _f.Run("wait 4");
                Send("Depart");
                _f.Run("wait 3");
                // At least one guide must be within 30 m of the player after departure.
                Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("MT_Aventurero") && Utils.DistanceXZ(c.transform.position, Me.transform.position) < 30f);
                // The company is lost with its last guide: the expedition ends.
                Assert.NotNull(Mine());
                // ToList copies the guides before the loop, so each death does not change the
                // sequence being walked.
                foreach (Character guide in Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Aventurero")).ToList()) Slay(guide);
                _f.Run("wait 3");
                // With the last guide dead, no expedition is open.
                Assert.Null(Mine());
            }
            finally
            {
                // Retreat then Finish close the expedition in whatever state the test left it.
                Send("Retreat");
                _f.Run("wait 1");
                Send("Finish");
                _f.Run("wait 3");
                // Guides still alive, the map pin within 200 m of the altar and the altar location
                // are all removed.
                foreach (Character guide in Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Aventurero")).ToList()) ZNetScene.instance.Destroy(guide.gameObject);
                Minimap.instance.RemovePin(_f.Home + new Vector3(600f, 0f, 0f), 200f);
                ZoneSystem.instance.m_locationInstances.Remove(AltarCell);
            }
        }

        [Fact]
        public void ScoutsDispatchedToAnAltarAreChargedAndComeBackWithTheirReport()
        {
            // Four game days in seconds. They are added to the clock below and taken off in
            // finally.
            double start = NetTime(ZNet.instance), days = EnvMan.instance.m_dayLengthSec * 4.0;
            try
            {
                // Hired at the board by the scout card's Dispatch button (trackers sent on their own).
                Hire("Dispatch");
                _f.Run("wait 7");
                // Hire adds 400 and Enrol 100, and the fee takes 20, leaving 480. 330 left means
                // the dispatch cost 150.
                Assert.Equal(330, Coins);
                // The clock jumps four days past the start so the scouts' trip is over.
                NetTime(ZNet.instance) = start + days;
                // The scouts' return shows within 7 seconds.
                Assert.Contains("guild_scout_back", _f.Run("wait 7"));
                // Their report is stored under a custom data key with the mt_exp_letter. prefix.
                Assert.Contains(Me.m_customData.Keys, k => k.StartsWith("mt_exp_letter."));
            }
            finally
            {
                // The reported expedition is closed, so that the board hires again.
                Send("Finish");
                _f.Run("wait 3");
                Minimap.instance.RemovePin(_f.Home + new Vector3(600f, 0f, 0f), 200f);
                ZoneSystem.instance.m_locationInstances.Remove(AltarCell);
                // Subtracting the days rather than resetting to start keeps the time that passed
                // during the test.
                NetTime(ZNet.instance) -= days;
            }
        }

        /// <summary>A bandit placed surrendered at once (a fresh bandit would fight first) before the player; Use opens the talk that offers mercy.</summary>
        private ZDO SurrenderedBandit()
        {
            // The bandit is made 2 m in front of the player so the Use step reaches it.
            GameObject bandit = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_BarbaroNomada"), Me.transform.position + Me.transform.forward * 2f, Quaternion.identity);
            bandit.GetComponent<ZNetView>().GetZDO().Set("mt_bandido_rendido", true);
            // The spare option on screen shows the mercy window opened.
            Assert.Contains("bandit_mercy_spare", _f.Run("wait 0.1", "interact MT_BarbaroNomada", "wait 0.2", "screen"));
            return bandit.GetComponent<ZNetView>().GetZDO();
        }

        [Fact]
        public void ASurrenderedBanditSparedAtItsMercyWindowFollowsThePlayerUntilGivenItsFreedom()
        {
            ZDO bandit = SurrenderedBandit();
            // Sparing it recruits the bandit.
            Assert.Contains("bandit_slave_recruited", _f.Run("click bandit_mercy_spare", "wait 0.5"));
            // Sparing clears the surrender flag in the bandit's ZDO.
            Assert.False(bandit.GetBool("mt_bandido_rendido"));
            // The player's id is stored as the follower's leader.
            Assert.Equal(Me.GetPlayerID(), bandit.GetLong("mt_bandido_esclavo_lider"));
            // The follower's owner reopens the window with the alternate Use.
            _f.Run("key Escape", "wait 0.1", "interact alt MT_BarbaroNomada", "wait 0.2", "click bandit_freedom_option", "wait 0.5");
            // 0 is the value with no leader set.
            Assert.Equal(0L, bandit.GetLong("mt_bandido_esclavo_lider"));
        }

        [Fact]
        public void ASurrenderedBanditExecutedAtItsMercyWindowDies()
        {
            SurrenderedBandit();
            // Execution is chosen in the same mercy window.
            _f.Run("click bandit_mercy_execute", "wait 0.5");
            // No live character with the bandit prefix may remain. A dead one may still be listed.
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("MT_BarbaroNomada") && !c.IsDead());
        }

        /// <summary>Places a registered location as the world places one: each of its pieces at its spot.</summary>
        private static void PlaceLocation(string name, Vector3 at)
        {
            // Jotunn's ZoneManager keeps its custom locations in a private Locations dictionary
            // keyed by name. The entry's prefab gives the layout.
            var locations = (System.Collections.IDictionary)typeof(Jotunn.Managers.ZoneManager).GetField("Locations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Jotunn.Managers.ZoneManager.Instance);
            Transform location = ((Jotunn.Entities.CustomLocation)locations[name]).Prefab.transform;
            // Only the prefab's direct children are made, each offset from the given point by its
            // local position and turned by its local rotation. The location's own rotation is not
            // applied.
            for (int i = 0; i < location.childCount; i++)
                UnityEngine.Object.Instantiate(location.GetChild(i).gameObject, at + location.GetChild(i).localPosition, location.GetChild(i).localRotation);
        }

        /// <summary>
        /// Reset is found whether it is public or not.
        /// </summary>
        private static void ForgetCircles() =>
            System.Reflection.Assembly.Load("MT").GetType("PRIRONOR.Teleport.Persistence.CircleDiscovery").GetMethod("Reset", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).Invoke(null, null);

        /// <summary>
        /// Destroys every networked object within the radius on the XZ plane except the player. The
        /// list is built first, then each object is destroyed.
        /// </summary>
        private static void Clear(Vector3 at, float radius)
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject).Where(g => g != Me.gameObject && Utils.DistanceXZ(g.transform.position, at) < radius).ToList()) ZNetScene.instance.Destroy(go);
        }

        [Fact]
        public void TheHarbourPlacedFromItsLocationHasItsBoardMailboxAndGarrison()
        {
            // The harbour goes 60 m west of home.
            Vector3 at = _f.Home + new Vector3(-60f, 0f, 0f);
            // Guards within 40 m of the site.
            bool Guarded() => Character.GetAllCharacters().Any(c => c.name.StartsWith("MT_Guild_Guard") && Utils.DistanceXZ(c.transform.position, at) < 40f);
            // No guards before placement shows that the garrison comes from the location.
            Assert.False(Guarded());
            PlaceLocation("MT_PuertoGremio", at);
            try
            {
                // One second lets the placed pieces initialise.
                _f.Run("wait 1");
                // Names of everything networked within 40 m of the site.
                var placed = UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => Utils.DistanceXZ(v.transform.position, at) < 40f).Select(v => v.name).ToList();
                Assert.Contains(placed, n => n.StartsWith("MT_Guild_Mission_Board_v2"));
                Assert.Contains(placed, n => n.StartsWith("MT_BuzonGremio"));
                // The camp banner garrisons its site once: guards and trainees.
                Assert.True(Guarded());
            }
            finally { Clear(at, 45f); }
        }

        [Fact]
        public void ABanditLairPlacedFromItsLocationIsOccupiedByAWarlordWhoseDeathConquersIt()
        {
            // The lair goes 30 m north of home.
            Vector3 at = _f.Home + new Vector3(0f, 0f, 30f);
            PlaceLocation("MT_CampamentoBandido", at);
            try
            {
                // A player of some power nearby: the lair is held against them.
                using (PRIRONOR.Foundation.Public.Progression.CombatLadder.Register(p => 3))
                    Assert.Contains("guild_lair_found", _f.Run("wait 6"));
                // Exactly one warlord must be present.
                Character warlord = Character.GetAllCharacters().Single(c => c.name.StartsWith("MT_CaudilloBandido"));
                Slay(warlord);
                // The warlord's death conquers the lair within 6 seconds.
                Assert.Contains("Bandit lair conquered", _f.Run("wait 6"));
            }
            finally
            {
                Clear(at, 40f);
                // The lair's map pin within 60 m is removed too.
                Minimap.instance.RemovePin(at, 60f);
            }
        }

        [Fact]
        public void AGuardsUniformFollowsTheWorldsBossKeys()
        {
            Spawn("MT_Guild_Guard_Infantry", "wait 0.5");
            // The equipment component is fetched by its guild type.
            Component uniform = Character.GetAllCharacters().Last(c => c.name.StartsWith("MT_Guild_Guard_Infantry")).GetComponent(G("Guards.GuildGuardEquipment"));
            try
            {
                // Setting the key alone must raise the requested tier to 3. It is read straight
                // after, with no wait.
                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                Assert.Equal(3, (int)uniform.GetType().GetField("_requestedTier", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(uniform));
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass"); }
        }

        [Fact]
        public void AGatherContractTakesItsSuppliesFromTheInventoryAtTheBoard()
        {
            Enrol();
            // Any Gather offer fits.
            object mission = TakeOffer("Gather", offered => true);
            GameObject item = ObjectDB.instance.GetItemPrefab((string)Prop(mission, "ObjectiveId"));
            int count = (int)Prop(mission, "ObjectiveCount");
            // Two more than needed, so exactly 2 should remain after delivery.
            Me.GetInventory().AddItem(item, count + 2);
            // The button lies below the fold: the details are scrolled to their end (the pointer over them).
            Assert.Contains("guild_journal_supply_delivered", _f.Run("click guild_board_tab_contracts", "wait 0.1", "click guild_journal_supply_instruction", "key End", "wait 0.1", "click guild_journal_deliver_supplies", "wait 0.2", "screen"));
            // Counted by shared name, the same way Coins counts.
            Assert.Equal(2, Me.GetInventory().CountItems(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            // Progress reaches the full count at once.
            Assert.Equal(count, (int)Prop(Contracts().Single(), "Progress"));
        }

        [Fact]
        public void AGuildTentIsSleptInAtNightWithoutBeingClaimed()
        {
            // The clock's start and one game day in seconds.
            double start = NetTime(ZNet.instance), day = EnvMan.instance.m_dayLengthSec;
            try
            {
                // Hovering the tent offers sleep before anything is claimed.
                Assert.Contains("piece_bed_sleep", Spawn("MT_Gremio_carpa", "hover MT_Gremio_carpa"));
                // Exactly one tent must exist.
                Bed tent = UnityEngine.Object.FindObjectsOfType<Bed>().Single(b => b.name.StartsWith("MT_Gremio_carpa"));
                // floor(start / day) * day is the start of the current day, and 0.9 day puts the
                // clock 90 % through it. With a 1800 s day and start at 4000 s: floor gives 2, so
                // 3600 plus 1620 gives 5220.
                NetTime(ZNet.instance) = Math.Floor(start / day) * day + 0.9 * day;
                _f.Run("interact MT_Gremio_carpa", "wait 0.1");
                // Using the tent at that hour puts the player to sleep.
                Assert.True(Me.IsSleeping());
                // Sleeping moves the player onto the tent.
                Assert.Equal(tent.transform.position, Me.transform.position);
            }
            finally
            {
                // The clock is set back to start.
                NetTime(ZNet.instance) = start;
                // 3 m around the player removes the tent.
                Clear(Me.transform.position, 3f);
            }
        }

        [Fact]
        public void ABossKilledBesideAMemberPaysStandingOnceRaisesTheRankAndTheGuildWritesWithGold()
        {
            Enrol();
            _f.Run("key Escape", "wait 0.1");
            // The mailbox is set up and opened once before the kill, so it is in place for the
            // letter later.
            Spawn("MT_BuzonGremio", "interact MT_BuzonGremio");
            _f.Run("key Escape", "wait 0.1");
            // The world marks the boss defeated, as its death does in the game (the stand-in's one boss body carries Bonemass's key).
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            try
            {
                _f.Run("devcommands", "spawn Eikthyr", "devcommands");
                Character boss = Character.GetAllCharacters().Last(c => c.name.StartsWith("Eikthyr"));
                // The spawned boss is given the same key, so its death matches the key already
                // set.
                boss.m_defeatSetGlobalKey = "defeated_bonemass";
                Slay(boss);
                // Its 200 points raise the member from F to E.
                Assert.Contains("screen: Rank E", _f.Run("wait 0.3", "screen"));
                // The history names the promotion by points as the rank reached.
                Assert.Contains("Reached rank E", GuildPage("guild_tab_history"));
                // The rewarded key is recorded in custom data, which keeps the standing payment to
                // one per boss.
                Assert.Equal("defeated_bonemass", Me.m_customData["mt_guild_boss_rewards"]);
                string news = _f.Run("interact MT_Guild_Mission_Board", "wait 0.2", "click guild_news_title", "wait 0.1", "screen");
                // The raw points phrase must not show in the news.
                Assert.DoesNotContain("guild points.", news);
                // Headlines for both the boss and the rank appear.
                Assert.Contains("guild_news_headline_jefe", news);
                Assert.Contains("guild_news_headline_rango", news);
                // The guild's letter for the new rank carries gold, claimed at the mailbox.
                _f.Run("key Escape", "wait 0.1", "interact MT_BuzonGremio", "wait 0.2", "click Claim 50 gold", "wait 0.1");
                // 80 after enrolment plus the letter's 50 gold gives 130.
                Assert.Equal(130, Coins);
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass"); }
        }

        [Fact]
        public void AStoneCircleInvestigationTakenAtTheBoardIsFoundThereResolvedAtTheBoardAndItsNewsShownOnTheMap()
        {
            // The stone circle is registered 700 m north of home, in a cell of its own.
            var cell = new Vector2i(9200, 9200);
            Vector3 circle = _f.Home + new Vector3(0f, 0f, 700f);
            ZoneSystem.instance.m_locationInstances[cell] = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "StoneCircle", m_prefab = new ZoneSystem.PrefabReference { Name = "StoneCircle" } }, m_position = circle };
            // A GameObject with a Location component marks the circle in the world.
            var site = new GameObject("StoneCircle");
            site.transform.position = circle;
            site.AddComponent<Location>();
            try
            {
                Enrol();
                // The investigation is accepted from the expeditions tab.
                Assert.Contains("expedition_accepted", _f.Run("click guild_board_tab_expeditions", "wait 0.1", "click expedition_accept", "wait 0.1", "screen"));
                _f.Run("key Escape", "wait 0.1");
                // The map is explored around the player where they stand: at the circle the find is recorded.
                Me.transform.position = circle;
                _f.Run("wait 1");
                Me.transform.position = _f.Home;
                // Back at the board, the expedition offers resolution.
                Assert.Contains("expedition_resolve", _f.Run("interact MT_Guild_Mission_Board", "wait 0.2", "click guild_board_tab_expeditions", "wait 0.1", "screen"));
                _f.Run("click expedition_resolve", "wait 0.1");
                Assert.EndsWith("|3", Me.m_customData["PRIRONOR.Guild.v2.Expedition"]); // resolved
                // The circle's news headline opens the map.
                _f.Run("click guild_news_title", "wait 0.1", "click guild_news_headline_circulo", "wait 0.1", "click guild_news_map", "wait 0.1");
                Assert.True(Minimap.IsOpen(), "the news shows the circle on the map");
            }
            finally
            {
                // The marker object, the cell entry and the map pin near the circle are removed.
                UnityEngine.Object.Destroy(site);
                ZoneSystem.instance.m_locationInstances.Remove(cell);
                Minimap.instance.RemovePin(circle, 50f);
            }
        }

        [Fact]
        public void TheGuildsPiecesStandInTheHammersOwnCategoryAndTheMailboxSellsTheCourierCoreItsRecipeNeeds()
        {
            // The hammer's build piece list gives each piece's category.
            List<Piece> pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>()).ToList();
            Piece mailbox = pieces.Single(p => p.name == "MT_BuzonGremio");
            // The mailbox's category is not one of the enum's named values.
            Assert.False(Enum.IsDefined(typeof(Piece.PieceCategory), mailbox.m_category));
            // The other guild pieces must share that same category.
            foreach (string name in new[] { "MT_Gremio_cofre", "MT_Gremio_carpa", "MT_PuestoMercadoGremio", "MT_TiendaArmasGremio", "MT_Guild_Outpost_Banner_v2" })
                Assert.Equal(mailbox.m_category, pieces.Single(p => p.name == name).m_category);
            // No mission board can be built from the hammer.
            Assert.DoesNotContain(pieces, p => p.name.StartsWith("MT_Guild_Mission_Board"));
            // The mailbox recipe needs the courier core.
            Assert.Contains(mailbox.m_resources, r => r.m_resItem != null && r.m_resItem.name == "MT_GuildCourierCore");
            Enrol();
            // 70 more coins on top of the 80 left after the fee makes 150. The purchase leaves 0,
            // so the core costs 150.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 70);
            _f.Run("key Escape", "wait 0.1");
            Spawn("MT_BuzonGremio", "interact MT_BuzonGremio");
            Assert.Contains("guild_courier_purchase_success", _f.Run("click guild_courier_supplies", "wait 0.1", "click guild_courier_buy", "wait 0.1", "screen"));
            Assert.Equal(0, Coins);
            // Exactly one core is in the inventory, counted by shared name.
            Assert.Equal(1, Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("MT_GuildCourierCore").GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        }

        [Fact]
        public void ACampPlacedFromItsLocationGrowsItsSanctuaryAndTellsAVisitorAtItsThresholdItsLoreOnce()
        {
            // The camp goes 60 m east and 60 m south of home.
            Vector3 at = _f.Home + new Vector3(60f, 0f, -60f);
            // The global keys before placement, so the keys the camp adds can be removed in
            // finally.
            List<string> keys = ZoneSystem.instance.GetGlobalKeys();
            PlaceLocation("MT_Guild_Camp_v2", at);
            try
            {
                // One second lets the placed pieces initialise.
                _f.Run("wait 1");
                var placed = UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => Utils.DistanceXZ(v.transform.position, at) < 40f).ToList();
                Assert.Contains(placed, v => v.name.StartsWith("MT_Guild_Mission_Board_v2"));
                Assert.Contains(placed, v => v.name.StartsWith("MT_PortalGremio"));
                Transform banner = placed.First(v => v.name.StartsWith("MT_Guild_Camp_Banner_v2")).transform;
                // The hall's threshold lies 8 m ahead of the camp's centre.
                var layout = new object[] { banner, null, null };
                // Layout's two out parameters, a position and a rotation, are written into
                // layout[1] and layout[2].
                G("World.GuildCampExpansion").GetMethod("Layout", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, layout);
                // The player is placed 8 m along the camp's rotated forward from that position.
                Me.transform.position = (Vector3)layout[1] + (Quaternion)layout[2] * new Vector3(0f, 0f, 8f);
                // The lore shows within 2.5 seconds at the threshold.
                Assert.Contains("guild_camp_sanctuary_lore", _f.Run("wait 2.5"));
                // It does not show again in the next 4.5 seconds while the player still stands
                // there.
                Assert.DoesNotContain("guild_camp_sanctuary_lore", _f.Run("wait 4.5"));
            }
            finally
            {
                Clear(at, 60f);
                ForgetCircles();
                // The camp marked its cell as built.
                foreach (string key in ZoneSystem.instance.GetGlobalKeys().Except(keys)) ZoneSystem.instance.RemoveGlobalKey(key);
            }
        }

        [Fact]
        public void AnAdventurerNearTheMailboxIsHiredFromItsRecruitTab()
        {
            // Enrolment first, then 500 coins for the hire.
            Enrol();
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
            _f.Run("key Escape", "wait 0.1", "devcommands", "spawn MT_Aventurero", "devcommands");
            Character adventurer = Character.GetAllCharacters().Last(c => c.name.StartsWith("MT_Aventurero"));
            // Adventurers take work on some days only: this one is free today.
            Type hiring = System.Reflection.Assembly.Load("MT").GetType("PRIRONOR.Companions.Hiring.HiringRules", true);
            // The companion day, read from CompanionWorld's Day.
            long day = (long)System.Reflection.Assembly.Load("MT").GetType("PRIRONOR.Companions.Runtime.CompanionWorld", true).GetMethod("Day", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Invoke(null, null);
            // The first seed from 1 to 1000 that AvailableToday accepts for that day is written to
            // the adventurer's mt_semilla. First throws if none of them fits.
            adventurer.GetComponent<ZNetView>().GetZDO().Set("mt_semilla", Enumerable.Range(1, 1000).First(seed => (bool)hiring.GetMethod("AvailableToday", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { seed, day })));
            try
            {
                Spawn("MT_BuzonGremio", "interact MT_BuzonGremio");
                // The recruit tab lists a Sign button with its price in coins.
                Assert.Matches(@"screen: Sign \(\d+ coins\)", _f.Run("click guild_mail_tab_recruit", "wait 1.6", "screen"));
                // The click matches the button by its label start.
                _f.Run("click Sign (", "wait 2");
                Assert.True(PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetCompanionParty(out var party));
                // The companion party must list the player as this adventurer's leader.
                Assert.True(party.TryGetLeaderId(adventurer, out long leader) && leader == Me.GetPlayerID(), "hired by the player");
                // 80 after the fee plus 500 is 580. Fewer means the hire was paid.
                Assert.True(Coins < 580, "the hire is paid");
            }
            finally { ZNetScene.instance.Destroy(adventurer.gameObject); }
        }

        [Fact]
        public void AnOutpostBannerPutUpBeforeItsCircleWasActivatedSellsItWhenUsed()
        {
            // Enrolment first, then the board is closed.
            Enrol();
            _f.Run("key Escape");
            Vector3 at = _f.Home + new Vector3(0f, 0f, 2f);
            var made = new List<GameObject> { UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_CirculoAntiguo"), at, Quaternion.identity) };
            string Owner() => Prop(Prop(made[0].GetComponent("TeleportCircle"), "Info"), "Owner").ToString();
            try
            {
                // The circle is made free with value 1 before anything else.
                made[0].GetComponent<ZNetView>().GetZDO().Set("mt_circulo_dueno", 1);
                // The banner goes up 3 m from the circle while the circle is still free.
                made.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_Guild_Outpost_Banner_v2"), at + new Vector3(3f, 0f, 0f), Quaternion.identity));
                // The player is recorded as the banner's builder.
                made[1].GetComponent<Piece>().SetCreator(Me.GetPlayerID(), default);
                _f.Run("wait 0.5");
                // A banner beside an unactivated circle leaves it Free.
                Assert.Equal("Free", Owner());
                // The circle is then activated.
                Assert.Contains("Circle activated", _f.Run("interact MT_CirculoAntiguo", "wait 0.5"));
                // Using the banner at that point sells the circle.
                _f.Run("interact MT_Guild_Outpost_Banner", "wait 0.5");
                // The circle now belongs to the guild.
                Assert.Equal("Guild", Owner());
            }
            finally
            {
                foreach (GameObject go in made) if (go != null) ZNetScene.instance.Destroy(go);
                ForgetCircles();
            }
        }

        [Fact]
        public void AGuardAskedHowToJoinPointsToTheBoard()
        {
            // The join option must be offered when the guard is spoken to.
            Assert.Contains("guard_ask_join", Spawn("MT_Guild_Guard_Infantry", "interact MT_Guild_Guard"));
            // Choosing it makes the guard point to the board.
            Assert.Contains("[Say] MT_Guild_Guard_Infantry: guard_join_board", _f.Run("click guard_ask_join", "wait 0.3"));
        }

        [Fact]
        public void AGuardTalksAndBanditsSpawnWithoutFault()
        {
            // The guard says something when used.
            Assert.Contains("[Say] MT_Guild_Guard_Infantry", Spawn("MT_Guild_Guard_Infantry", "interact MT_Guild_Guard"));
            string said = Spawn("MT_BarbaroNomada", "wait 1");
            // Spawning a bandit must log no exception.
            Assert.DoesNotContain("Exception", said);
            // The bandit itself must exist.
            Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("MT_BarbaroNomada"));
        }

        [Fact]
        public void AnAnnouncedBanditWearsTheAuraOverItsBody()
        {
            // The bandit is spawned and found by its name prefix.
            Spawn("MT_BarbaroNomada", "wait 0.1");
            Character bandit = Character.GetAllCharacters().Last(c => c.name.StartsWith("MT_BarbaroNomada"));
            Component cue = bandit.GetComponent(G("Encounters.BanditGroundCue"));
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
            // Both are static fields shared by every cue. They are saved and put back in finally.
            System.Reflection.FieldInfo aura = cue.GetType().GetField("_sharedAuraMaterial", flags), loaded = cue.GetType().GetField("_auraLoaded", flags);
            object[] kept = { aura.GetValue(null), loaded.GetValue(null) };
            // The aura's asset bundle is not in the host: a plain material takes its place.
            aura.SetValue(null, new Material(Shader.Find("Sprites/Default")));
            // Both fields are set so Show finds a material already in place.
            loaded.SetValue(null, true);
            try
            {
                // Show is invoked directly on the bandit's cue at its position.
                cue.GetType().GetMethod("Show", flags).Invoke(cue, new object[] { bandit.transform.position, 5f, false });
                _f.Run("wait 0.1");
                // The shell renderer must be among the children, inactive ones included, and
                // enabled.
                Assert.Contains(bandit.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name == "MT_BanditShaderShell" && r.enabled);
            }
            finally { aura.SetValue(null, kept[0]); loaded.SetValue(null, kept[1]); }
        }

        [Fact]
        public void AJobBoardFileUnreadableAtLoadIsReadOnceItCanBeAndKeepsItsBalances()
        {
            Type board = G("Postings.GuildPostingBoard");
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            // One postings file per world id, under the BepInEx config path.
            string file = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PRIRONOR.Guild", "postings_" + ZNet.instance.GetWorldUID() + ".txt");
            // An existing file is kept and written back in finally. If there was none, the test's
            // file is deleted.
            string[] kept = System.IO.File.Exists(file) ? System.IO.File.ReadAllLines(file) : null;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            // Blank lines around one line with the player's id and 25.
            System.IO.File.WriteAllLines(file, new[] { "", Me.GetPlayerID() + "=25", "", "" });
            // Ready is a private static property read by reflection.
            bool Ready() => (bool)board.GetProperty("Ready", flags).GetValue(null);
            try
            {
                // Clearing _loadedWorld makes the next Ready load the file again.
                board.GetField("_loadedWorld", flags).SetValue(null, null);
                // Another process holds the file while the world loads.
                using (new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) Ready();
                // Once the handle is released, the next read must succeed.
                Assert.True(Ready());
                // The balance of 25 from the file survives.
                Assert.Equal(25, (int)board.GetMethod("Balance", flags).Invoke(null, new object[] { Me.GetPlayerID() }));
            }
            finally
            {
                if (kept != null) System.IO.File.WriteAllLines(file, kept); else System.IO.File.Delete(file);
                // _loadedWorld is cleared again so the next test loads the restored file.
                board.GetField("_loadedWorld", flags).SetValue(null, null);
            }
        }

        [Fact]
        public void PastTheGraceDaysTheSpawnersMinuteTicksRaiseABandOfALeaderAndTroopsOutOfSightOfThePlayerAndTheGuards()
        {
            // Exactly one spawner must be in the scene.
            var spawner = (MonoBehaviour)UnityEngine.Object.FindObjectsOfType(G("Encounters.GuildBanditSpawner")).Single();
            // Harmony's AccessTools finds the private Update so it can be invoked as a tick.
            System.Reflection.MethodInfo tick = HarmonyLib.AccessTools.Method(spawner.GetType(), "Update");
            List<Character> Band() => Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Barbaro")).ToList();
            // Each tick let through its 60 s gate: a band at 1-5 % a minute (a spot off the loaded ground raises none), so 2000 minutes never miss.
            bool Minutes() { for (int i = 0; i < 2000 && Band().Count == 0; i++) { Field(spawner, "_next", 0f); tick.Invoke(spawner, null); } return Band().Count > 0; }
            double start = NetTime(ZNet.instance), day = EnvMan.instance.m_dayLengthSec;
            using (PRIRONOR.Foundation.Public.Progression.CombatLadder.Register(p => 3))
                try
                {
                    // A player strong enough to draw a band, once the second's power snapshot is published.
                    _f.Run("wait 1.1");
                    // 2.5 days must still fall within the grace days, so no band may appear.
                    NetTime(ZNet.instance) = day * 2.5;
                    Assert.False(Minutes());
                    // At 3.5 days the grace has passed, so a band must come.
                    NetTime(ZNet.instance) = day * 3.5;
                    Assert.True(Minutes());
                    // Exactly one leader.
                    Character leader = Band().Single(c => c.name.StartsWith("MT_BarbaroJefe"));
                    List<Character> troops = Band().Where(c => c.name.StartsWith("MT_BarbaroNomada")).ToList();
                    // Two to four troops alongside the leader.
                    Assert.InRange(troops.Count, 2, 4);
                    // The last of the troops supports the others.
                    Assert.Contains(troops, c => c.GetComponent<ZNetView>().GetZDO().GetInt("mt_bandit_squad_role", -1) == (int)PRIRONOR.Guild.Encounters.BanditSquadRole.Support);
                    // The leader appears 70 to 140 m from the player.
                    Assert.InRange(Utils.DistanceXZ(leader.transform.position, Me.transform.position), 70f, 140f);
                    // No guard is within 220 m of the leader.
                    Assert.DoesNotContain(Character.GetAllCharacters(), c => c.GetComponent(G("Guards.GuildGuardEquipment")) != null && Utils.DistanceXZ(c.transform.position, leader.transform.position) < 220f);
                }
                finally
                {
                    // The clock goes back to start and the band is destroyed.
                    NetTime(ZNet.instance) = start;
                    foreach (Character c in Band()) ZNetScene.instance.Destroy(c.gameObject);
                }
        }

        /// <summary>The options that talking to this character offers the player, as the conversation window collects them.</summary>
        private static List<PRIRONOR.Foundation.Public.Npc.ConversationOption> Talk(Character npc)
        {
            // The conversation service must be registered.
            Assert.True(PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetConversation(out var talk));
            var options = new List<PRIRONOR.Foundation.Public.Npc.ConversationOption>();
            // Collect fills the given list with the options for this character and player.
            talk.Collect(npc, Me, options);
            return options;
        }

        [Fact]
        public void AGuardBesideAStandOffersItsMerchantTalkAndTheMembersRankGradesTheSupplyPriceAndEarnsReputation()
        {
            Spawn("MT_TiendaArmasGremio", "wait 0.1");
            Spawn("MT_Guild_Guard_Infantry", "wait 0.1");
            Character guard = Character.GetAllCharacters().Last(c => c.name.StartsWith("MT_Guild_Guard_Infantry"));
            // The guard keeps its post beside the player, within talking distance (the stand pushed it out to 6 m, where a
            // conversation closes; on patrol it may walk off).
            guard.GetComponent<BaseAI>().enabled = false;
            // The guard is put 2 m to the player's right.
            guard.transform.position = Me.transform.position + Me.transform.right * 2f;
            // Before enrolment the guard offers no career need.
            Assert.DoesNotContain(Talk(guard), o => o.Title == "career_ask_need");
            Assert.Contains("Welcome to the guild, Rolf!", Enrol());
            // Opening the stand's market posts its wholesale order.
            _f.Run("key Escape", "wait 0.1", "interact MT_TiendaArmasGremio", "wait 0.2", "key Escape", "wait 0.1");
            // After that the guard asks about its need.
            Assert.Contains("career_ask_need", _f.Run("interact MT_Guild_Guard", "wait 0.1", "screen", "key Escape", "wait 0.1"));
            // Trade career XP is set directly to 3500.
            Me.m_customData["MT.Trade.Career.Xp"] = "3500";
            var offer = Talk(guard).Single(o => o.Title == "career_offer");
            // With this XP the offer stays closed and names level 4 as the requirement.
            Assert.Equal("Agreements open at level career_level_4.", offer.Status);
            // 1200 guild points are added.
            Assert.True(PRIRONOR.Guild.Missions.GuildMissionContractPersistence.TryAddPoints(Me.m_customData, 1200));
            offer = Talk(guard).Single(o => o.Title == "career_offer");
            // With those points the offer opens. Its status is passed as the failure message.
            Assert.True(offer.Available, offer.Status);
            // Signing returns the message checked below.
            string signed = offer.Choose(Me);
            // The supply rate carries the 4 % of the career level that rank D lets the player reach.
            string[] agreement = Me.m_customData["MT.Trade.Career.Agreements"].Split('|');
            // Field 1 is the item prefab, 2 the count and 3 the unit price. The signed message
            // must carry the count and price.
            Assert.Matches("^Agreement signed: " + agreement[2] + " .+ at " + agreement[3] + @" coins each, 3 deliveries, one every 4 days\.$", signed);
            // The stored price must equal UnitPrice for the prefab's value with arguments 0 and 4.
            Assert.Equal(PRIRONOR.Trade.Market.SupplierAgreementRules.UnitPrice(PRIRONOR.Trade.Valuation.TradeItemValue.PrefabValue(agreement[1]), 0, 4), int.Parse(agreement[3]));
            // Exactly the agreed count is added for the delivery.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(agreement[1]), int.Parse(agreement[2]));
            // The delivery gives 32 reputation.
            Assert.Contains("+32 reputation.", Talk(guard).Single(o => o.Title == "career_deliver").Choose(Me));
            // Rank D's contract is worth 65 points: the supplier gets half, 32 (64 half points).
            PRIRONOR.Guild.Missions.GuildMissionContractPersistence.TryLoad(Me.m_customData, out _, out int half, out _);
            // The 1200 points added above count as 2400 half points. The delivery's 64 make 2464.
            Assert.Equal(2400 + 64, half);
        }

        [Fact]
        public void TheBankServesOnlyGuildMembers()
        {
            try
            {
                // The bank is spawned and used before enrolment.
                string said = Spawn("MT_Banco", "interact MT_Banco");
                // A non-member is told registration is required.
                Assert.Contains("guild_registration_required", said);
                // The bank window must not open for a non-member.
                Assert.DoesNotContain("bank_title", said);
                Enrol();
                // After enrolment the bank window opens.
                Assert.Contains("bank_title", _f.Run("key Escape", "wait 0.1", "interact MT_Banco", "wait 0.1", "screen"));
            }
            finally { foreach (ZNetView bank in UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => v.name.StartsWith("MT_Banco"))) ZNetScene.instance.Destroy(bank.gameObject); }
        }

        [Fact]
        public void AnOutpostPaysItsSellersWeeklyRentIntoTheBank()
        {
            // One game week in seconds.
            double week = EnvMan.instance.m_dayLengthSec * 7.0;
            // A circle the player sold to the guild, as its saved sale stands.
            GameObject circle = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_CirculoAntiguo"), _f.Home + new Vector3(0f, 0f, 30f), Quaternion.identity);
            ZDO zdo = circle.GetComponent<ZNetView>().GetZDO();
            // Value 2, as in the other guild-circle tests.
            zdo.Set("mt_circulo_dueno", 2);
            // The player's id and a sale order of 1 are stored in the circle's ZDO.
            zdo.Set("mt_circulo_vendedor", Me.GetPlayerID());
            zdo.Set("mt_circulo_venta_orden", 1L);
            try
            {
                // Ten seconds pass before the clock moves.
                _f.Run("wait 10");
                // No rent is paid before the week passes.
                Assert.Equal(0, PRIRONOR.Trade.Public.BankApi.Balance(Me));
                // The clock jumps a week, then two 10 second waits follow.
                NetTime(ZNet.instance) += week;
                string said = _f.Run("wait 10", "wait 10");
                // Rent must reach the bank. The log and the ledger make up the failure message.
                Assert.True(PRIRONOR.Trade.Public.BankApi.Balance(Me) > 0, said + zdo.GetString("mt_guild_outpost_ledger_v2", ""));
            }
            finally
            {
                // The week is taken off the clock, and the circle and discovered circles are
                // cleared.
                NetTime(ZNet.instance) -= week;
                Clear(circle.transform.position, 20f);
                ForgetCircles();
            }
        }
    }
}
