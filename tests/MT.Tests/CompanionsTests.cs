/*
 * Exercises the companion adventurer end to end in the shared host: spawning its prefab, talking,
 * hiring, orders, wages, the party window, combat, camps, and the services other modules use. Most
 * internals are reached by reflection on the MT assembly through T, Call and the Any flags, so a
 * renamed type or member fails when the test runs, not when it compiles. State lives on each
 * adventurer's ZDO (keys such as mt_npc_lider or mt_semilla), in the player's custom data, and in
 * static fields of the companion types. Tests set that state directly, run frames through the
 * fixture, and read back ZDO values, screen text or the host log. Dispose removes what was
 * spawned, the player's mt_grupo_ and mt_companions_ data, and the inventory, so tests stay
 * independent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Companions: the adventurer, talking to it, hiring and wages, orders, the party window and following.</summary>
    [Collection("host")]
    public sealed class CompanionsTests : IDisposable
    {
        /// <summary>
        /// Flags that find a member whatever its visibility, instance or static; every reflective
        /// lookup here uses them.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The assembly is loaded by name once, and T resolves PRIRONOR.Companions types from it.
        /// </summary>
        private static readonly Assembly Mt = Assembly.Load("MT");
        private readonly HostFixture _f;
        /// <summary>
        /// Objects a test created; Dispose destroys each one that is still alive.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();

        public CompanionsTests(HostFixture fixture)
        {
            _f = fixture;
            _f.Reset();
            // An empty inventory makes coin counts start at zero, so after Hire adds exactly 500
            // the price can be worked out from what remains.
            Me.GetInventory().RemoveAll();
        }

        public void Dispose()
        {
            // The keys are copied to a list first, because removing entries from a dictionary
            // while enumerating it throws.
            foreach (string key in Me.m_customData.Keys.Where(k => k.StartsWith("mt_grupo_") || k.StartsWith("mt_companions_")).ToList()) Me.m_customData.Remove(key);
            // The Unity bool check skips objects already destroyed, such as a companion a test
            // killed or the deer a hunt removed.
            foreach (GameObject go in _spawned) if (go) ZNetScene.instance.Destroy(go);
            Me.GetInventory().RemoveAll();
            _f.Run("wait 0.1");
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Passing true makes GetType throw on a missing type instead of returning null, so a bad
        /// name fails at once.
        /// </summary>
        private static Type T(string name) => Mt.GetType("PRIRONOR.Companions." + name, true);

        /// <summary>
        /// Invokes a static method (null target) found by name with Any; GetMethod throws if two
        /// overloads share the name.
        /// </summary>
        private static object Call(Type type, string method, params object[] args) => type.GetMethod(method, Any).Invoke(null, args);

        /// <summary>The world's clock, which tests move on and put back.</summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<ZNet, double> NetTime = HarmonyLib.AccessTools.FieldRefAccess<ZNet, double>("m_netTime");

        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// The leader's player id, or 0 when the adventurer is free; tests compare it with
        /// GetPlayerID after a hire and with 0 after a dismissal or refusal.
        /// </summary>
        private static long Leader(GameObject npc) => Zdo(npc).GetLong("mt_npc_lider");

        private static int Coins => Me.GetInventory().CountItems("$item_coins");

        /// <summary>An adventurer 3 m ahead of the player, on the road today (its seed is one that hiring accepts today), of the
        /// rank given (1 unless named).</summary>
        private GameObject Adventurer(int rank = 1)
        {
            GameObject npc = Spawn();
            // Reads the companion world's day, then searches seeds 1 to 1000 for the first that
            // HiringRules.AvailableToday accepts for it, so no hire is refused for availability;
            // First throws if no seed is accepted.
            long day = (long)Call(T("Runtime.CompanionWorld"), "Day");
            int seed = Enumerable.Range(1, 1000).First(s => (bool)Call(T("Hiring.HiringRules"), "AvailableToday", s, day));
            Zdo(npc).Set("mt_semilla", seed);
            // Its rank is drawn from its object id at birth, and its body's combat profile took that rank as it was enabled;
            // the profile is configured again with the rank set here, before the mantle driver can first see the body.
            Zdo(npc).Set("mt_aventurero_rango_v2", rank);
            // The rank must be on the ZDO before the rebind, which reconfigures the combat profile
            // from it.
            Rebind(npc);
            // Runs frames so the rebound body is live before the test acts on it.
            _f.Run("wait 0.2");
            return npc;
        }

        /// <summary>Gives the adventurer a role (0 a swordsman, 2 a mage); the body reads its role when enabled, so its spell caster is bound again.</summary>
        private static void Role(GameObject npc, int role)
        {
            Zdo(npc).Set("mt_rol", role);
            Rebind(npc);
        }

        /// <summary>Binds the body's spell caster and combat profile again, as it is enabled, from what its object holds now.</summary>
        private static void Rebind(GameObject npc)
        {
            object c = npc.GetComponent(T("Runtime.CompanionNpc"));
            // RebindSpellCaster is an instance method, so it is invoked on the component itself
            // rather than through Call.
            c.GetType().GetMethod("RebindSpellCaster", Any).Invoke(c, null);
        }

        /// <summary>Places an adventurer as `spawn` does, with no frame run, so that what a test sets (its rank) is there at its
        /// first frame: a mantle keeps the capacity of the rank it is first seen at.</summary>
        private GameObject Spawn()
        {
            // Placed 3 m along world forward from the player, whichever way the player faces.
            GameObject npc = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MT_Aventurero"), Me.transform.position + Vector3.forward * 3f, Quaternion.identity);
            // Tracked so that Dispose destroys it.
            _spawned.Add(npc);
            return npc;
        }

        /// <summary>Talks to the adventurer, opens its window from the conversation and presses Hire.</summary>
        private string Hire(GameObject npc)
        {
            // Exactly 500 coins go in; the tests work out the price as 500 minus what is left.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
            // The final 2 s wait lets the hire take effect before the caller reads the leader from
            // the ZDO.
            return _f.Run("interact MT_Aventurero", "wait 0.1", "click hire…", "wait 0.1", "click Hire (", "wait 2");
        }

        /// <summary>Opens the companion's window from the conversation and presses the order's button.</summary>
        private void Order(string button) => _f.Run("key Escape", "interact MT_Aventurero", "wait 0.1", "click conv_companion", "wait 0.1", "click " + button, "wait 0.1");

        [Fact]
        public void TheAdventurerIsASkeletonCloneOfThePlayersFactionWithItsCompanionParts()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("MT_Aventurero");
            Humanoid body = prefab.GetComponent<Humanoid>();
            // Same faction as the player, a base health of 500, and no drops of its own.
            Assert.Equal(Character.Faction.Players, body.m_faction);
            Assert.Equal(500f, body.m_health);
            Assert.Empty(prefab.GetComponent<CharacterDrop>().m_drops);
            // Every companion component must be on the prefab itself, not added later.
            foreach (string part in new[] { "Runtime.CompanionNpc", "Backpack.CompanionBackpack", "UI.CompanionInteraction", "World.AdventurerMissionGroup" })
                Assert.NotNull(prefab.GetComponent(T(part)));
        }

        [Fact]
        public void TalkingToAnAdventurerOffersHireAndOpensItsWindowUntilEscapeOrThePlayerWalksOff()
        {
            GameObject npc = Adventurer();
            string talk = _f.Run("interact MT_Aventurero", "wait 0.1", "screen");
            Assert.Contains("screen: hire…", talk);
            string window = _f.Run("click hire…", "wait 0.1", "screen");
            Assert.Contains("screen: " + npc.GetComponent<Character>().GetHoverName(), window);
            Assert.Contains("screen: Hire (", window);
            // Escape closes the hire window.
            Assert.DoesNotContain("screen: Hire (", _f.Run("key Escape", "wait 0.1", "screen"));
            _f.Run("interact MT_Aventurero", "wait 0.1", "click hire…", "wait 0.1");
            // Walking 5 m back, without pressing Escape, also closes the window.
            Me.transform.position += Vector3.back * 5f;
            Assert.DoesNotContain("screen: Hire (", _f.Run("wait 0.1", "screen"));
        }

        [Fact]
        public void HiringTakesTheContractPriceInCoinsAndTheAdventurerFollows()
        {
            GameObject npc = Adventurer();
            string said = Hire(npc);
            Assert.Equal(Me.GetPlayerID(), Leader(npc));
            Assert.True(Zdo(npc).GetBool("mt_npc_sigue"));
            // Some but not all of the 500 coins are spent; the price in the message is 500 minus
            // what remains, so 380 coins left means "joins you for 120 coins".
            Assert.InRange(Coins, 1, 499);
            Assert.Contains(" joins you for " + (500 - Coins) + " coins", said);
        }

        [Fact]
        public void TheWindowOrdersGuardRestFollowAndDismissOnTheSecondClick()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            ZDO zdo = Zdo(npc);
            Order("order_guard");
            // Guard sets mt_npc_anclado and clears both mt_npc_sigue and mt_npc_descansa.
            Assert.True(zdo.GetBool("mt_npc_anclado") && !zdo.GetBool("mt_npc_sigue") && !zdo.GetBool("mt_npc_descansa"));
            Order("order_rest");
            Assert.True(zdo.GetBool("mt_npc_descansa"));
            Order("order_follow");
            // Follow sets mt_npc_sigue again and clears mt_npc_anclado.
            Assert.True(zdo.GetBool("mt_npc_sigue") && !zdo.GetBool("mt_npc_anclado"));
            Order("order_dismiss");
            // The first dismiss click only asks; the leader is unchanged until
            // order_dismiss_confirm is clicked.
            Assert.Equal(Me.GetPlayerID(), Leader(npc));
            _f.Run("click order_dismiss_confirm", "wait 0.1");
            Assert.Equal(0L, Leader(npc));
            Assert.False(zdo.GetBool("mt_npc_sigue"));
        }

        [Fact]
        public void NTogglesThePartyWindowWithACardPerMember()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            string name = npc.GetComponent<Character>().GetHoverName();
            // Escape first closes the open conversation, then N opens the party window; the last
            // assert shows a second N closes it.
            string shown = _f.Run("key Escape", "key N", "wait 0.1", "screen");
            Assert.Contains("screen: order_regroup_all", shown);
            Assert.DoesNotContain("screen: party_empty", shown);
            Assert.Contains("screen: " + name, shown);
            Assert.DoesNotContain("screen: order_regroup_all", _f.Run("key N", "wait 0.1", "screen"));
        }

        [Fact]
        public void AFullPartyRefusesAHireUntilItsAbsentMembersAreFreedFromThePartyWindow()
        {
            // Writes four member ids (11 to 14) under the world-keyed mt_grupo_ key in the
            // player's custom data, which fills the party to its limit of four.
            Me.m_customData["mt_grupo_" + ZNet.instance.GetWorldUID()] = (string)Call(T("Party.PartyRules"), "Write", new List<long> { 11, 12, 13, 14 });
            GameObject npc = Adventurer();
            // The refusal may appear in the hire's output or still be on screen, so both are
            // searched.
            Assert.Contains("screen: Your party is full (4 at most)", Hire(npc) + _f.Run("screen"));
            Assert.Equal(0L, Leader(npc));
            // Frees the members who are away from the party window, then closes it with N, so the
            // second hire has room.
            _f.Run("key Escape", "key N", "wait 0.1", "click party_free_away", "wait 0.1", "key N");
            Hire(npc);
            Assert.Equal(Me.GetPlayerID(), Leader(npc));
        }

        [Fact]
        public void APartyNamedInThePartyWindowShowsOnItsCompanionsNameplate()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            _f.Run("key Escape", "key N", "wait 0.1", "type Wolves", "wait 0.1", "click party_name_save", "wait 0.1", "key N");
            // After the name is saved, the nameplate shows it between guillemets within 0.6 s.
            Assert.Contains("«Wolves»", _f.Run("wait 0.6", "screen"));
        }

        [Fact]
        public void AHiredAdventurerFollowsThePlayer()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            _f.Run("key Escape");
            Vector3 start = npc.transform.position;
            // Holding W for 8 s takes the player well away; the follower must cover more than 15 m
            // and end 1 to 10 m from the player.
            _f.Run("hold W", "wait 8", "release W", "wait 2");
            Assert.True(Vector3.Distance(start, npc.transform.position) > 15f);
            Assert.InRange(Vector3.Distance(Me.transform.position, npc.transform.position), 1f, 10f);
        }

        [Fact]
        public void AWeekOnTheWageIsTakenInCoinsAndAnUnpaidOneDismissesAfterTheGrace()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            // Closes the conversation and runs 12 s of frames before the payment time is moved.
            _f.Run("key Escape", "wait 12");
            // A week of world time is seven day lengths.
            double week = EnvMan.instance.m_dayLengthSec * 7.0, now = ZNet.instance.GetTimeSeconds();
            int purse = Coins;
            string name = npc.GetComponent<Character>().GetHoverName();
            // Setting the last payment a week and 60 s back makes a wage due at the next check;
            // the coins lost over the next 12 s are that wage.
            Zdo(npc).Set("mt_pago_t", (long)(now - week - 60));
            string paid = _f.Run("wait 12");
            int wage = purse - Coins;
            Assert.True(wage > 0);
            Assert.Contains("You paid " + name + " a wage of " + wage + " coins", paid);
            // Now two day lengths past the week, with an empty inventory, the wage cannot be paid
            // and the grace is over, so the adventurer leaves and its leader drops to 0.
            Zdo(npc).Set("mt_pago_t", (long)(now - week - EnvMan.instance.m_dayLengthSec * 2));
            Me.GetInventory().RemoveAll();
            Assert.Contains(name + " left you: a wage of " + wage + " coins unpaid", _f.Run("wait 12"));
            Assert.Equal(0L, Leader(npc));
        }

        [Fact]
        public void TheTradeIntegrationValuesItems()
        {
            // The trade integration is a static Provider property, read by reflection because its
            // type is internal to MT.
            object provider = T("Public.NpcTradeApi").GetProperty("Provider", Any).GetValue(null);
            float sword = (float)provider.GetType().GetMethod("Value").Invoke(provider, new object[] { "SwordIron", 1 });
            Assert.True(sword > (float)provider.GetType().GetMethod("Value").Invoke(provider, new object[] { "Resin", 1 }));
        }

        [Fact]
        public void TheBarterWindowListsThePlayersGoodsAndAFairOfferPutsThemInTheCompanionsBag()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadHealthMinor"), 2);
            object backpack = npc.GetComponent(T("Backpack.CompanionBackpack"));
            // Reads the companion's Bag dictionary; a missing entry counts as 0.
            int Stock() => ((Dictionary<string, int>)backpack.GetType().GetMethod("Bag", Any).Invoke(backpack, null)).TryGetValue("MeadHealthMinor", out int n) ? n : 0;
            int stock = Stock();
            Assert.Contains("screen: $item_meadhealthminor", _f.Run("click trade_open", "wait 0.1", "screen"));
            _f.Run("click $item_meadhealthminor", "wait 0.1", "click trade_propose", "wait 0.5");
            // Of the two meads, only the one selected and offered moves: the player keeps 1 and
            // the bag holds one more.
            Assert.Equal(1, Me.GetInventory().CountItems("$item_meadhealthminor"));
            Assert.Equal(stock + 1, Stock());
        }

        [Fact]
        public void TheConversationOrdersAHiredCompanionToGuardAndDismissesIt()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            // The conversation's Orders menu gives the same guard order as the window.
            _f.Run("key Escape", "interact MT_Aventurero", "wait 0.1", "click Orders", "wait 0.1", "click order_guard", "wait 0.1");
            Assert.True(Zdo(npc).GetBool("mt_npc_anclado") && !Zdo(npc).GetBool("mt_npc_sigue"));
            // The More menu holds dismiss; unlike in the window, no confirmation click follows
            // before the leader drops to 0.
            _f.Run("key Escape", "interact MT_Aventurero", "wait 0.1", "click More", "wait 0.1", "click order_dismiss", "wait 0.1");
            Assert.Equal(0L, Leader(npc));
        }

        [Fact]
        public void FollowersGrowStrongerAsTheirLeadersWorldBeatsMoreBosses()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            object c = npc.GetComponent(T("Runtime.CompanionNpc"));
            float Factor() => (float)c.GetType().GetProperty("DamageFactor", Any).GetValue(c);
            // 5.5 s of frames lets the strength factors be worked out for the current world before
            // they are sampled.
            _f.Run("key Escape", "wait 5.5");
            float damage = Factor(), health = npc.GetComponent<Character>().GetMaxHealth();
            string[] bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking" };
            try
            {
                // Five boss keys must raise both the damage factor and the maximum health by more
                // than 20 percent; finally removes them so later tests see a world with no bosses
                // beaten.
                foreach (string boss in bosses) ZoneSystem.instance.SetGlobalKey(boss);
                _f.Run("wait 5.5");
                Assert.True(Factor() > damage * 1.2f);
                Assert.True(npc.GetComponent<Character>().GetMaxHealth() > health * 1.2f);
            }
            finally { foreach (string boss in bosses) ZoneSystem.instance.RemoveGlobalKey(boss); }
        }

        [Fact]
        public void AFollowerThatDiesIsDroppedFromTheCharactersCopy()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            // Marks the restore as done and the next save as due now, so the character copy is
            // written within the next second instead of on its own schedule.
            T("Party.CompanionSnapshot").GetField("_restoreDone", Any).SetValue(null, true);
            T("Party.CompanionSnapshot").GetField("_nextSave", Any).SetValue(null, 0f);
            _f.Run("key Escape", "wait 1");
            string key = "mt_companions_copia_" + ZNet.instance.GetWorldUID();
            Assert.Contains(key, Me.m_customData.Keys);
            var hit = new HitData { m_point = npc.transform.position };
            // 100000 blunt damage kills outright.
            hit.m_damage.m_blunt = 100000f;
            npc.GetComponent<Character>().Damage(hit);
            _f.Run("wait 1");
            // The death leaves MT_CorpseInventory containers; their roots are queued for Dispose.
            _spawned.AddRange(UnityEngine.Object.FindObjectsOfType<Container>().Where(x => x.name == "MT_CorpseInventory").Select(x => x.transform.root.gameObject));
            // Once the follower is dead, the world's copy key is gone from the player's data.
            Assert.DoesNotContain(key, Me.m_customData.Keys);
        }

        [Fact]
        public void AnAdventurerChallengedFromItsWindowTurnsOnThePlayer()
        {
            GameObject npc = Adventurer();
            _f.Run("interact MT_Aventurero", "wait 0.1", "click hire…", "wait 0.1", "click fight", "wait 0.1");
            // The first fight click only asks for confirmation; mt_aventurero_hostil stays false
            // until fight_confirm.
            Assert.False(Zdo(npc).GetBool("mt_aventurero_hostil"));
            _f.Run("click fight_confirm", "wait 0.2");
            Character body = npc.GetComponent<Character>();
            Assert.True(Zdo(npc).GetBool("mt_aventurero_hostil"));
            Assert.True(BaseAI.IsEnemy(body, Me));
            // After confirming, the AI counts the player as an enemy and targets the player.
            Assert.Same(Me, body.GetBaseAI().GetTargetCreature());
        }

        [Fact]
        public void TheToukiBodyGivesExtraHealthByRankOnTopOfTheCompanionsFactor()
        {
            GameObject npc = Spawn();
            // A plain spawn with no hire; after 1 s the body has taken its rank's profile.
            _f.Run("wait 1");
            Character body = npc.GetComponent<Character>();
            Type api = T("Public.NpcBodyApi");
            object c = npc.GetComponent(T("Runtime.CompanionNpc"));
            int rank = (int)c.GetType().GetProperty("Rank", Any).GetValue(c);
            float extra = (float)Call(api, "ExtraFor", body, rank), factor = (float)c.GetType().GetProperty("HealthFactor", Any).GetValue(c);
            // The rank's extra health is positive, and it grows with rank: rank 6 gets more than
            // rank 0.
            Assert.True(extra > 0f && (float)Call(api, "ExtraFor", body, 6) > (float)Call(api, "ExtraFor", body, 0));
            // Max health is the prefab's 500 times HealthFactor plus the rank's extra; a factor of
            // 1.2 and an extra of 40 would give 640, checked to two decimals.
            Assert.Equal(500f * factor + extra, body.GetMaxHealth(), 2);
            Assert.True((float)Call(api, "RegenFactorFor", body, rank) > 1f);
        }

        [Fact]
        public void AMasterAdventurerTakesLessDamageAndOnceHurtInAFightItsMantleBurnsAndItHitsHarder()
        {
            GameObject npc = Adventurer(6);
            Hire(npc);
            _f.Run("key Escape", "wait 1");
            Character body = npc.GetComponent<Character>();
            Assert.True(PRIRONOR.Foundation.Public.Npc.NpcVitals.TryGet(body, PRIRONOR.Foundation.Public.Npc.NpcVitalKind.Touki, out float charge, out float max));
            // The touki capacity equals ToukiBodyApi.Capacity(10), and the charge starts full.
            Assert.True(max == PRIRONOR.Touki.Public.ToukiBodyApi.Capacity(10) && charge == max, charge + "/" + max);
            // Two skeletons, 2 m and 40 m to the right: the near one is the attacker, and the far
            // one has its AI turned off so it stands as a still target.
            Character[] foes = new[] { 2f, 40f }.Select(x => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), npc.transform.position + Vector3.right * x, Quaternion.identity).GetComponent<Character>()).ToArray();
            _spawned.AddRange(foes.Select(x => x.gameObject));
            foes[1].GetComponent<MonsterAI>().enabled = false;
            foes[0].m_health = 1e6f;
            // Both the base health and the current health are raised, so the attacker lives
            // through the test.
            foes[0].SetHealth(1e6f);
            object c = npc.GetComponent(T("Runtime.CompanionNpc"));
            float health = body.GetHealth(), guard = (float)c.GetType().GetProperty("GuardFactor", Any).GetValue(c);
            var hit = new HitData { m_point = body.transform.position };
            hit.m_damage.m_blunt = health;
            hit.SetAttacker(foes[0]);
            body.Damage(hit);
            // A hit as large as the body's whole health, from the near skeleton, takes only health
            // × GuardFactor × 0.7; 800 health and a guard factor of 0.5 would lose 280, checked to
            // one decimal.
            Assert.Equal(health * guard * 0.7f, health - body.GetHealth(), 1);
            _f.Run("wait 0.5");
            // Half a second after being hurt in a fight, its touki level reads 10.
            Assert.Equal(10, PRIRONOR.Touki.Public.ToukiBodyApi.NpcToukiLevel(body));
            float before = foes[1].GetHealth();
            var blow = new HitData { m_point = foes[1].transform.position };
            blow.m_damage.m_blunt = 1f;
            blow.SetAttacker(body);
            foes[1].Damage(blow);
            // A 1-point blunt blow from the companion takes DamageFactor × 1.75 from the still
            // skeleton; a factor of 1.4 would take 2.45, checked to three decimals.
            Assert.Equal((float)c.GetType().GetProperty("DamageFactor", Any).GetValue(c) * 1.75f, before - foes[1].GetHealth(), 3);
        }

        [Fact]
        public void ACombatProfileOfBodyRankFiveOrMoreGetsTheToukiPresentationAtOnce()
        {
            // The spawn sits between two devcommands calls, which switch cheats on and then off
            // again.
            _f.Run("devcommands", "spawn Skeleton", "devcommands");
            // The last skeleton in the character list is taken to be the one just spawned.
            Character foe = Character.GetAllCharacters().Last(x => x.name.StartsWith("Skeleton"));
            _spawned.Add(foe.gameObject);
            // Configured at 4, the skeleton gets no touki presentation.
            PRIRONOR.Foundation.Public.Npc.NpcCombatProfile.Configure(foe, 4, 4, 1);
            Assert.Null(foe.GetComponent<PRIRONOR.Touki.Public.NpcToukiPresentation>());
            // Configured at 5, the presentation is added at once, with no frame run in between.
            PRIRONOR.Foundation.Public.Npc.NpcCombatProfile.Configure(foe, 5, 5, 1);
            Assert.NotNull(foe.GetComponent<PRIRONOR.Touki.Public.NpcToukiPresentation>());
        }

        [Fact]
        public void AFallenAdventurerLeavesItsGearAndGoldInALootableCorpseThatTakesNothingBack()
        {
            Humanoid body = Spawn().GetComponent<Humanoid>();
            _f.Run("wait 1");
            // Counts the gear and the mt_oro gold before death.
            int gear = body.GetInventory().GetAllItems().Count, gold = Zdo(body.gameObject).GetInt("mt_oro");
            var before = UnityEngine.Object.FindObjectsOfType<Container>().ToList();
            var hit = new HitData { m_point = body.transform.position };
            hit.m_damage.m_blunt = 10000f;
            body.Damage(hit);
            _f.Run("wait 3");
            // Exactly one new corpse container must appear.
            Container corpse = UnityEngine.Object.FindObjectsOfType<Container>().Single(c => c.name == "MT_CorpseInventory" && !before.Contains(c));
            _spawned.Add(corpse.transform.root.gameObject);
            Inventory loot = corpse.GetInventory();
            int coins = loot.CountItems("$item_coins");
            // The corpse holds at least the gold the adventurer carried, and that gold must be
            // positive.
            Assert.True(coins >= gold && gold > 0, coins + " " + gold);
            // One item more than the gear: the coins' stack.
            Assert.Equal(gear + 1, loot.GetAllItems().Count);
            int units = loot.GetAllItems().Sum(i => i.m_stack) - coins;
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 5);
            // Moving the player's resin into the corpse is refused, so the player still holds all
            // 5.
            loot.MoveItemToThis(Me.GetInventory(), Me.GetInventory().GetAllItems()[0]);
            Assert.Equal(5, Me.GetInventory().CountItems("$item_resin"));
            Me.GetInventory().MoveAll(loot);
            // MoveAll hands the corpse's items to the player, and the coins arrive in full.
            Assert.Equal(coins, Coins);
            // The body gives up three units of its gear at most: what stays (an archer's hundred arrows) is more than is left of that.
            int taken = units - loot.GetAllItems().Sum(i => i.m_stack);
            // taken is how many gear units left the corpse; at most 3 may go, and each stack left
            // must still exceed what remains of those 3.
            Assert.All(loot.GetAllItems(), i => Assert.True(taken <= 3 && i.m_stack > 3 - taken));
        }

        [Fact]
        public void ATeleportingLeaderFindsItsCompanionBesideItOnArrival()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            _f.Run("key Escape", "wait 1");
            // Teleports 60 m east of home; within 0.5 s the companion must stand 0.5 to 5 m from
            // the player.
            Me.TeleportTo(_f.Home + new Vector3(60f, 0f, 0f), Quaternion.identity, true);
            _f.Run("wait 0.5");
            Assert.InRange(Vector3.Distance(Me.transform.position, npc.transform.position), 0.5f, 5f);
        }

        [Fact]
        public void ATeleportingPlayerTakesNoDamageUntilASecondAfterArrival()
        {
            var hit = new HitData { m_point = Me.transform.position };
            hit.m_damage.m_blunt = 5f;
            Me.TeleportTo(_f.Home + new Vector3(60f, 0f, 0f), Quaternion.identity, true);
            float health = Me.GetHealth();
            // A hit landed right after TeleportTo does no damage.
            Me.Damage(hit);
            _f.Run("wait 0.1");
            Assert.Equal(health, Me.GetHealth());
            _f.Run("wait 2");
            // Two seconds later, a copy of the same 5-point hit does hurt.
            Me.Damage(hit.Clone());
            Assert.True(Me.GetHealth() < health);
        }

        [Fact]
        public void ABossFallingNearAHiredCompanionGivesItExperience()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            int before = Zdo(npc).GetInt("mt_aventurero_exp");
            _f.Run("key Escape", "devcommands", "spawn Draugr", "devcommands");
            Character boss = Character.GetAllCharacters().Last(c => c.name.StartsWith("Draugr"));
            _spawned.Add(boss.gameObject);
            // Setting m_boss makes a spawned Draugr count as a boss for the companion.
            boss.m_boss = true;
            var hit = new HitData { m_point = boss.transform.position };
            hit.m_damage.m_blunt = 10000f;
            boss.Damage(hit);
            _f.Run("wait 0.5");
            // A boss falling near the hired companion adds exactly 3 experience.
            Assert.Equal(before + 3, Zdo(npc).GetInt("mt_aventurero_exp"));
        }

        [Fact]
        public void HiringWithoutEnoughCoinsIsRefused()
        {
            GameObject npc = Adventurer();
            // The inventory was emptied in the constructor and no coins were added, so the hire is
            // refused and the leader stays 0.
            _f.Run("interact MT_Aventurero", "wait 0.1", "click hire…", "wait 0.1", "click Hire (", "wait 2");
            Assert.Equal(0L, Leader(npc));
        }
            [Fact]
        public void TheWindowShowsAHiredCompanionsRankProgressContractAndBag()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            string shown = _f.Run("key Escape", "interact MT_Aventurero", "wait 0.1", "click conv_companion", "wait 0.6", "screen");
            object bag = npc.GetComponent(T("Backpack.CompanionBackpack"));
            // The window shows the rank letter, the progress to the next rank letter, the weekly
            // contract, and the bag's gold and potions.
            Assert.Matches(@"screen: Rank [FEDCBAS] · \d+/\d+ to rank [FEDCBAS]", shown);
            Assert.Matches(@"screen: Contract: \d+ coins a week", shown);
            Assert.Contains("screen: Bag: " + bag.GetType().GetProperty("Gold", Any).GetValue(bag) + " gold, " + bag.GetType().GetProperty("Potions", Any).GetValue(bag) + " potions", shown);
        }

        [Fact]
        public void RegroupBringsAFarFollowerBesideTheLeader()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            _f.Run("key Escape");
            // Moves the follower 40 m away; regroup from the party window must bring it within 6
            // m.
            npc.transform.position = Me.transform.position + Vector3.right * 40f;
            _f.Run("key N", "wait 0.1", "click order_regroup_all", "wait 0.1", "key N");
            Assert.InRange(Vector3.Distance(Me.transform.position, npc.transform.position), 0.5f, 6f);
        }

        [Fact]
        public void AnExplorerSentToExploreReportsAThreatAheadToItsLeader()
        {
            GameObject npc = Adventurer();
            // Role 5 is set before the hire; the explore order then sets mt_scout_mode_v2 to 1.
            Zdo(npc).Set("mt_rol", 5);
            Hire(npc);
            Order("order_explore");
            Assert.Equal(1, Zdo(npc).GetInt("mt_scout_mode_v2"));
            // Remembers where the host log ends, so only lines written after this point are
            // searched.
            int from = _f.Host.Log.Count;
            for (int i = 0; i < 4; i++)
            {
                // Four skeletons at 18 m around it in 90-degree steps, their AI off so they stay
                // where they were placed.
                Character foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), npc.transform.position + Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward * 18f, Quaternion.identity).GetComponent<Character>();
                _spawned.Add(foe.gameObject);
                foe.GetComponent<MonsterAI>().enabled = false;
            }
            _f.Run("key Escape", "wait 2");
            // The explorer reports to the top-left message area with its name, the threat, and a
            // distance in metres.
            Assert.Matches(@"\[Message TopLeft\] " + System.Text.RegularExpressions.Regex.Escape(npc.GetComponent<Character>().GetHoverName()) + @": .+ ahead, \d+ m away", string.Join("\n", _f.Host.Log.Skip(from)));
        }

        [Fact]
        public void ThePanelListsTheFollowersAtTheTopLeft()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            // After closing the conversation, the followers panel lists the companion within 0.6
            // s.
            Assert.Contains("screen: " + npc.GetComponent<Character>().GetHoverName(), _f.Run("key Escape", "wait 0.6", "screen"));
        }

        [Fact]
        public void AFollowerGivenASwordFightsAnEnemyThatComesNearItsLeader()
        {
            GameObject npc = Adventurer();
            Role(npc, 0);
            Hire(npc);
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordIron"), 1);
            // TryGive starts the gift, and clicking gift_send confirms it.
            Assert.True((bool)Call(T("Public.NpcBackpackApi"), "TryGive", npc, Me, Me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_swordiron")));
            _f.Run("wait 0.1", "click gift_send", "key Escape", "devcommands", "spawn Skeleton", "devcommands");
            Character foe = Character.GetAllCharacters().Last(x => x.name.StartsWith("Skeleton"));
            _spawned.Add(foe.gameObject);
            // Puts the skeleton 2 m from the follower, close enough to the leader to draw it in.
            foe.transform.position = npc.transform.position + Vector3.right * 2f;
            _f.Run("wait 6");
            // Either the skeleton has been destroyed, or it has lost health to the follower.
            Assert.True(!foe || foe.GetHealth() < foe.GetMaxHealth());
        }

        [Fact]
        public void AFollowerLeavesADeerAloneUntilItsLeaderStrikesItThenJoinsTheHunt()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            _f.Run("key Escape", "devcommands", "spawn Deer", "devcommands");
            Character deer = Character.GetAllCharacters().Last(x => x.name.StartsWith("Deer"));
            _spawned.Add(deer.gameObject);
            deer.transform.position = npc.transform.position + Vector3.right * 3f;
            MonsterAI ai = npc.GetComponent<MonsterAI>();
            _f.Run("wait 3");
            // For 3 s the follower neither hurts the deer nor targets it.
            Assert.True(deer.GetHealth() == deer.GetMaxHealth() && ai.GetTargetCreature() != deer, "a peaceful animal is left alone");
            var hit = new HitData { m_point = deer.transform.position };
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(Me);
            deer.Damage(hit);
            _f.Run("wait 3");
            // After the leader's 1-point hit, the deer is gone or dead, or the follower has it as
            // its target.
            Assert.True(!deer || deer.IsDead() || ai.GetTargetCreature() == deer);
        }

        /// <summary>A killed deer is destroyed as it dies: its hunter's meat is counted all the same, so the camp meal starts.</summary>
        [Fact]
        public void AFollowerThatKilledADeerCooksItByAFireOnceItsLeaderSitsInACalmPlace()
        {
            GameObject npc = Adventurer();
            Role(npc, 0);
            Hire(npc);
            // A sword, so that its hunt does not hang on the kit it drew (a staff strikes for 3).
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordIron"), 1);
            // Gives the sword; clicking gift_send confirms the gift.
            Call(T("Public.NpcBackpackApi"), "TryGive", npc, Me, Me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_swordiron"));
            _f.Run("wait 0.1", "click gift_send");
            // Network objects already in the scene, so the camp the meal builds can be told apart
            // from them.
            var before = UnityEngine.Object.FindObjectsOfType<ZNetView>().ToList();
            string meat = ObjectDB.instance.GetItemPrefab("CookedDeerMeat").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // The companion's swings at the deer may catch its leader, who stands by with the health of no food.
            Me.SetGodMode(true);
            try
            {
                // The leader's punch sets the party on the deer.
                _f.Run("key Escape", "devcommands", "spawn Deer 1 15", "devcommands", "face Deer", "key Mouse0", "wait 0.5");
                Character deer = Character.GetAllCharacters().Last(x => x.name.StartsWith("Deer"));
                // It stands: a fleeing deer leads its hunter past the leash that keeps it by its leader.
                deer.GetBaseAI().enabled = false;
                // Up to 20 one-second runs, stopping as soon as the deer object is gone.
                for (int i = 0; i < 20 && deer; i++) _f.Run("wait 1");
                Assert.False(deer, "the party killed the deer");
                // Sitting starts the camp meal; then up to 90 more seconds pass until a line names
                // the cooked meat.
                string said = _f.Run("/sit");
                for (int i = 0; i < 90 && !said.Contains(meat); i++) said += _f.Run("wait 1");
                Assert.Contains("[Say] MT_Aventurero: life_cooking", said);
                Assert.Contains(said.Split('\n'), l => l.Contains("[Say] MT_Aventurero:") && l.Contains(meat));
                // Its hunger falls to 0 as it eats (and then rises 1/1200 a second).
                Assert.True(Zdo(npc).GetFloat("mt_hambre", 1f) < 0.001f);
                // Only objects new since the snapshot: exactly one fire pit, one cooking station,
                // and cooked meat lying within 2 m of the fire.
                var camp = UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => !before.Contains(v)).ToList();
                Vector3 fire = camp.Single(v => v.name.StartsWith("fire_pit")).transform.position;
                Assert.Single(camp, v => v.name.StartsWith("piece_cookingstation"));
                Assert.Contains(camp, v => v.name.StartsWith("CookedDeerMeat") && Vector3.Distance(v.transform.position, fire) < 2f);
            }
            finally
            {
                Me.StopEmote();
                Me.SetGodMode(false);
                // Every new network object, the whole camp included, is handed to Dispose.
                _spawned.AddRange(UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => !before.Contains(v)).Select(v => v.gameObject));
            }
        }

        /// <summary>A kill of its leader's is spoken of only for an enemy above level 1 (one star, from the console's spawn),
        /// and then by chance: here every roll of the dialogue's choice of line passes, so the line comes at the companion's
        /// next look (1.1 s apart at most) after its reaction time (at most 1.4 s).</summary>
        [Fact]
        public void AHiredCompanionPraisesItsLeadersKillOfAStarredEnemy()
        {
            GameObject npc = Adventurer();
            // A swordsman: a mage's spell lines take its turn to speak.
            Role(npc, 0);
            Hire(npc);
            // A line once drawn is not said again for half an hour: the phrase bags start afresh, as another test may have drawn this one.
            object selector = Type.GetType("PRIRONOR.Dialogue.Runtime.DialogueDirector, MT").GetField("Selector", Any).GetValue(null);
            selector.GetType().GetMethod("Reset").Invoke(selector, null);
            // Prefixes DialogueRules.Choose with EveryRollPasses; finally unpatches it so no other
            // test sees forced rolls.
            var harmony = new HarmonyLib.Harmony("MT.Tests.Companions.praise");
            harmony.Patch(typeof(PRIRONOR.Dialogue.Rules.DialogueRules).GetMethod("Choose"), new HarmonyLib.HarmonyMethod(typeof(CompanionsTests).GetMethod(nameof(EveryRollPasses), Any)));
            try
            {
                // The hiring's lines (the greeting comes after it) are past the gap that a line keeps before the next (12.5 s).
                _f.Run("key Escape", "wait 21", "devcommands", "spawn Skeleton 1 2", "devcommands");
                Character foe = Character.GetAllCharacters().Last(x => x.name.StartsWith("Skeleton"));
                _spawned.Add(foe.gameObject);
                var hit = new HitData { m_point = foe.transform.position };
                hit.m_damage.m_blunt = 10000f;
                hit.SetAttacker(Me);
                foe.Damage(hit);
                // The line must come within 3 s of the kill, which covers the reaction time of at
                // most 1.4 s plus a look interval of at most 1.1 s, 2.5 s in all.
                Assert.Contains("Nice strike, Tester!", _f.Run("wait 3"));
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        /// <summary>Harmony prefix on the dialogue's choice of line: its chance rolls draw 0, so each passes.</summary>
        private static void EveryRollPasses(ref Func<double> random) => random = () => 0d;

        [Fact]
        public void AFreeAdventurerMovesOnToANewCampWithinAFewRoamPeriods()
        {
            GameObject npc = Adventurer();
            ZDO zdo = Zdo(npc);
            double skipped = 0.0;
            _f.Run("wait 1");
            // The camp anchor after one second of frames; Moved measures how far the anchor has
            // since shifted, using the old camp as its default.
            Vector3 camp = zdo.GetVec3("mt_npc_ancla", Vector3.zero);
            float Moved() => Vector3.Distance(zdo.GetVec3("mt_npc_ancla", camp), camp);
            try
            {
                // Each new roam period (15 min of world time) a free band's leader, here alone, may pick a camp 35-75 m away.
                for (int i = 0; i < 8 && Moved() == 0f; i++)
                {
                    // Each pass moves the world clock on by one roam period (900 s) and runs 25 s
                    // of frames, for at most 8 periods or until the anchor moves.
                    skipped += 900.0;
                    NetTime(ZNet.instance) += 900.0;
                    _f.Run("wait 25");
                }
            }
            finally { NetTime(ZNet.instance) -= skipped; }
            Assert.InRange(Moved(), 35f, 75f);
            _f.Run("wait 5");
            // After 5 s it must be more than 5 m closer to the new anchor than the old camp is,
            // showing it set out from its old spot.
            Assert.True(Vector3.Distance(npc.transform.position, zdo.GetVec3("mt_npc_ancla", camp)) < Moved() - 5f, "it heads for the new camp");
        }

        [Fact]
        public void AFollowerWhoSawAGuardOfTheSamePartyFallGoesToMournBesideIt()
        {
            GameObject guard = Adventurer();
            Hire(guard);
            Order("order_guard");
            _f.Run("key Escape");
            // The player steps 10 m west of home, so the second adventurer spawns 3 m ahead of
            // that spot and apart from the guard.
            Me.transform.position = _f.Home + Vector3.left * 10f;
            GameObject witness = Adventurer();
            Hire(witness);
            _f.Run("key Escape");
            var before = UnityEngine.Object.FindObjectsOfType<Container>().ToList();
            var hit = new HitData { m_point = guard.transform.position };
            hit.m_damage.m_blunt = 10000f;
            guard.GetComponent<Character>().Damage(hit);
            _f.Run("wait 1");
            _spawned.AddRange(UnityEngine.Object.FindObjectsOfType<Container>().Where(c => !before.Contains(c)).Select(c => c.transform.root.gameObject));
            object c = witness.GetComponent(T("Runtime.CompanionNpc"));
            // The witness, hired in the same party, switches its Goal to Mourn after the guard's
            // death.
            Assert.Equal("Mourn", c.GetType().GetProperty("Goal", Any).GetValue(c).ToString());
        }

        [Fact]
        public void AnotherModuleHiresThroughThePartyServiceAndAMissionCreditsTheCompanionOnlyAfterItFought()
        {
            GameObject npc = Adventurer();
            // The experience starts at zero so each credit can be read exactly.
            Zdo(npc).Set("mt_aventurero_exp", 0);
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
            Assert.True(PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetCompanionParty(out var party));
            // Hires through the foundation's party service rather than the window; the message is
            // shown if the hire fails.
            Assert.True(party.TryHire(Me, npc.GetComponent<Character>(), out string said), said);
            _f.Run("wait 2");
            Assert.Equal(Me.GetPlayerID(), Leader(npc));
            party.ReportMissionCompleted(Me, Me.transform.position, 3, 0, false);
            // A mission reported before any fight credits nothing.
            Assert.Equal(0, Zdo(npc).GetInt("mt_aventurero_exp"));
            // A live skeleton 2 m away gives the companion one second of fighting before the
            // second report.
            _spawned.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), npc.transform.position + Vector3.right * 2f, Quaternion.identity));
            _f.Run("wait 1");
            party.ReportMissionCompleted(Me, Me.transform.position, 3, 0, false);
            // After the fight, the same report credits 3.
            Assert.Equal(3, Zdo(npc).GetInt("mt_aventurero_exp"));
        }

        [Fact]
        public void ExperienceThatFillsTheRankRaisesItAndTellsTheLeader()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            object c = npc.GetComponent(T("Runtime.CompanionNpc"));
            int rank = (int)c.GetType().GetProperty("Rank", Any).GetValue(c);
            // Sets the experience one short of what the current rank needs, so the boss kill's 3
            // points push it past.
            Zdo(npc).Set("mt_aventurero_exp", (int)Call(T("Party.EvolutionRules"), "Needs", rank) - 1);
            _f.Run("key Escape", "devcommands", "spawn Draugr", "devcommands");
            Character boss = Character.GetAllCharacters().Last(x => x.name.StartsWith("Draugr"));
            _spawned.Add(boss.gameObject);
            boss.m_boss = true;
            var hit = new HitData { m_point = boss.transform.position };
            hit.m_damage.m_blunt = 10000f;
            // The log index is taken before the damage, because the rank message may be written at
            // once and not only during the wait that follows.
            int from = _f.Host.Log.Count;
            boss.Damage(hit);
            // The rank letters in order; rank + 1 indexes the name of the next rank.
            string[] ranks = (string[])T("Party.StrengthRules").GetField("Ranks", Any).GetValue(null);
            string said = string.Join("\n", _f.Host.Log.Skip(from)) + _f.Run("wait 0.5");
            Assert.Contains("[Message Center] " + npc.GetComponent<Character>().GetHoverName() + " reached rank " + ranks[rank + 1], said);
            Assert.Equal(rank + 1, (int)c.GetType().GetProperty("Rank", Any).GetValue(c));
        }
            [Fact]
        public void AGiftOfGoldConfirmedInTheGiftWindowFillsTheCompanionsPurse()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            _f.Run("key Escape");
            int gold = Zdo(npc).GetInt("mt_oro"), purse = Coins;
            ItemDrop.ItemData coins = Me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_coins");
            Assert.True((bool)Call(T("Public.NpcBackpackApi"), "TryGive", npc, Me, coins));
            _f.Run("wait 0.1", "click gift_send", "wait 0.5");
            // Every coin the player held goes into mt_oro, and the player keeps none.
            Assert.Equal(gold + purse, Zdo(npc).GetInt("mt_oro"));
            Assert.Equal(0, Coins);
        }

        [Fact]
        public void TheTravelApiListsAndRecognisesTheLeadersFollowers()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            var followers = new List<Character>();
            // Collect fills the list with the leader's followers; only this companion is expected.
            Call(T("Public.NpcTravelApi"), "Collect", Me, followers);
            Assert.Equal(new[] { npc.GetComponent<Character>() }, followers);
            Assert.True((bool)Call(T("Public.NpcTravelApi"), "IsFollowing", followers[0], Me.GetPlayerID()));
            // An id of 1 is not its leader, so IsFollowing is false.
            Assert.False((bool)Call(T("Public.NpcTravelApi"), "IsFollowing", followers[0], 1L));
        }

        [Fact]
        public void AGuideContractSpawnsGuidesThatReportToTheRosterAndHoldOnTheWaitOrder()
        {
            Type session = T("Public.Travel.CompanionTravelSession");
            Vector3 target = Me.transform.position + Me.transform.forward * 80f;
            // Assign returns 2 for this contract, the same number of guides that the roster
            // reports.
            Assert.Equal(2, (int)Call(session, "Assign", "test_contract", 1, Me.transform.position, target, true, new[] { Me.GetPlayerID() }, 2, 3, true));
            var roster = new List<ZDOID>();
            Call(session, "ReportRoster", "test_contract", new Action<ZDOID>(roster.Add));
            Assert.Equal(2, roster.Count);
            // With the Wait order, each guide's mt_guide_activity reads 6 after one second.
            Call(session, "Order", "test_contract", 1, Enum.Parse(T("Travel.GuideOrder"), "Wait"));
            _f.Run("wait 1");
            foreach (ZDOID id in roster) Assert.Equal(6, ZDOMan.instance.GetZDO(id).GetInt("mt_guide_activity"));
        }
            [Fact]
        public void AFollowerMissingWhenItsLeaderRejoinsIsBroughtBackFromTheCharactersCopy()
        {
            GameObject npc = Adventurer();
            Hire(npc);
            long id = Zdo(npc).GetLong("mt_npc_id");
            Type snapshot = T("Party.CompanionSnapshot");
            // Rejoin resets the snapshot's statics as if the player had joined 100 s ago, with the
            // restore not yet done and a save due now.
            void Rejoin() { snapshot.GetField("_restoreDone", Any).SetValue(null, false); snapshot.GetField("_joinedAt", Any).SetValue(null, Time.time - 100f); snapshot.GetField("_nextSave", Any).SetValue(null, 0f); }
            Rejoin();
            _f.Run("key Escape", "wait 1");
            Assert.Contains("mt_companions_copia_" + ZNet.instance.GetWorldUID(), Me.m_customData.Keys);
            // The companion is destroyed after its copy was written, so only the copy can bring it
            // back.
            ZNetScene.instance.Destroy(npc);
            ((HashSet<long>)snapshot.GetField("Seen", Any).GetValue(null)).Clear();
            // Clearing Seen and rejoining makes the restore run again and find the companion
            // missing.
            Rejoin();
            Assert.Contains("brought back from the character copy", _f.Run("wait 1"));
            GameObject back = Character.GetAllCharacters().Single(c => c.name.StartsWith("MT_Aventurero")).gameObject;
            _spawned.Add(back);
            // The restored body keeps its mt_npc_id and its leader.
            Assert.Equal(id, Zdo(back).GetLong("mt_npc_id"));
            Assert.Equal(Me.GetPlayerID(), Leader(back));
        }
            [Fact]
        public void AMissionGroupsNameShowsOnItsAdventurersNameplate()
        {
            GameObject npc = Spawn();
            // A mission group number on the ZDO; its name, from AdventurerGroupNames, must show
            // between guillemets within 0.6 s.
            Zdo(npc).Set("mt_grupo_mision", 7);
            string group = (string)Call(T("World.AdventurerGroupNames"), "Name", 7);
            Assert.Contains("«" + group + "»", _f.Run("wait 0.6", "screen"));
        }
        [Fact]
        public void AnAdventurersNameplateBadgeIsTheGlyphOfItsRoleAndRank()
        {
            Character npc = Spawn().GetComponent<Character>();
            _f.Run("wait 0.1");
            // The badge id comes from the companion's role and rank; the nameplate's texture must
            // be the very icon registered under it.
            string id = (string)Call(T("UI.CompanionBadges"), "IconId", npc.GetComponent(T("Runtime.CompanionNpc")));
            Texture2D glyph = PRIRONOR.Foundation.Public.Icons.IconService.GetIcon(id);
            Assert.NotNull(glyph);
            Assert.Same(glyph, PRIRONOR.Foundation.Public.Npc.NameplateRegistry.BadgeOf(npc).texture);
        }

            [Fact]
        public void ACompanionBuysFromAShopWithinReachThroughTheSupplyIntegration()
        {
            Character npc = Spawn().GetComponent<Character>();
            var stall = new GameObject("MerchantStall");
            stall.transform.position = npc.transform.position + Vector3.right * 5f;
            stall.AddComponent<ZNetView>();
            _spawned.Add(stall);
            // A stall 5 m away, set up as a merchant that sells AmberPearl.
            PRIRONOR.Trade.Public.TradeApi.ConfigureMerchant(stall, new PRIRONOR.Trade.Public.MerchantProfile("test_supply", 500, new[] { new PRIRONOR.Trade.Public.MerchantOffer("AmberPearl", 4) }, item => false));
            _f.Run("wait 0.1");
            var provider = (PRIRONOR.Companions.Public.INpcSupplyProvider)T("Public.NpcSupplyApi").GetField("Provider", Any).GetValue(null);
            // The buy completes within the 10000 budget, taking 2 pearls for a positive spend.
            Assert.True(provider.TryBuy(npc, "AmberPearl", 2, 10000, out int bought, out int spent));
            Assert.True(bought == 2 && spent > 0);
            // Moved 30 m further away, the stall is out of reach and a buy fails.
            stall.transform.position += Vector3.right * 30f;
            Assert.False(provider.TryBuy(npc, "AmberPearl", 1, 10000, out _, out _));
        }
        [Fact]
        public void ACompanionNearAShopRestocksItsThirdPotionOfTheWorldsStageWithItsOwnGold()
        {
            var stall = new GameObject("MerchantStall");
            // 5 m to the right of where Spawn will put the adventurer, 3 m ahead of the player.
            stall.transform.position = Me.transform.position + Vector3.forward * 3f + Vector3.right * 5f;
            stall.AddComponent<ZNetView>();
            _spawned.Add(stall);
            var meads = new[] { "MeadHealthMinor", "MeadHealthMedium", "MeadHealthMajor" }.Select(m => new PRIRONOR.Trade.Public.MerchantOffer(m, 5, "", 10)).ToArray();
            PRIRONOR.Trade.Public.TradeApi.ConfigureMerchant(stall, new PRIRONOR.Trade.Public.MerchantProfile("test_restock", 500, meads, item => false));
            _f.Run("wait 0.1");
            // The boss key sets the world's stage, and with it which of the three meads counts as
            // the stage's potion.
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            try
            {
                GameObject npc = Spawn();
                _f.Run("wait 1");
                // One second after spawning, the bag holds exactly MeadHealthMedium:3 and 20 gold
                // is left in mt_oro.
                Assert.Equal("MeadHealthMedium:3", Zdo(npc).GetString("mt_mochila"));
                Assert.Equal(20, Zdo(npc).GetInt("mt_oro"));
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_gdking"); }
        }

        [Fact]
        public void APlayerNearingACellsRestSpotFindsACampWithTwoAdventurers()
        {
            Type rules = T("World.AdventurerRestRules");
            long world = ZNet.instance.GetWorldUID();
            // The first cell of x = 1, -1, 2, -2 (with y = 0) that has a rest spot; First throws
            // if none has one.
            int cx = new[] { 1, -1, 2, -2 }.First(x => (bool)Call(rules, "HasSpot", world, x, 0));
            object[] spot = { world, cx, 0, 0, 0, 0 };
            // MethodInfo.Invoke writes out and ref results back into the argument array, so the
            // zone coordinates come back in slots 4 and 5.
            Call(rules, "SpotZone", spot);
            // The site is the zone coordinates times 64, at 4 m above water level.
            Vector3 site = new Vector3((int)spot[4] * 64f, ZoneSystem.instance.m_waterLevel + 4f, (int)spot[5] * 64f);
            string key = (string)Call(rules, "GlobalKey", cx, 0);
            var before = UnityEngine.Object.FindObjectsOfType<ZNetView>().ToList();
            // Brings the player to 30 m from the site on each axis, near enough for the camp to be
            // made.
            Me.transform.position = site + new Vector3(30f, 0f, 30f);
            try
            {
                // Looked at as soon as the camp stands: its adventurers soon go about their rest.
                for (int i = 0; i < 32 && !ZoneSystem.instance.GetGlobalKey(key); i++) _f.Run("wait 0.5");
                Assert.True(ZoneSystem.instance.GetGlobalKey(key));
                // New objects within 10 m of the site, names stripped of (Clone) and sorted, must
                // be exactly the camp's listed set.
                var camp = UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => !before.Contains(v) && Vector3.Distance(v.transform.position, site) < 10f).Select(v => v.name.Replace("(Clone)", "")).OrderBy(n => n);
                Assert.Equal(new[] { "fire_pit", "MT_Aventurero", "MT_Aventurero", "MT_Gremio_barril", "MT_Gremio_carpa", "MT_Gremio_carpa", "piece_bench01", "piece_groundtorch_wood" }.OrderBy(n => n), camp);
            }
            finally
            {
                // Removes a wider 20 m ring of new objects, and the key too, so the camp can be
                // made again in a later run.
                _spawned.AddRange(UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => !before.Contains(v) && Vector3.Distance(v.transform.position, site) < 20f).Select(v => v.gameObject));
                ZoneSystem.instance.RemoveGlobalKey(key);
            }
        }

        [Fact]
        public void ACampsExplorerHoldsAndWearsTheExplorersKitThoughItFirstRolledACaster()
        {
            GameObject npc = Spawn();
            // Of rank 0 (its kit is stage 0's), and it first rolled a mage, as a camp's first adventurer may.
            Zdo(npc).Set("mt_aventurero_rango_v2", 0);
            Role(npc, 2);
            // Assigns the explorer encounter, which must swap its mage kit for the explorer's kit.
            Call(T("World.ExplorerEncounter"), "Assign", npc);
            // By day: at night an adventurer holds its travel torch.
            double start = NetTime(ZNet.instance), day = EnvMan.instance.m_dayLengthSec, noon = (Math.Floor(start / day) + 1.5) * day;
            NetTime(ZNet.instance) = noon;
            try
            {
                _f.Run("wait 1");
                Humanoid body = npc.GetComponent<Humanoid>();
                string[] kit = (string[])Call(T("Backpack.ExplorerEquipmentRules"), "Loadout", 0);
                // Both the held weapon and every equipped item must come from the stage-0 explorer
                // loadout.
                Assert.Contains(body.GetCurrentWeapon()?.m_dropPrefab?.name, kit);
                Assert.All(body.GetInventory().GetAllItems().Where(body.IsItemEquiped), i => Assert.Contains(i.m_dropPrefab.name, kit));
            }
            finally { NetTime(ZNet.instance) -= noon - start; }
        }

            [Fact]
        public void AMissionGroupOfAdventurersSetsOutFromAVillageThatAPlayerNears()
        {
            // Twelve day lengths are added to the clock below.
            double start = NetTime(ZNet.instance), days = EnvMan.instance.m_dayLengthSec * 12.0;
            var places = ZoneSystem.instance.m_locationInstances;
            var village = new ZoneSystem.ZoneLocation { m_prefabName = "village" };
            // Thirty placed village instances 100 m from the player, in 12-degree steps, under
            // keys 9000 + i at 9000, so that one stands in any direction.
            for (int i = 0; i < 30; i++)
                places[new Vector2i(9000 + i, 9000)] = new ZoneSystem.LocationInstance { m_location = village, m_placed = true, m_position = Me.transform.position + Quaternion.Euler(0f, 12f * i, 0f) * Vector3.forward * 100f };
            try
            {
                NetTime(ZNet.instance) = start + days;
                _f.Run("wait 21");
                List<Character> party = Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Aventurero")).ToList();
                Assert.NotEmpty(party);
                // At least one adventurer has appeared, and every one of them carries a nonzero
                // mt_grupo_mision.
                Assert.All(party, c => Assert.NotEqual(0, Zdo(c.gameObject).GetInt("mt_grupo_mision")));
            }
            finally
            {
                // Removes the added villages and takes the twelve days off the clock again.
                for (int i = 0; i < 30; i++) places.Remove(new Vector2i(9000 + i, 9000));
                NetTime(ZNet.instance) -= days;
            }
        }
    }
}
