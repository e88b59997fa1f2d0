/*
 * Exercises the Foundation plugin's public services through the shared host. Each test gets a
 * service with an MTFoundationPlugin TryGet call that must succeed. It registers a small provider
 * or callback inside a using block, so the registration ends with the block. It then acts in the
 * world and checks the outcome after the host runs a few frames or seconds. The class has no
 * Dispose, so each test destroys the objects it creates itself.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Loot;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    [Collection("host")]
    public sealed class FoundationTests
    {
        private readonly HostFixture _host;
        public FoundationTests(HostFixture host) { host.Reset(); _host = host; }

        /// <summary>
        /// Records the reason it was closed; a null Closed means the window is still open.
        /// </summary>
        private sealed class Window : IModWindow
        {
            public FocusCloseReason? Closed;
            public void Close(FocusCloseReason reason) => Closed = reason;
        }

        [Fact]
        public void EscapeClosesOnlyTheTopWindowAndKeepsTheMenuShut()
        {
            Assert.True(MTFoundationPlugin.TryGetFocus(out IFocusService focus));
            var bottom = new Window();
            var top = new Window();
            // Windows stack in the order they are acquired, so top is the last one.
            using (focus.Acquire(bottom))
            using (focus.Acquire(top))
            {
                Assert.True(focus.HasFocus);
                _host.Run("key Escape");
                Assert.Equal(FocusCloseReason.Escape, top.Closed);
                Assert.Null(bottom.Closed);
                Assert.False(Menu.IsVisible());
            }
            // Leaving both using blocks gives up focus.
            Assert.False(focus.HasFocus);
        }

        /// <summary>
        /// Offers one loadout with a single action, test.strike. Every action state reports
        /// available, and each invocation is recorded and succeeds. Slot state by index is never
        /// known.
        /// </summary>
        private sealed class Provider : IActionProvider
        {
            public readonly List<string> Invoked = new List<string>();
            public string ProviderId => "test.provider";
            public int Priority => 0;
            public IReadOnlyList<ActionLoadoutDescriptor> GetLoadouts() => new[] { new ActionLoadoutDescriptor("test.loadout", "Test") };
            public string GetActiveLoadoutId() => "test.loadout";
            public IReadOnlyList<ActionDescriptor> GetDescriptors() => new[] { new ActionDescriptor("test.strike", "Strike", "", "", "test.loadout") };
            public bool TryGetSlotState(int slotIndex, out ActionSlotState state) { state = default; return false; }
            public bool TryGetActionState(string actionId, out ActionSlotState state) { state = new ActionSlotState(0, actionId, true, 0f, 0f, 0, 0); return true; }
            public ActionInvocationResult Invoke(ActionInvocation invocation) { Invoked.Add(invocation.ActionId); return new ActionInvocationResult(true, true, ""); }
        }

        [Fact]
        public void ActionPacksAreSavedOnThePlayerAndSlotsInvokeTheirAction()
        {
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            var provider = new Provider();
            using (actions.Register(provider))
            {
                IActionPackCoordinator packs = actions.Packs;
                // Adding a pack to test.loadout brings its saved Count to 2.
                Assert.True(packs.AddPack("test.loadout"));
                // Slot 2 of pack 1 gets the strike. Making pack 1 active is what lets
                // InvokeSlot(2) reach it.
                packs.SetSlotAssignment("test.loadout", 1, 2, "test.strike");
                packs.SetActivePackIndex("test.loadout", 1);
                // Packs are saved in the player's m_customData under keys made of
                // "PRIRONOR.Foundation.Actions.v2.", the loadout id and a field name.
                Dictionary<string, string> saved = Player.m_localPlayer.m_customData;
                Assert.Equal("2", saved["PRIRONOR.Foundation.Actions.v2.test.loadout.Count"]);
                Assert.Equal("1", saved["PRIRONOR.Foundation.Actions.v2.test.loadout.Active"]);
                Assert.True(actions.InvokeSlot(2, Player.m_localPlayer.GetPlayerID(), false).Success);
                Assert.Equal(new[] { "test.strike" }, provider.Invoked);
            }
        }

        [Fact]
        public void CalendarCountsDaysFromNetworkTime()
        {
            Assert.True(MTFoundationPlugin.TryGetWorldCalendar(out var calendar));
            // Saved so the real day length can be restored after the wait.
            long length = EnvMan.instance.m_dayLengthSec;
            // A one-second day lets a short wait cross into the next day.
            EnvMan.instance.m_dayLengthSec = 1;
            long before = calendar.CurrentDate.Day;
            // To the middle of the next day, wherever in its day the clock stands (the earlier tests' waits set that).
            _host.Host.Wait(1.5f - (float)(ZNet.instance.GetTimeSeconds() % 1.0));
            Assert.Equal(before + 1, calendar.CurrentDate.Day);
            EnvMan.instance.m_dayLengthSec = length;
            Assert.Equal(20, calendar.GetDate(25).DaysPerSeason);
            Assert.Equal(6, calendar.GetDate(25).DayOfSeason);
        }

        [Fact]
        public void WorldRecordRunsAnOperationOnTheServerAndStoresItsValue()
        {
            Assert.True(MTFoundationPlugin.TryGetWorldRecord(out var record));
            // Waits 4 s for the record to become ready.
            _host.Host.Wait(4f);
            Assert.True(record.IsReady);
            // The test.set operation writes the sent data under test.value. The registration ends
            // with the using block.
            using (record.RegisterOperation("test.set", (sender, data, writer) => writer.Write("test.value", data)))
            {
                Assert.True(record.Request("test.set", "42"));
                // Two frames let the request run and the stored value come back.
                _host.Host.Frames(2);
                Assert.Equal("42", record.Read("test.value"));
            }
        }

        [Fact]
        public void PersonalDefenseStageSoftensAHit()
        {
            Character skeleton = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), Vector3.forward * 3f, Quaternion.identity).GetComponent<Character>();
            float full = skeleton.GetHealth();
            // A personal defense stage at priority 100 halves slash damage, for this skeleton
            // only.
            using (IncomingHitDefense.RegisterPersonal(100, (target, hit) => { if (target == skeleton) hit.m_damage.m_slash *= 0.5f; }))
            {
                var hit = new HitData { m_point = skeleton.transform.position };
                hit.m_damage.m_slash = 10f;
                skeleton.Damage(hit);
                // One frame lets the hit be processed while the stage is still registered.
                _host.Host.Frames(1);
            }
            // 10 slash halved to 5, so health drops by exactly 5, compared to two decimal places.
            Assert.Equal(full - 5f, skeleton.GetHealth(), 2);
            ZNetScene.instance.Destroy(skeleton.gameObject);
        }
    
        /// <summary>
        /// Is its own state, since CreateState returns itself. Each Update adds to the count and
        /// returns true.
        /// </summary>
        private sealed class Guard : INpcIntentProvider, INpcState
        {
            public int Updates;
            public NpcIntentKind Kind => NpcIntentKind.FollowOrPatrol;
            public int Priority => 10;
            public bool CanExecute(NpcContext context) => true;
            public INpcState CreateState(NpcContext context) => this;
            public void Enter(NpcContext context) { }
            public bool Update(NpcContext context, float dt) { Updates++; return true; }
            public void Exit(NpcContext context) { }
        }

        [Fact]
        public void AnIntentProviderDrivesTheNpcItIsRegisteredFor()
        {
            Assert.True(MTFoundationPlugin.TryGetNpcIntents(out INpcIntentService intents));
            GameObject npc = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), Vector3.right * 4f, Quaternion.identity);
            var guard = new Guard();
            // The intent is registered for this skeleton's MonsterAI for 2 s of host time.
            using (intents.Register(npc.GetComponent<MonsterAI>(), guard))
                _host.Host.Wait(2f);
            Assert.True(guard.Updates > 0);
            ZNetScene.instance.Destroy(npc);
        }

        [Fact]
        public void ANewSpawnOfThePlayerEndsTheSessionAndClosesWindows()
        {
            Assert.True(MTFoundationPlugin.TryGetFocus(out IFocusService focus));
            var window = new Window();
            using (focus.Acquire(window))
                Player.m_localPlayer.OnSpawned(false);
            // Any close reason counts.
            Assert.NotNull(window.Closed);
            Assert.False(focus.HasFocus);
        }

        [Fact]
        public void RankUpNoticeIsShownOnScreen()
        {
            RankUpNotice.Show("", "Iron Rank", "Tester");
            Assert.Contains("screen: Iron Rank", _host.Run("wait 0.5", "screen"));
        }
    
        /// <summary>
        /// Step counts its calls. With Length 5, the fifth call makes Steps 5, and 5 &lt; 5 is
        /// false, so the operation ends there.
        /// </summary>
        private sealed class Dash : IMovementOperation
        {
            public int Steps; public int Length; public MovementStopReason? Stopped;
            public bool Step(float deltaTime) => ++Steps < Length;
            public void Stop(MovementStopReason reason) => Stopped = reason;
        }

        [Fact]
        public void MovementRunsOneOperationAtATimeUntilItEnds()
        {
            Assert.True(MTFoundationPlugin.TryGetMovement(out IMovementService movement));
            var first = new Dash { Length = 1000 };
            var second = new Dash { Length = 5 };
            // The first operation runs at priority 5.
            Assert.True(movement.TryStart(new MovementRequest(first, 5), out IMovementToken one));
            // A request at priority 0 is refused while the priority 5 operation runs.
            Assert.False(movement.TryStart(new MovementRequest(new Dash(), 0), out _));
            // A request at equal priority replaces the running one, which is stopped with
            // Replaced.
            Assert.True(movement.TryStart(new MovementRequest(second, 5), out IMovementToken two));
            Assert.Equal(MovementStopReason.Replaced, first.Stopped);
            _host.Host.Wait(0.5f);
            // The second runs exactly five steps within half a second and then ends.
            Assert.Equal(5, second.Steps);
            Assert.False(two.IsActive);
            Assert.False(movement.HasActiveMovement);
        }
    
        /// <summary>
        /// Clones Skeleton into a new prefab with Jotunn under the given name and gives it a human
        /// body. Each test passes its own name so the clones do not clash.
        /// </summary>
        private static GameObject HumanPrefab(string name)
        {
            Assert.True(MTFoundationPlugin.TryGetNpcHumanoidVisuals(out INpcHumanoidVisualService visuals));
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(name, "Skeleton");
            Assert.True(visuals.ApplyHumanBody(prefab));
            return prefab;
        }

        [Fact]
        public void HumanBodyTakesThePlayersVisualAndAnAppearance()
        {
            GameObject prefab = HumanPrefab("MT_TestHumanBody");
            Assert.NotNull(prefab.transform.Find("Visual/body"));
            Assert.True(prefab.GetComponent<VisEquipment>().m_isPlayer);
            GameObject npc = Object.Instantiate(prefab, Vector3.left * 4f, Quaternion.identity);
            _host.Host.Frames(2);
            // Once spawned, the NPC's ZDO carries mt_apariencia set to true.
            Assert.True(npc.GetComponent<ZNetView>().GetZDO().GetBool("mt_apariencia"));
            ZNetScene.instance.Destroy(npc);
        }

        [Fact]
        public void AHumanNpcLeavesAMarkedCorpse()
        {
            GameObject npc = Object.Instantiate(HumanPrefab("MT_TestHumanCorpse"), Vector3.left * 6f, Quaternion.identity);
            Ragdoll remains = null;
            // Keeps the ragdoll that NpcRemains reports for this test's kill.
            System.Action<Humanoid, Ragdoll> created = (body, ragdoll) => remains = ragdoll;
            NpcRemains.Created += created;
            var hit = new HitData { m_point = npc.transform.position };
            hit.m_damage.m_blunt = 10000f;
            npc.GetComponent<Character>().Damage(hit);
            _host.Host.Frames(2);
            // Unsubscribes before asserting, so the handler does not outlive the test.
            NpcRemains.Created -= created;
            Assert.NotNull(remains);
            Assert.True(remains.GetComponent<ZNetView>().GetZDO().GetBool("mt_npc_corpse"));
            // The corpse is marked with mt_npc_corpse and lasts 600 s.
            Assert.Equal(600f, remains.m_ttl);
        }
    
        [Fact]
        public void APublishedReserveSwapsTheNameplatesHealthForTheVitalsBars()
        {
            Transform player = Player.m_localPlayer.transform;
            GameObject npc = Object.Instantiate(ZNetScene.instance.GetPrefab("Dverger"), player.position + player.forward * 3f, Quaternion.identity);
            // A plain Dverger's nameplate shows its health as 200 / 200.
            Assert.Contains("screen: 200 / 200", _host.Run("wait 0.5", "screen"));
            // Publishes a Touki reserve at 50 of 100.
            NpcVitals.Publish(npc.GetComponent<Character>(), NpcVitalKind.Touki, 50f, 100f, 0f);
            string shown = _host.Run("wait 0.5", "screen");
            // Destroyed before the assertions, so the NPC goes even if one of them fails.
            ZNetScene.instance.Destroy(npc);
            Assert.Contains("screen: $enemy_dverger", shown);
            Assert.DoesNotContain("screen: 200 / 200", shown);
        }
    
        [Fact]
        public void ALootContributorAddsDropsToAKill()
        {
            GameObject skeleton = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), Vector3.back * 5f + Player.m_localPlayer.transform.position, Quaternion.identity);
            _host.Host.Frames(1);
            // Counts the coins already present, so that only the new ones are summed.
            int before = Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Coins"));
            // The contributor adds 7 Coins to Skeleton kills only.
            using (CreatureLoot.Register(context => { if (context.Prefab == "Skeleton") context.Drops.Add(new KeyValuePair<GameObject, int>(ObjectDB.instance.GetItemPrefab("Coins"), 7)); }))
            {
                var hit = new HitData { m_point = skeleton.transform.position };
                hit.m_damage.m_blunt = 10000f;
                skeleton.GetComponent<Character>().Damage(hit);
                _host.Host.Frames(2);
            }
            ItemDrop[] coins = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("Coins")).ToArray();
            // The coins after the earlier count must add up to a stack of 7.
            Assert.Equal(7, coins.Skip(before).Sum(d => d.m_itemData.m_stack));
            foreach (ItemDrop coin in coins) ZNetScene.instance.Destroy(coin.gameObject);
        }
    
        [Fact]
        public void SettlingTerrainLevelsTheGroundUnderAFloor()
        {
            // A point 20 m off from the player on both x and z, and 1.5 m up.
            Vector3 floor = Player.m_localPlayer.transform.position + new Vector3(20f, 1.5f, 20f);
            // Settles a 4 m radius around that point.
            Assert.True(TerrainSettle.TrySettle(floor, 4f));
            _host.Host.Frames(2);
            // Takes the newest MT_TerrainFoundation_v1 object, which carries the radius in its
            // ZDO.
            GameObject foundation = Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject).Last(g => g.name.StartsWith("MT_TerrainFoundation_v1"));
            Assert.Equal(4f, foundation.GetComponent<ZNetView>().GetZDO().GetFloat("mt_terrain_radius"), 3);
            // The ground at the point must now be at the floor's height, to one decimal place.
            Assert.Equal(floor.y, ZoneSystem.instance.GetGroundHeight(floor), 1);
        }
    
        [Fact]
        public void ASheathedNpcDrawsItsWeaponBeforeItsFirstSwing()
        {
            GameObject npc = Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), Player.m_localPlayer.transform.position + Vector3.right * 8f, Quaternion.identity);
            var body = npc.GetComponent<Humanoid>();
            var club = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData.Clone();
            body.GetInventory().AddItem(club);
            body.EquipItem(club);
            // HideHandItems puts the club away, leaving the NPC sheathed.
            body.HideHandItems(false, false);
            // The first StartAttack fails, yet the club is back in the right hand: that attempt
            // only draws the weapon.
            Assert.False(body.StartAttack(null, false));
            Assert.Same(club, ValheimAi.RightItem(body));
            ZNetScene.instance.Destroy(npc);
        }
    }
}
