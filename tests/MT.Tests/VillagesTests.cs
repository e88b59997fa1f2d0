/*
 * Exercises MT Villages and its trade link in the shared host. Most tests spawn a village hearth
 * in front of the player, which populates four villagers, and then check their AI, talk, favors,
 * greetings, the alarm bell, the farm, map pins and the village market, largely through reflection
 * on internal types found by name with V, Call and Get. Other tests move the player to a seeded
 * village cell and wait for the server to build a village there, or call the favor and blueprint
 * rules directly. The constructor records the networked objects that already exist, the player's
 * data, the network clock, the start time and Unity's random state. Dispose removes only the
 * objects made since, clears village global keys, restores the rest and pads the test to whole 3 s
 * cycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Construction;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Villages.Public;
using PRIRONOR.Villages.World;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Villages and MT Villages Trade: prefabs, village generation, hearth population, villager AI, talk, favors,
    /// greetings, the bell, the farm, discovery pins and the village market.</summary>
    [Collection("host")]
    public sealed class VillagesTests : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly Assembly Mt = Assembly.Load("MT");
        /// <summary>
        /// A field reference to the network clock: tests move it to set the time of day, and
        /// Dispose restores _time.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNet, double> NetTime = AccessTools.FieldRefAccess<ZNet, double>("m_netTime");
        private readonly HostFixture _f;
        /// <summary>
        /// The networked views present before the test; Dispose destroys only views that are not in
        /// this set.
        /// </summary>
        private readonly HashSet<ZNetView> _before;
        private readonly Dictionary<string, string> _data;
        private readonly double _time;
        /// <summary>
        /// Unity time at construction, which Dispose uses to round the test's length up to whole 3
        /// s cycles.
        /// </summary>
        private readonly float _start = Time.time;
        /// <summary>
        /// Unity's random state before the test, restored at the end so later tests roll the same
        /// numbers whatever this one drew.
        /// </summary>
        private readonly UnityEngine.Random.State _random = UnityEngine.Random.state;

        public VillagesTests(HostFixture fixture)
        {
            fixture.Reset();
            _f = fixture;
            _before = new HashSet<ZNetView>(UnityEngine.Object.FindObjectsOfType<ZNetView>());
            _data = new Dictionary<string, string>(Me.m_customData);
            _time = NetTime(ZNet.instance);
            Me.transform.position = Ground;
            Me.GetInventory().RemoveAll();
        }

        /// <summary>Closes the windows, removes what the test made (hearths, villagers, pieces, village keys), gives back the spoken
        /// lines, the clock and the random rolls, and puts the player back.</summary>
        public void Dispose()
        {
            // Call returns null for a null target, so a window that was never created is skipped.
            Call(Get(V("Dialogue.VillagerDialogueWindow"), "Instance"), "Close", FocusCloseReason.UserDismissed);
            Call(Get(Mt.GetType("PRIRONOR.Trade.Runtime.MarketTradeWindow"), "Instance"), "Close", FocusCloseReason.UserDismissed);
            Call(Get(Mt.GetType("PRIRONOR.Dialogue.Conversation.ConversationPanel"), "Instance"), "Close", FocusCloseReason.UserDismissed);
            // Only views made during the test that still hold a ZDO are destroyed, and the
            // player's own view is kept.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                if (!_before.Contains(view) && view.gameObject != Me.gameObject && view.GetZDO() != null) ZNetScene.instance.Destroy(view.gameObject);
            // Keys with this prefix mark built cells and known sites, so removing them lets the
            // next test build and pin afresh.
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                if (key.StartsWith("mt_village_")) ZoneSystem.instance.RemoveGlobalKey(key);
            // The clock goes back to its value at construction.
            NetTime(ZNet.instance) = _time;
            // Villagers near the player take MT Dialogue's greeting lines, which no speaker may repeat for half an hour.
            Call(Get(Mt.GetType("PRIRONOR.Dialogue.Runtime.DialogueDirector"), "Selector"), "Reset");
            Me.m_customData.Clear();
            foreach (var pair in _data) Me.m_customData[pair.Key] = pair.Value;
            Me.GetInventory().RemoveAll();
            Me.transform.position = Ground;
            _f.Run("wait 0.1");
            // MT Dialogue looks for new speakers every 3 s, and a Dialogue test relies on where in that cycle its NPC
            // appears: each test here takes whole cycles. The rolls that later tests make (MT Monsters' champions) are
            // left as they were.
            float over = (Time.time - _start) % 3f;
            // The invariant culture keeps a decimal point in the wait command whatever the
            // machine's locale.
            if (over > 0.01f) _f.Run("wait " + (3f - over).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The random state is restored after the waits, so rolls made during them do not carry
            // over.
            UnityEngine.Random.state = _random;
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>Sets the clock back to the start of the day (midnight), which it returns.</summary>
        private static double Midnight()
        {
            // Flooring the clock to a whole number of day lengths gives the start of the day; with
            // an 1800 s day, a clock of 4000 becomes 3600.
            long day = EnvMan.instance.m_dayLengthSec;
            // The assignment sets the clock and yields the new value in one step.
            return NetTime(ZNet.instance) = Math.Floor(NetTime(ZNet.instance) / day) * day;
        }

        /// <summary>
        /// The world generator's terrain height at the origin, so the player stands on the ground.
        /// </summary>
        private static Vector3 Ground => new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);

        private static Type V(string name) => Mt.GetType("PRIRONOR.Villages." + name, true);

        /// <summary>
        /// A null target returns null instead of throwing, which Dispose relies on for windows that
        /// were never opened.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            target == null ? null : (target as Type ?? target.GetType()).GetMethod(method, Any).Invoke(target is Type ? null : target, args);

        /// <summary>Whether MT Teleport raises a ruin within 120 m of the zone's centre: a circle cell of the 3x3 around it whose circle zone lies within 3 zones.</summary>
        private static bool RuinNear(long world, int zx, int zz)
        {
            Type circles = Mt.GetType("PRIRONOR.Teleport.Rules.CircleWorldRules", true);
            // Shifting zone coordinates right by 3 gives their 8-zone circle cell, and the loops
            // try that cell and its eight neighbours; e.g. zone 17 lies in cell 2, so cells 1 to 3
            // are tried.
            for (int cx = (zx >> 3) - 1; cx <= (zx >> 3) + 1; cx++)
                for (int cz = (zz >> 3) - 1; cz <= (zz >> 3) + 1; cz++)
                {
                    // SelectedZone writes the circle's chosen zone into the last two slots of the
                    // array through out parameters.
                    object[] at = { world, cx, cz, 0, 0 };
                    Call(circles, "SelectedZone", at);
                    // A ruin counts only if the cell has a circle and its zone lies within 3 zones
                    // of the given one on both axes.
                    if ((bool)Call(circles, "HasCircle", world, cx, cz) && Math.Abs((int)at[3] - zx) <= 3 && Math.Abs((int)at[4] - zz) <= 3) return true;
                }
            return false;
        }

        private static object Get(object target, string member)
        {
            Type type = target as Type ?? target.GetType();
            object self = target is Type ? null : target;
            PropertyInfo property = type.GetProperty(member, Any);
            return property != null ? property.GetValue(self) : type.GetField(member, Any).GetValue(self);
        }

        /// <summary>
        /// Matches networked objects by name prefix, so clones are found too, within a
        /// straight-line radius of the point.
        /// </summary>
        private static List<GameObject> Near(string name, Vector3 at, float radius) =>
            UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => v.name.StartsWith(name) && Vector3.Distance(v.transform.position, at) <= radius)
                .Select(v => v.gameObject).ToList();

        /// <summary>A hearth placed in front of the player with `spawn`, as a village site would hold it.</summary>
        private GameObject Hearth()
        {
            // The 1 s wait gives the hearth time to populate its villagers.
            Spawn("MT_Village_Hearth_v2");
            _f.Run("wait 1");
            // Single fails if the spawn made no hearth or if more than one lies within 5 m.
            return Near("MT_Village_Hearth_v2", Me.transform.position, 5f).Single();
        }

        /// <summary>The game's `spawn` in front of the player, with the dev commands on for it only.</summary>
        private void Spawn(string prefab)
        {
            // Dev commands are switched on only if they were off, and off again afterwards, so the
            // cheat state is left as it was found.
            bool cheat = Terminal.m_cheat;
            if (!cheat) _f.Run("devcommands");
            _f.Run("spawn " + prefab);
            if (!cheat) _f.Run("devcommands");
        }

        /// <summary>
        /// Single requires exactly one villager of the role within 10 m of the player.
        /// </summary>
        private static GameObject Villager(string role) => Near("MT_Village_" + role, Me.transform.position, 10f).Single();

        private static Component Brain(GameObject villager) => villager.GetComponent(V("Villagers.VillagerBrain"));

        /// <summary>The options that the conversation service collects for the villager, as the conversation panel lists them.</summary>
        private static List<ConversationOption> Talk(GameObject villager)
        {
            // The conversation service comes from the foundation plugin, and the test fails if
            // none is there.
            Assert.True(MTFoundationPlugin.TryGetConversation(out IConversationService talk));
            var options = new List<ConversationOption>();
            talk.Collect(villager.GetComponent<Character>(), Me, options);
            return options;
        }

        private static ConversationOption Option(GameObject villager, string title) => Talk(villager).Single(o => o.Title == title);

        private static void Give(string item, int amount) => Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);

        private static int Count(string item) => Me.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

        [Fact]
        public void VillagersTheHearthAndTheBellAreRegisteredFromTheGamesPrefabs()
        {
            // Each villager prefab is on the players' faction, wears rags, drops nothing and
            // carries a brain whose role matches its name.
            foreach (string role in new[] { "Farmer", "Woodcutter", "Elder", "Innkeeper" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("MT_Village_" + role);
                var body = prefab.GetComponent<Humanoid>();
                Assert.Equal(Character.Faction.Players, body.m_faction);
                Assert.Contains(body.m_defaultItems, item => item.name == "ArmorRagsChest");
                Assert.Empty(prefab.GetComponent<CharacterDrop>().m_drops);
                Assert.Equal(role, Get(Brain(prefab), "Role").ToString());
            }
            // The hearth burns without fuel and carries both the hearth and the farm components.
            GameObject hearth = ZNetScene.instance.GetPrefab("MT_Village_Hearth_v2");
            Assert.True(hearth.GetComponent<Fireplace>().m_infiniteFuel);
            Assert.NotNull(hearth.GetComponent(V("World.VillageHearth")));
            Assert.NotNull(hearth.GetComponent(V("World.VillageFarm")));
            Assert.NotNull(ZNetScene.instance.GetPrefab("MT_Village_AlarmBell").GetComponent(V("World.VillageAlarmBellPiece")));
        }

        [Fact]
        public void TheServerBuildsAVillageInASeededCellNearThePlayer()
        {
            long world = ZNet.instance.GetWorldUID();
            Type cells = V("World.VillageCellRules");
            // A Guild camp or lair or a circle ruin built beside the player first would rule the village's site out: take a cell whose first zone has none.
            Type camps = Mt.GetType("PRIRONOR.Guild.World.GuildCampCellRules", true), lairs = Mt.GetType("PRIRONOR.Guild.Encounters.GuildLairCellSpawner", true);
            object[] zone = null;
            // Scans cells 1 to 64 along row 0 for the first one with a village; zone is reassigned
            // for every candidate that passes the village check, so when First returns it holds
            // the chosen cell's zone in slots 4 and 5, shifted by 3 for the cells that decide
            // camps and lairs.
            int cell = Enumerable.Range(1, 64).First(x => (bool)Call(cells, "HasVillage", world, x, 0)
                && (bool)Call(cells, "TryGetZone", zone = new object[] { world, x, 0, 0, 0, 0 })
                && !(bool)Call(camps, "HasCamp", world, (int)zone[4] >> 3, (int)zone[5] >> 3) && !(bool)Call(lairs, "HasLair", world, (int)zone[4] >> 3, (int)zone[5] >> 3)
                && !RuinNear(world, (int)zone[4], (int)zone[5]));
            // Zones are 64 m wide, so multiplying the zone's coordinates by 64 gives its centre in
            // metres.
            var centre = new Vector3((int)zone[4] * 64f, Ground.y, (int)zone[5] * 64f);
            Me.transform.position = centre;
            // The 21 s wait gives the server time to place the village and log its cell.
            string log21 = _f.Run("wait 21"); Assert.True(log21.Contains("Placed small village in generated cell " + cell + ",0."), log21);
            GameObject hearth = Assert.Single(Near("MT_Village_Hearth_v2", centre, 40f));
            // The built village has four villagers and two beds around one hearth, and its cell's
            // global key is set.
            Assert.Equal(4, Near("MT_Village_", hearth.transform.position, 30f).Count(v => v.GetComponent<Character>() != null));
            Assert.Equal(2, Near("bed", hearth.transform.position, 40f).Count);
            Assert.True(ZoneSystem.instance.GetGlobalKey("mt_village_v2_" + cell + "_0"));
        }

        [Fact]
        public void AHearthPopulatesItsVillageOnceWithVillagersWhoKnowTheirHome()
        {
            // Each villager stores the hearth's position as its home in its ZDO.
            GameObject hearth = Hearth();
            var villagers = Near("MT_Village_", hearth.transform.position, 30f).Where(v => v.GetComponent<Character>() != null).ToList();
            Assert.Equal(4, villagers.Count);
            foreach (GameObject villager in villagers)
                Assert.Equal(hearth.transform.position, villager.GetComponent<ZNetView>().GetZDO().GetVec3("mt_village_home", Vector3.zero));
            // The population flag on the hearth's ZDO prevents a second population: running Start
            // again still leaves four villagers.
            Assert.True(hearth.GetComponent<ZNetView>().GetZDO().GetBool("mt_village_population_v1"));
            Call(hearth.GetComponent(V("World.VillageHearth")), "Start");
            _f.Run("wait 0.1");
            Assert.Equal(4, Near("MT_Village_", hearth.transform.position, 30f).Count(v => v.GetComponent<Character>() != null));
        }

        [Fact]
        public void VillagersWalkToTheirRoutineSpotAndTakeUpTheirToolsAtWork()
        {
            // Starting at midnight sets the woodcutter's first spot to his resting place.
            double midnight = Midnight();
            GameObject hearth = Hearth();
            GameObject woodcutter = Villager("Woodcutter");
            MonsterAI ai = woodcutter.GetComponent<MonsterAI>();
            Assert.NotNull(woodcutter.GetComponent<PRIRONOR.Foundation.Npc.NpcIntentArbitrator>());
            // At midnight the woodcutter rests 16 m west of the hearth; at 0.3 of the day he works 8 m west, 4 m north.
            Assert.Equal(hearth.transform.position + new Vector3(-16f, 0f, 2f), ai.GetFollowTarget().transform.position);
            // Moving the clock to 0.3 of the day switches him to work, and half a second is enough
            // for his follow target to move.
            NetTime(ZNet.instance) = midnight + 0.3 * EnvMan.instance.m_dayLengthSec;
            _f.Run("wait 0.5");
            Vector3 work = ai.GetFollowTarget().transform.position;
            Assert.Equal(hearth.transform.position + new Vector3(-8f, 0f, 4f), work);
            // Within 8 s he walks to within 1.5 m of the work spot and is holding a stone axe
            // there.
            _f.Run("wait 8");
            Assert.True(Utils.DistanceXZ(woodcutter.transform.position, work) < 1.5f);
            Assert.Equal("AxeStone", woodcutter.GetComponent<Humanoid>().GetCurrentWeapon()?.m_dropPrefab?.name);
        }

        [Fact]
        public void UseOnAVillagerOpensTheTalkAndItsOwnWindowOffersNewsWorkFavorAndTrade()
        {
            // Midnight puts the farmer at rest, which AskWork then reports.
            Midnight();
            Hearth();
            GameObject farmer = Villager("Farmer");
            // The villager's own Use opens its parchment window; its buttons are run through the window's handlers.
            Assert.True(((Interactable)Brain(farmer)).Interact(Me, false, false));
            string window = _f.Run("screen");
            // The parchment window shows the first greeting along with all five buttons.
            foreach (string text in new[] { "name_farmer", "talk_greet_farmer_first", "ask_news", "ask_work", "favor_offer", "ask_trade", "goodbye" })
                Assert.Contains("screen: " + text, window);
            object talk = Get(V("Dialogue.VillagerDialogueWindow"), "Instance");
            Call(talk, "AskWork");
            Assert.Contains("screen: talk_role_farmer_rest", _f.Run("screen"));
            Call(talk, "AskNews");
            Assert.Contains("screen: talk_news_", _f.Run("screen"));
            // Escape closes the window without bringing up the game menu.
            Assert.DoesNotContain("screen: ask_news", _f.Run("key Escape", "screen"));
            Assert.False(Menu.IsVisible());
            // With MT Dialogue loaded, the player's Use opens its conversation panel, which lists the villager's options.
            string panel = _f.Run("interact Farmer", "screen");
            // After the first talk, the greeting changes to the repeat line.
            foreach (string option in new[] { "talk_greet_farmer_again", "ask_work", "ask_news", "favor_offer", "ask_trade" })
                Assert.Contains(option, panel);
        }

        [Fact]
        public void AFavorIsTakenAndDeliveredForCoins()
        {
            Hearth();
            GameObject elder = Villager("Elder");
            // Accepting a favor returns a line that ends in the count and the item's shared name
            // token, and the regex captures both.
            string asked = Option(elder, "favor_offer").Choose(Me);
            var match = System.Text.RegularExpressions.Regex.Match(asked, @"favor_accepted (\d+) × (\S+)$");
            Assert.True(match.Success, asked);
            int count = int.Parse(match.Groups[1].Value);
            // The token is mapped back to the item's prefab name through the object database.
            string item = ObjectDB.instance.m_items.First(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == match.Groups[2].Value).name;
            // A delivery made before the player holds the items is refused.
            Assert.StartsWith("favor_missing", Option(elder, "favor_deliver").Choose(Me));
            // One extra item is given so the delivery can be seen to take exactly the asked count,
            // leaving 1.
            Give(item, count + 1);
            Assert.Matches(@"^favor_thanks \(\+\d+\)$", Option(elder, "favor_deliver").Choose(Me));
            Assert.Equal(1, Count(item));
            // The reward pays at least 18 coins.
            Assert.True(Count("Coins") >= 18);
            ConversationOption done = Option(elder, "favor_offer");
            // Once delivered, the favor cannot be offered again this cycle.
            Assert.False(done.Available);
            Assert.Equal("favor_done", done.Status);
        }

        [Fact]
        public void VillagersGreetAPassingPlayerOnceADayAndChatInPairsAtGatheringTime()
        {
            // The hearth's villagers greet a passing player within a second, and no second
            // greeting follows in the next 2 s.
            Spawn("MT_Village_Hearth_v2");
            Assert.Matches(@"\[Say\] MT_Village_Farmer: greet_pass_stranger_\d", _f.Run("wait 1"));
            Assert.DoesNotContain("greet_pass_", _f.Run("wait 2"));
            // Setting the clock to 0.7 of the first day brings gathering time, when villagers chat
            // in pairs within 31 s.
            NetTime(ZNet.instance) = 0.7 * EnvMan.instance.m_dayLengthSec;
            Assert.Matches(@"\[Say\] MT_Village_\w+: social_(farmer|woodcutter|elder|innkeeper)_\d", _f.Run("wait 31"));
        }

        [Fact]
        public void TheAlarmBellSendsNearbyVillagersToShelterAndRestsBetweenRings()
        {
            GameObject hearth = Hearth();
            // Ringing the bell shelters every villager within 6 m and plays the shield block
            // sound.
            Spawn("MT_Village_AlarmBell");
            Assert.Contains("[Message Center] bell_rung", _f.Run("interact AlarmBell"));
            foreach (GameObject villager in Near("MT_Village_", hearth.transform.position, 6f).Where(v => v.GetComponent<Character>() != null))
                Assert.True((bool)Get(Brain(villager), "IsSheltered"));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("sfx_shield_blocked"));
            // A second ring straight after hits the cooldown.
            Assert.Contains("[Message Center] bell_cooldown", _f.Run("interact AlarmBell"));
        }

        /// <summary>A wolf in the village, held off by the player (god mode): each villager within its flee range (20 m) who does
        /// not hide at home runs from it, and none strikes it.</summary>
        [Fact]
        public void VillagersRunFromAWolfInTheVillageAndNoneStrikesIt()
        {
            GameObject hearth = Hearth();
            // The 4 s wait lets the villagers settle, and god mode keeps the player alive while
            // the wolf is there.
            _f.Run("wait 4", "devcommands", "god");
            try
            {
                // Vector3.back places the player 10 m south of the hearth, inside the village.
                Me.transform.position = hearth.transform.position + Vector3.back * 10f;
                _f.Run("spawn Wolf", "wait 0.2");
                Character wolf = Character.GetAllCharacters().Single(c => c.name.StartsWith("Wolf"));
                // Each villager's distance to the wolf is recorded at the start.
                var before = Near("MT_Village_", hearth.transform.position, 30f).Where(v => v.GetComponent<Character>() != null)
                    .ToDictionary(v => v, v => Vector3.Distance(v.transform.position, wolf.transform.position));
                _f.Run("wait 4");
                // Villagers within 3 m of the hearth count as hiding at home, so only those
                // farther out and within 20 m of the wolf must have moved away.
                var fleeing = before.Keys.Where(v => before[v] < 20f && Utils.DistanceXZ(v.transform.position, hearth.transform.position) > 3f).ToList();
                Assert.NotEmpty(fleeing);
                foreach (GameObject villager in fleeing) Assert.True(Vector3.Distance(villager.transform.position, wolf.transform.position) > before[villager], villager.name);
                // The wolf's health is unchanged, so no villager struck it.
                Assert.Equal(wolf.GetMaxHealth(), wolf.GetHealth());
            }
            finally { _f.Run("god", "devcommands"); }
        }

        [Fact]
        public void TheFarmRaisesTamedBoarsAndReplantsBarePlotsAfterTwoDays()
        {
            GameObject hearth = Hearth();
            // Within 30 s the farm raises one tamed boar marked as livestock in its ZDO, and no
            // crops stand yet.
            _f.Run("wait 30");
            GameObject boar = Assert.Single(Near("Boar", hearth.transform.position, 20f));
            Assert.True(boar.GetComponent<ZNetView>().GetZDO().GetBool("mt_village_livestock_v1"));
            Assert.True(boar.GetComponent<Character>().IsTamed());
            Assert.Empty(Near("Pickable_", hearth.transform.position, 20f));
            // Two days later on the network clock, the bare plots are replanted with three carrots
            // and three turnips.
            NetTime(ZNet.instance) += 2 * EnvMan.instance.m_dayLengthSec;
            _f.Run("wait 30");
            Assert.Equal(3, Near("Pickable_Carrot", hearth.transform.position, 20f).Count);
            Assert.Equal(3, Near("Pickable_Turnip", hearth.transform.position, 20f).Count);
        }

        [Fact]
        public void AKnownVillageSiteIsPinnedOnTheMapAndItsPinGoesWithTheSite()
        {
            GameObject hearth = Hearth();
            // After 15 s the known site is pinned on the map with the Icon3 type, at the hearth.
            _f.Run("wait 15");
            Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins, p => p.m_name == "pin_name");
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            Assert.True(Utils.DistanceXZ(pin.m_pos, hearth.transform.position) < 1f);
            // The site's keys are removed and the hearth destroyed, and within 5 s the pin is gone
            // too.
            foreach (string key in ZoneSystem.instance.GetGlobalKeys().Where(k => k.StartsWith("mt_village_at_"))) ZoneSystem.instance.RemoveGlobalKey(key);
            ZNetScene.instance.Destroy(hearth);
            _f.Run("wait 5");
            Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == "pin_name");
        }

        [Fact]
        public void TheVillageHearthIsAMarketThatTheVillagersOpenThroughTrade()
        {
            GameObject hearth = Hearth();
            // The hearth carries the trade store with the village market profile.
            Component store = hearth.GetComponent(Mt.GetType("PRIRONOR.Trade.Runtime.MarketTraderStore"));
            Assert.Equal("village_market", Get(store, "ProfileId"));
            // The innkeeper's trade option speaks no line and opens the market window, which lists
            // raspberries half a second later.
            Assert.Null(Option(Villager("Innkeeper"), "ask_trade").Choose(Me));
            Assert.True((bool)Get(Get(Mt.GetType("PRIRONOR.Trade.Runtime.MarketTradeWindow"), "Instance"), "IsOpen"));
            Assert.Contains("screen: $item_raspberry", _f.Run("wait 0.5", "screen"));
        }

        [Fact]
        public void AVillagerWithoutAHearthNearbyHasNoMarketToOpen()
        {
            GameObject hearth = Hearth();
            // The option is collected while the hearth stands and chosen after it is gone, so the
            // market is looked up when the option is chosen.
            ConversationOption trade = Option(Villager("Innkeeper"), "ask_trade");
            ZNetScene.instance.Destroy(hearth);
            Assert.Equal("trade_closed", trade.Choose(Me));
            Assert.False((bool)Get(Get(Mt.GetType("PRIRONOR.Trade.Runtime.MarketTradeWindow"), "Instance"), "IsOpen"));
        }

        [Fact]
        public void AFavorMovesOnlyFromOfferedToAcceptedToDoneOncePerCycle()
        {
            Type rules = V("Dialogue.VillagerFavorRules");
            // Wraps TrySet with the stored favors text, a fixed key, the value 4, the favor index
            // and the target state, and returns the updated text that comes back through args[5].
            bool Set(string stored, int index, int next, out string updated)
            {
                object[] args = { stored, "1:7", 4L, index, Enum.ToObject(V("Dialogue.VillagerFavorState"), next), null };
                bool ok = (bool)Call(rules, "TrySet", args);
                updated = (string)args[5];
                return ok;
            }
            // From nothing, a favor can be accepted (1) but not done (2); accepting twice or
            // finishing another index is refused, and once done it cannot be done again.
            Assert.False(Set("", 0, 2, out _));
            Assert.True(Set("", 0, 1, out string accepted));
            Assert.False(Set(accepted, 0, 1, out _));
            Assert.False(Set(accepted, 1, 2, out _));
            Assert.True(Set(accepted, 0, 2, out string done));
            Assert.False(Set(done, 0, 2, out _));
            // Helped at 4, the villager counts as recently helped at 5 but not at 6.
            Assert.True((bool)Call(rules, "RecentlyHelped", done, "1:7", 5L));
            Assert.False((bool)Call(rules, "RecentlyHelped", done, "1:7", 6L));
        }

        [Fact]
        public void AnAuthoredVillagePlanNeedsOneHearthAndFitsAroundIt()
        {
            // A local factory for a blueprint piece at x, with unit rotation and scale.
            BlueprintPiece Piece(string id, float x) => new BlueprintPiece { PrefabId = id, Category = "Misc", Px = x, Rw = 1f, Sx = 1f, Sy = 1f, Sz = 1f };
            var plan = new BlueprintDefinition("p", "p", new[] { Piece("stake_wall", 5f), Piece("MT_Village_Hearth_v2", 10f), Piece("bed", 25f) });
            // Preparing shifts the pieces so that the hearth, at x 10, sits at 0: 5 becomes -5 and
            // 25 becomes 15, and the hearth is moved to the end.
            Assert.True(VillageBlueprintRules.TryPrepare(plan, out BlueprintDefinition prepared, out _));
            Assert.Equal(new[] { -5f, 15f, 0f }, prepared.Pieces.Select(p => p.Px));
            Assert.Equal("MT_Village_Hearth_v2", prepared.Pieces.Last().PrefabId);
            // A plan without a hearth is refused with its reason.
            Assert.False(VillageBlueprintRules.TryPrepare(new BlueprintDefinition("p", "p", new[] { Piece("bed", 0f) }), out _, out string none));
            Assert.Equal("village_blueprint_hearth_required", none);
            // A bed 23 m from the hearth exceeds the allowed radius, whereas the 15 m in the first
            // plan was within it.
            Assert.False(VillageBlueprintRules.TryPrepare(new BlueprintDefinition("p", "p", new[] { Piece("MT_Village_Hearth_v2", 0f), Piece("bed", 23f) }), out _, out string far));
            Assert.Equal("village_blueprint_radius_exceeded", far);
        }

        [Fact]
        public void ALaterTradeBridgeIsNotClearedByTheDisposalOfAnEarlierOne()
        {
            // Any live behaviour that implements the bridge is taken and registered twice.
            var bridge = (IVillageTradeBridge)UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().First(b => b is IVillageTradeBridge);
            IDisposable earlier = VillagesApi.RegisterTrade(bridge);
            IDisposable later = VillagesApi.RegisterTrade(bridge);
            // Disposing the earlier registration leaves the later one in place; only disposing the
            // later one clears it.
            earlier.Dispose();
            Assert.Same(bridge, Get(typeof(VillagesApi), "Trade"));
            later.Dispose();
            Assert.Null(Get(typeof(VillagesApi), "Trade"));
            // The bridge is registered again so that later tests find it.
            VillagesApi.RegisterTrade(bridge);
        }
    }
}
