/*
 * Checks the monsters plugin against the shared game host: the published player power, mini-boss
 * rolls, deaths and drops, each species' powers and tactics, the armory, star setups, a patched
 * texture read and the hostility of allied NPCs. Each test places creatures at offsets from Home,
 * moves time on with the fixture's wait commands, and reads results from positions, status
 * effects, ZDO keys and the log. Config entries are fetched from the plugin's config by section
 * and key and set back to their usual values, mostly in finally blocks. The constructor resets the
 * host, and Dispose removes spawned creatures, ragdolls, foods, root state and the magic rank, so
 * nothing leaks between tests.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using BepInEx.Configuration;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Monsters.MiniBosses;
using PRIRONOR.Monsters.Tactics;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Monsters (MT Monsters): mini bosses, encounter power, console commands, the shadow hostility rule.</summary>
    [Collection("host")]
    public sealed class MonstersTests : System.IDisposable
    {
        /// <summary>
        /// The shared host: Run executes console and fixture commands and returns their log; Home
        /// is the player's position.
        /// </summary>
        private readonly HostFixture _f;

        public MonstersTests(HostFixture f)
        {
            // xUnit builds an instance for each test, so every test starts from a reset host;
            // Dispose undoes what this class adds.
            f.Reset();
            _f = f;
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Looks up a float entry of the monsters plugin's config; the cast throws if that entry
        /// holds another type.
        /// </summary>
        private static ConfigEntry<float> Entry(string section, string key) =>
            (ConfigEntry<float>)Chainloader.PluginInfos["elriren.mt.monsters"].Instance.Config[section, key];

        /// <summary>Magic's rank is a rung of the shared combat ladder: rank 3 is power 50.</summary>
        private void Power(int magicRank) => _f.Run("devcommands", "mt_magic_rank " + magicRank, "devcommands", "wait 1.1");

        /// <summary>
        /// Instantiates the prefab directly, so no console command or cheat flag is needed.
        /// </summary>
        private static Character Place(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        /// <summary>The player takes a few swings of the skeletons' clubs or the beasts' blows and lives: a meal of 975 health on the base 25.</summary>
        private void Sturdy()
        {
            Me.GetFoods().Add(new Player.Food { m_item = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_food = 975f } }, m_time = 1000f });
            // A short wait lets the player's maximum health take in the food before health is set
            // to 1000.
            _f.Run("wait 0.02");
            Me.SetHealth(1000f);
        }

        public void Dispose()
        {
            // Drops the food that Sturdy added.
            Me.GetFoods().Clear();
            // Destroys every creature of the kinds these tests place, matched by name prefix;
            // ToList takes a copy because destroying changes the set of characters.
            foreach (Character c in Character.GetAllCharacters().ToList().Where(c => c.name.StartsWith("Greydwarf") || c.name.StartsWith("Skeleton") || c.name.StartsWith("Draugr") || c.name.StartsWith("Wolf") || c.name.StartsWith("Boar") || c.name.StartsWith("GoblinShaman") || c.name.StartsWith("Troll") || c.name.StartsWith("Blob") || c.name.StartsWith("Deathsquito")))
                ZNetScene.instance.Destroy(c.gameObject);
            // Killed bosses leave ragdolls behind, which would otherwise be found by later ragdoll
            // searches.
            foreach (Ragdoll r in Object.FindObjectsOfType<Ragdoll>()) ZNetScene.instance.Destroy(r.gameObject);
            // A shaman's roots leave the player rooted and resisting them for a while.
            ZDO me = Me.GetComponent<ZNetView>().GetZDO();
            me.Set("PRIRONOR.Monsters.RootEnd", 0L);
            me.Set("PRIRONOR.Monsters.RootReady", 0L);
            // The root status effect is removed by the stable hash of its name.
            Me.GetSEMan().RemoveStatusEffect("MT_Monsters_RunicRoots".GetStableHashCode());
            // Rank 0 brings the published level back to 10, as
            // ThePlayersPowerIsPublishedAndReadNearby checks.
            Power(0);
        }

        [Fact]
        public void ConsoleCommandsPrintThePowerAndTheHumanoidReport()
        {
            // Rank 3 gives power 50; the report line then carries the other parts of the power at
            // that rank.
            Power(3);
            string log = _f.Run("mt_monster_power", "mt_humanoids");
            Assert.Contains("Power 50.0 | combat baseline 0.0 | progression 42.9 | area player level 50.0", log);
            Assert.Contains("Skeleton | Undead | - | vis |  | YES | YES", log);
            Assert.Matches(@"\d+ humanoid prefabs, \d+ with player weapons \(list in the log\)", log);
        }

        [Fact]
        public void ThePlayersPowerIsPublishedAndReadNearby()
        {
            Power(3);
            ZDO zdo = Me.GetComponent<ZNetView>().GetZDO();
            // Power 50 is written under MiniBoss's key and the combat power key, and it is read
            // back for the player itself.
            Assert.Equal(50f, zdo.GetFloat(MiniBoss.ZPlayerLevel));
            Assert.Equal(50f, zdo.GetFloat("MT.CombatPower.v2"));
            Assert.Equal(50f, MiniBoss.OwnLevel(Me));
            // 100 m from the player its level is still seen and 200 m away it is 0, so the reach
            // lies between the two.
            Assert.Equal(50f, MiniBoss.PlayerLevelNear(_f.Home + Vector3.right * 100f));
            Assert.Equal(0f, MiniBoss.PlayerLevelNear(_f.Home + Vector3.right * 200f));
            Power(0);
            // Rank 0 publishes level 10, not 0.
            Assert.Equal(10f, zdo.GetFloat(MiniBoss.ZPlayerLevel));
        }

        [Fact]
        public void ACreatureAwayFromThePlayerBecomesAMiniBossByItsRoll()
        {
            Power(3);
            ConfigEntry<float> chance = Entry("Mini Bosses", "Chance");
            // Chance 1 makes the roll certain; finally puts back 0.15.
            chance.Value = 1f;
            try
            {
                // 60 m out is far enough to roll, unlike the 20 m of
                // ACreatureNearThePlayerNeverBecomesAMiniBoss.
                Character creature = Place("Greydwarf", _f.Home + Vector3.right * 60f);
                string log = _f.Run("wait 0.1");
                MiniBoss boss = MiniBoss.Of(creature);
                Assert.NotNull(boss);
                // At power 50 the roll gives rank 2, which makes the greydwarf level 4, scale 1.14
                // and max health 40 x 3 x 1.25 = 150.
                Assert.Equal(2, boss.Rank);
                Assert.Equal(4, creature.GetLevel());
                Assert.Equal(1.14f, creature.transform.localScale.x, 3);
                Assert.Equal(40f * 3f * 1.25f, creature.GetMaxHealth(), 1);
                Assert.Equal("<color=#C77DFF>Champion $enemy_greydwarf</color>", creature.GetHoverText());
                Assert.Contains("[Message Center] <color=#C77DFF>Champion $enemy_greydwarf</color> has appeared nearby!", log);
                // Exactly one other greydwarf stands within 9 m of the champion after its roll.
                Assert.Single(Character.GetAllCharacters(), c => c != creature && c.name.StartsWith("Greydwarf") && (c.transform.position - creature.transform.position).magnitude < 9f);
            }
            finally { chance.Value = 0.15f; }
        }

        [Fact]
        public void ADyingMiniBossLeavesARagdollOfItsScaleAndARisingReplacement()
        {
            Power(3);
            ConfigEntry<float> chance = Entry("Mini Bosses", "Chance"), replacement = Entry("Mini Bosses", "ReplacementChance");
            // Both chances at 1 make the greydwarf a champion whose death must bring a
            // replacement.
            chance.Value = replacement.Value = 1f;
            try
            {
                Character boss = Place("Greydwarf", _f.Home + Vector3.right * 60f);
                // Borrows the skeleton's death effects; the test then looks for a ragdoll at the
                // spot with the champion's 1.14 scale.
                boss.m_deathEffects = ZNetScene.instance.GetPrefab("Skeleton").GetComponent<Character>().m_deathEffects;
                _f.Run("wait 0.1");
                // A 10000 blunt hit kills it at once.
                boss.Damage(new HitData { m_damage = { m_blunt = 10000f } });
                _f.Run("wait 0.1");
                Vector3 spot = _f.Home + Vector3.right * 60f;
                Assert.Equal(1.14f, Object.FindObjectsOfType<Ragdoll>().Single(r => Vector3.Distance(r.transform.position, spot) < 1f).transform.localScale.x, 3);
                // Single fails unless exactly one mini boss is left: the replacement, since the
                // dead one is gone.
                MiniBoss next = Character.GetAllCharacters().Select(MiniBoss.Of).Single(b => b != null);
                // The replacement is generation 1 with the same rank 2, and it appears 45 to 60 m
                // from where the first one died.
                Assert.Equal((1, 2), (next.Generation, next.Rank));
                Assert.InRange(Vector3.Distance(next.transform.position, spot), 45f, 60f);
            }
            finally { chance.Value = 0.15f; replacement.Value = 0.4f; }
        }

        /// <summary>A creature placed far away rolls a mini boss (chance 1) and is then brought to where it is wanted.</summary>
        private Character Boss(string prefab, Vector3 at)
        {
            // Placed 60 m out so the roll happens; the chance is put back right after the roll,
            // and the boss is then moved to the wanted spot, which may lie within the 20 m where
            // no roll happens.
            ConfigEntry<float> chance = Entry("Mini Bosses", "Chance");
            chance.Value = 1f;
            Character boss = Place(prefab, _f.Home + Vector3.right * 60f);
            _f.Run("wait 0.1");
            chance.Value = 0.15f;
            boss.transform.position = at;
            return boss;
        }

        [Fact]
        public void AMiniBossWindsUpItsPowerAndStrikesThePlayer()
        {
            Power(3);
            // The boss stands 4 m in front of the player.
            Character boss = Boss("Greydwarf", _f.Home + Vector3.forward * 4f);
            var hits = new System.Collections.Generic.List<float>();
            // Counts only damage dealt by this boss.
            System.Action<float, Character> hit = (damage, by) => { if (by == boss) hits.Add(damage); };
            Me.m_onDamaged += hit;
            _f.Run("wait 2.5");
            // No hit in the first 2.5 s, yet PowerStarted is set: the power is still winding up.
            Assert.Empty(hits);
            Assert.NotEqual(0L, boss.GetComponent<ZNetView>().GetZDO().GetLong("PRIRONOR.Monsters.PowerStarted"));
            _f.Run("wait 1.5");
            Me.m_onDamaged -= hit;
            // Roots: 14 x rank 2 (x2) x 3 stars (x1.36), held to the hit without the level's star damage (/2.5).
            Assert.Equal(14f * 2f * 1.36f / 2.5f, Assert.Single(hits), 2);
        }

        /// <summary>The damage, by type, of each hit that this creature lands on the player while the lines run.</summary>
        private System.Collections.Generic.List<HitData.DamageTypes> HitsBy(Character by, params string[] lines)
        {
            var hits = new System.Collections.Generic.List<HitData.DamageTypes>();
            // The damage amount is ignored; the damage types are taken from the player's private
            // m_lastHit when the boss's hit lands.
            System.Action<float, Character> hit = (damage, attacker) => { if (attacker == by) hits.Add(LastHit(Me).m_damage); };
            Me.m_onDamaged += hit;
            _f.Run(lines);
            Me.m_onDamaged -= hit;
            return hits;
        }

        /// <summary>
        /// Harmony ref accessor to the private m_lastHit field of any Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>A troll's tremor strikes with blunt force (16), a blob's venom poisons (10): x rank 2 (x2) x 3 stars
        /// (x1.36), held to the hit without the level's star damage (/2.5).</summary>
        [Theory]
        [InlineData("Troll", 16f, 0f)]
        [InlineData("Blob", 0f, 10f)]
        public void AHeavyOrVenomousMiniBossUsesThePowerOfItsKind(string prefab, float blunt, float poison)
        {
            Power(3);
            // The boss stands 3 m ahead, and exactly one of its hits must land within 4 s.
            HitData.DamageTypes hit = Assert.Single(HitsBy(Boss(prefab, _f.Home + Vector3.forward * 3f), "wait 4"));
            Assert.Equal(blunt * 2f * 1.36f / 2.5f, hit.m_blunt, 2);
            Assert.Equal(poison * 2f * 1.36f / 2.5f, hit.m_poison, 2);
        }

        /// <summary>An armed skeleton's cleave slashes (18 x 2 x 1.36); the sturdy player's hit keeps the rank's extra damage (x1.2).</summary>
        [Fact]
        public void AnArmedMiniBossCleavesWithItsWeapon()
        {
            Power(3);
            Sturdy();
            Armed(() =>
            {
                Character boss = Boss("Skeleton", _f.Home + Vector3.forward * 3f);
                // 18 x 2 x 1.36 x 1.2 = 58.75 slash.
                Assert.Equal(18f * 2f * 1.36f * 1.2f, Assert.Single(HitsBy(boss, "wait 4")).m_slash, 2);
            });
        }

        /// <summary>A skeleton's stamina (50, + 0.7 x the player's power 10) pays 20 a swing; below 40% it jumps back.</summary>
        [Fact]
        public void AnArmedSkeletonTiresWithItsSwingsAndJumpsBack()
        {
            Sturdy();
            Armed(() =>
            {
                Character skeleton = Place("Skeleton", _f.Home + Vector3.forward * 3f);
                float near = 3f;
                // Steps 0.02 s at a time, at most 150 steps (3 s), until the skeleton leaves the
                // ground; near keeps its last z while grounded.
                for (int i = 0; i < 150 && skeleton.IsOnGround(); i++)
                {
                    near = skeleton.transform.position.z;
                    _f.Run("wait 0.02");
                }
                // A larger z after the jump means it moved back, away from the player.
                Assert.True(skeleton.transform.position.z > near);
                Assert.True(NpcVitals.TryGet(skeleton, NpcVitalKind.Stamina, out float stamina, out float max));
                // Max stamina 50 + 0.7 x 10 = 57.
                Assert.Equal(57f, max, 1);
                // After the jump stamina is at most 40% of 57 (22.8) and at least 57 - 40 = 17,
                // that is, two swings of 20 spent.
                Assert.InRange(stamina, 57f - 40f, 57f * 0.4f);
            });
        }

        [Fact]
        public void AWoundedTrollRagesAndABlobTurnsVenomous()
        {
            Sturdy();
            // Apart, each nearer the player than the other, so that the two hunt the player and not each other.
            Character troll = Place("Troll", _f.Home + new Vector3(-5f, 0f, 3f)), blob = Place("Blob", _f.Home + new Vector3(5f, 0f, 3f));
            // Level 3 is two stars for both.
            troll.SetLevel(3);
            blob.SetLevel(3);
            _f.Run("wait 0.5");
            // The troll drops to 40% health to rouse its rage; the blob stays unhurt and must
            // still turn venomous.
            troll.SetHealth(troll.GetMaxHealth() * 0.4f);
            _f.Run("wait 2");
            Assert.Contains(troll.GetSEMan().GetStatusEffects(), se => se.name == "MT_Monsters_SpeciesRage");
            Assert.Contains(blob.GetSEMan().GetStatusEffects(), se => se.name == "MT_Monsters_SpeciesVenom");
        }

        /// <summary>An elite skeleton (4 stars) 12 m away, with a player of power 50 near, steps in at the Touki step's 16 m/s.</summary>
        [Fact]
        public void AnEliteSkeletonClosesInWithAToukiStep()
        {
            Power(3);
            // 12 m in front of the player, set to level 4 next.
            Character skeleton = Place("Skeleton", _f.Home + Vector3.forward * 12f);
            skeleton.SetLevel(4);
            float fastest = 0f;
            // Samples speed every 0.02 s for 1 s; the fastest sample must match the step's 16 m/s
            // to one decimal.
            for (int i = 0; i < 50; i++)
            {
                Vector3 from = skeleton.transform.position;
                _f.Run("wait 0.02");
                fastest = Mathf.Max(fastest, Vector3.Distance(from, skeleton.transform.position) / 0.02f);
            }
            Assert.Equal(16f, fastest, 1);
            // StepReady is written once the step has been used.
            Assert.NotEqual(0L, skeleton.GetComponent<ZNetView>().GetZDO().GetLong("PRIRONOR.Monsters.StepReady"));
        }

        /// <summary>A skeleton held up by a wall 1 m high (the stand-in's bodies pass through walls, so the test stops it
        /// there, as the game's physics would) jumps over it after 0.8 s of standing still.</summary>
        [Fact]
        public void ASkeletonStoppedByALowWallJumpsOverIt()
        {
            // A collider on the piece layer, 1 m high with its centre 0.5 m up, 5 m ahead, 4 m
            // wide and 0.2 m thick.
            var wall = new GameObject("low wall") { layer = LayerMask.NameToLayer("piece") };
            wall.transform.position = _f.Home + new Vector3(0f, 0.5f, 5f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 0.2f);
            Character skeleton = Place("Skeleton", _f.Home + Vector3.forward * 5.6f);
            try
            {
                for (int i = 0; i < 150 && skeleton.IsOnGround(); i++)
                {
                    _f.Run("wait 0.02");
                    // While it stays grounded, the skeleton is put back at z 5.6 whenever it moves
                    // nearer, holding it at the wall.
                    if (skeleton.IsOnGround() && skeleton.transform.position.z < 5.6f) skeleton.transform.position = _f.Home + Vector3.forward * 5.6f;
                }
                // Within 3 s it must have left the ground.
                Assert.False(skeleton.IsOnGround());
                _f.Run("wait 1");
                // A second later it is past the wall's near face at z 4.9.
                Assert.True(skeleton.transform.position.z < 4.9f);
            }
            finally { Object.Destroy(wall); }
        }

        /// <summary>A two-star deathsquito circles 4 m above the player before it dives at it.</summary>
        [Fact]
        public void ADeathsquitoCirclesAboveThePlayerThenDives()
        {
            Character squito = Place("Deathsquito", _f.Home + Vector3.forward * 10f);
            // Level 3 is two stars.
            squito.SetLevel(3);
            float highest = 0f;
            // Runs 5 s in 0.02 s steps, keeping the greatest height above Home.
            for (int i = 0; i < 250; i++)
            {
                _f.Run("wait 0.02");
                highest = Mathf.Max(highest, squito.transform.position.y - _f.Home.y);
            }
            // The height must peak near 4 m, and the squito must end within 1 m of the player.
            Assert.InRange(highest, 3.5f, 4.5f);
            Assert.True(Vector3.Distance(squito.transform.position, Me.transform.position) < 1f);
        }

        [Fact]
        public void ThreeSkeletonsHuntingThePlayerCallOutTheirRing()
        {
            Sturdy();
            // spawn needs devcommands on; three skeletons close enough together to ring the
            // player.
            string log = _f.Run("devcommands", "spawn Skeleton 3", "wait 4");
            Assert.Contains("[Message TopLeft] They are surrounding you!", log);
        }

        /// <summary>On Hard two skeletons flank the player: they call it out and come round to his sides (Normal brings them
        /// straight at him).</summary>
        [Fact]
        public void TwoSkeletonsOnHardFlankThePlayer()
        {
            Sturdy();
            // The AI difficulty entry, set back to Normal in finally.
            var difficulty = (ConfigEntry<MonsterDifficulty>)Chainloader.PluginInfos["elriren.mt.monsters"].Instance.Config["Monster AI", "Difficulty"];
            difficulty.Value = MonsterDifficulty.Hard;
            try
            {
                // Two skeletons 4 m ahead, one 4 m to each side.
                Character[] pair = { Place("Skeleton", _f.Home + new Vector3(4f, 0f, 4f)), Place("Skeleton", _f.Home + new Vector3(-4f, 0f, 4f)) };
                bool[] beside = new bool[2];
                string log = "";
                for (int i = 0; i < 50; i++)
                {
                    log += _f.Run("wait 0.02");
                    for (int k = 0; k < 2; k++)
                    {
                        Vector3 at = pair[k].transform.position - _f.Home;
                        // A skeleton counts as beside the player once it is more than 2 m to the
                        // side and less than 1 m ahead; once true, it stays true.
                        beside[k] |= Mathf.Abs(at.x) > 2f && at.z < 1f;
                    }
                }
                Assert.Contains("[Message TopLeft] They are flanking you!", log);
                Assert.All(beside, Assert.True);
            }
            finally { difficulty.Value = MonsterDifficulty.Normal; }
        }

        /// <summary>A shielded draugr and an archer form a line: the archer backs off behind the shield, away from the player.</summary>
        [Fact]
        public void AShieldedDraugrAndAnArcherFormAShieldLine()
        {
            Sturdy();
            var shield = (Humanoid)Place("Draugr", _f.Home + Vector3.forward * 6f);
            // The draugr's default item becomes a tower shield, making it the shield of the line.
            shield.m_defaultItems = new[] { ZNetScene.instance.GetPrefab("ShieldIronTower") };
            Character archer = Place("Draugr_Ranged", _f.Home + new Vector3(1f, 0f, 3f));
            Assert.Contains("[Message TopLeft] A shield line forms!", _f.Run("wait 2"));
            // The archer started 3 m ahead and must end more than 7 m out, behind the shield at 6
            // m.
            Assert.True(archer.transform.position.z - _f.Home.z > 7f);
        }

        [Fact]
        public void AWoundedSkeletonHardensShowsItsBadgeAndTakesLessFromABlow()
        {
            Sturdy();
            _f.Run("devcommands", "spawn Skeleton", "wait 0.1");
            // Single fails unless exactly one skeleton exists.
            Character skeleton = Character.GetAllCharacters().Single(c => c.name.StartsWith("Skeleton"));
            // Returns the health a single 8 slash hit from the player takes off.
            float Blow()
            {
                var hit = new HitData();
                hit.m_damage.m_slash = 8f;
                hit.SetAttacker(Me);
                float health = skeleton.GetHealth();
                skeleton.Damage(hit);
                return health - skeleton.GetHealth();
            }
            float soft = Blow();
            // Half health rouses hardening; after 3 s the status effect, the badge flag (a ZDO
            // bool keyed by the name's hash) and the smaller damage are checked.
            skeleton.SetHealth(skeleton.GetMaxHealth() * 0.5f);
            _f.Run("wait 3");
            Assert.Contains(skeleton.GetSEMan().GetStatusEffects(), se => se.name == "MT_Monsters_SpeciesHarden");
            Assert.True(skeleton.GetComponent<ZNetView>().GetZDO().GetBool("PRIRONOR.Foundation.v2.EffectBadge.monsters.harden".GetStableHashCode()));
            // A hardened skeleton takes 75% of the first blow's damage.
            Assert.Equal(soft * 0.75f, Blow(), 2);
        }

        [Fact]
        public void AGoblinShamanRootsThePlayerAfterItsWarning()
        {
            // Its elemental spells (MT Magic's NPC casting) come first in the motors' order; they are left out here.
            var elemental = (ConfigEntry<bool>)Chainloader.PluginInfos["elriren.mt.monsters"].Instance.Config["Monster AI", "ElementalPowers"];
            // Turned off for the test; finally turns it back on.
            elemental.Value = false;
            try
            {
                _f.Run("devcommands", "spawn GoblinShaman", "wait 0.1");
                ZDO shaman = Character.GetAllCharacters().Single(c => c.name.StartsWith("GoblinShaman")).GetComponent<ZNetView>().GetZDO();
                // Polls every 0.1 s for up to 5 s until the warning's start time is written.
                for (int i = 0; i < 50 && shaman.GetLong("PRIRONOR.Monsters.ShamanStarted") == 0L; i++) _f.Run("wait 0.1");
                // The chosen power must be 2, the one this test then sees rise as roots.
                Assert.Equal(2, shaman.GetInt("PRIRONOR.Monsters.ShamanPower"));
                // The roots rise 1.2 s after the warning starts.
                _f.Run("wait 1");
                // At 1 s there are no roots yet; at 1.4 s there are, bracketing the 1.2 s rise.
                Assert.DoesNotContain(Me.GetSEMan().GetStatusEffects(), se => se.name == "MT_Monsters_RunicRoots");
                _f.Run("wait 0.4");
                Assert.Contains(Me.GetSEMan().GetStatusEffects(), se => se.name == "MT_Monsters_RunicRoots");
            }
            finally { elemental.Value = true; }
        }

        [Fact]
        public void TwoStarWolvesAtMidRangeHowlAndRunFaster()
        {
            Sturdy();
            // Two wolves 10 m ahead and 2 m apart, both at level 3.
            Character[] wolves = { Place("Wolf", _f.Home + new Vector3(-1f, 0f, 10f)), Place("Wolf", _f.Home + new Vector3(1f, 0f, 10f)) };
            foreach (Character wolf in wolves) wolf.SetLevel(3);
            _f.Run("wait 2");
            foreach (Character wolf in wolves)
                Assert.Contains(wolf.GetSEMan().GetStatusEffects(), se => se.name == "MT_Monsters_SpeciesPursuit");
        }

        [Fact]
        public void AGoblinShamanWardsItsKinWithBark()
        {
            var elemental = (ConfigEntry<bool>)Chainloader.PluginInfos["elriren.mt.monsters"].Instance.Config["Monster AI", "ElementalPowers"];
            elemental.Value = false;
            try
            {
                // At least one of the two shamans must wear the bark ward after 2 s.
                _f.Run("devcommands", "spawn GoblinShaman 2", "wait 2");
                Assert.Contains(Character.GetAllCharacters().Where(c => c.name.StartsWith("GoblinShaman")),
                    c => c.GetSEMan().GetStatusEffects().Any(se => se.name == "MT_Monsters_BarkWard"));
            }
            finally { elemental.Value = true; }
        }

        [Fact]
        public void AGoblinShamanHurlsAFireballAfterItsWindUp()
        {
            Sturdy();
            _f.Run("devcommands", "spawn GoblinShaman", "wait 0.1");
            Character shaman = Character.GetAllCharacters().Single(c => c.name.StartsWith("GoblinShaman"));
            var hits = new System.Collections.Generic.List<float>();
            System.Action<float, Character> hit = (damage, by) => { if (by == shaman) hits.Add(damage); };
            Me.m_onDamaged += hit;
            _f.Run("wait 3");
            Me.m_onDamaged -= hit;
            // After 3 s ElementalNext must stand at 1, and at least one hit must have come from
            // the shaman.
            Assert.Equal(1, shaman.GetComponent<ZNetView>().GetZDO().GetInt("MT.Monsters.ElementalNext"));
            Assert.NotEmpty(hits);
        }

        [Fact]
        public void ATwoStarBoarChargesThroughThePlayerAndKnocksItBack()
        {
            Character boar = Place("Boar", _f.Home + Vector3.forward * 10f);
            boar.SetLevel(3);
            _f.Run("wait 3");
            // The charge cooldown is written, and the boar has passed the player (z below 0) while
            // the player was pushed back past z -1.
            Assert.NotEqual(0L, boar.GetComponent<ZNetView>().GetZDO().GetLong("MT.Monsters.BeastChargeReady"));
            Assert.True(boar.transform.position.z < 0f && Me.transform.position.z < -1f);
        }

        [Fact]
        public void AOneStarSkeletonRaisesItsAncestralGuardAfterThreeQuickHits()
        {
            Sturdy();
            Character skeleton = Place("Skeleton", _f.Home + Vector3.forward * 2f);
            // Level 2 is one star.
            skeleton.SetLevel(2);
            _f.Run("wait 1");
            ZDO zdo = skeleton.GetComponent<ZNetView>().GetZDO();
            bool guarded = false;
            for (int i = 0; i < 3; i++)
            {
                // Three 1-blunt hits from the player, 0.1 s apart, are the quick hits; GuardReady
                // is then polled for up to 0.5 s.
                skeleton.Damage(new HitData { m_attacker = Me.GetZDOID(), m_damage = { m_blunt = 1f } });
                _f.Run("wait 0.1");
            }
            for (int i = 0; i < 25 && !guarded; i++) { _f.Run("wait 0.02"); guarded = zdo.GetLong("MT.Monsters.GuardReady") != 0L; }
            Assert.True(guarded);
        }

        [Fact]
        public void ABadlyWoundedWolfFleesFromThePlayer()
        {
            Sturdy();
            Character wolf = Place("Wolf", _f.Home + Vector3.forward * 4f);
            wolf.SetLevel(3);
            _f.Run("wait 0.5");
            // Left at 10% health, the wolf must be more than 12 m from the player after 3 s.
            wolf.SetHealth(wolf.GetMaxHealth() * 0.1f);
            _f.Run("wait 3");
            Assert.True(Vector3.Distance(wolf.transform.position, Me.transform.position) > 12f);
        }

        /// <summary>Armed monsters take over the player's animation controller to swing player weapons; HostFixture takes it
        /// away and it is given back only here, as armed skeletons would kill the 10-health player of other parts' tests.</summary>
        [Fact]
        public void ASkeletonOfTheMeadowsIsArmedWithAPlayersMeadowsWeapon()
        {
            Armed(() =>
            {
                _f.Run("devcommands", "spawn Skeleton", "wait 0.1");
                var skeleton = (Humanoid)Character.GetAllCharacters().Single(c => c.name.StartsWith("Skeleton"));
                string weapon = skeleton.GetCurrentWeapon().m_dropPrefab.name;
                // A meadows skeleton gets one of these two weapons, and its choice is stored on
                // its ZDO.
                Assert.Contains(weapon, new[] { "Club", "AxeFlint" });
                Assert.Equal(weapon, skeleton.GetComponent<ZNetView>().GetZDO().GetString("PRIRONOR.Monsters.Armory.Weapon"));
            });
        }

        /// <summary>Runs the test with the player's animation controller, which the armory needs to arm monsters.</summary>
        private static void Armed(System.Action test)
        {
            // The Player prefab's Animator, found even on an inactive child.
            Animator body = ZNetScene.instance.GetPrefab("Player").GetComponentInChildren<Animator>(true);
            // Any controller on it is enough for the armory to arm monsters.
            body.runtimeAnimatorController = new RuntimeAnimatorController();
            try { test(); }
            finally
            {
                body.runtimeAnimatorController = null;
                // Clears the armory's cached static _playerController as well, so later tests get
                // no armed monsters.
                AccessTools.Field(AccessTools.TypeByName("PRIRONOR.Monsters.Armory.MonsterArmory"), "_playerController").SetValue(null, null);
            }
        }

        [Fact]
        public void AChampionDropsAStackOfCoinsOfItsTier()
        {
            Power(3);
            // 30 m out, where the boss is moved after its roll.
            Vector3 spot = _f.Home + Vector3.right * 30f;
            Character boss = Boss("Greydwarf", spot);
            boss.Damage(new HitData { m_damage = { m_blunt = 10000f } });
            _f.Run("wait 0.1");
            // Only coins within 3 m of the spot are counted; they are destroyed before the
            // assertion so none remain.
            ItemDrop[] coins = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("Coins") && Vector3.Distance(d.transform.position, spot) < 3f).ToArray();
            foreach (ItemDrop coin in coins) ZNetScene.instance.Destroy(coin.gameObject);
            // A champion of the Black Forest's tier, with no material of its own, drops 10 to 20 coins in one stack.
            Assert.InRange(Assert.Single(coins).m_itemData.m_stack, 10, 20);
        }

        [Fact]
        public void ACreatureAboveItsStarSetupsIsDrawnAtTheLastOne()
        {
            Character creature = Place("Greydwarf", _f.Home + Vector3.right * 20f);
            var stars = new GameObject("stars").AddComponent<LevelEffects>();
            stars.transform.SetParent(creature.transform, false);
            // Two level setups only, while level 6 lies beyond them.
            stars.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f });
            stars.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f });
            creature.SetLevel(6);
            // The host's error count must not rise while the creature is drawn.
            int errors = _f.Host.Errors;
            _f.Run("wait 0.1");
            Assert.Equal(errors, _f.Host.Errors);
            // The creature is drawn with the last setup's 1.2 scale.
            Assert.Equal(1.2f, stars.transform.localScale.x, 3);
        }

        /// <summary>The body's armor texture reads go through the checked getter, which gives null for a shader without the
        /// texture (the stand-in engine answers both getters alike, so the rewritten calls are what is checked).</summary>
        [Fact]
        public void TheBodysTextureReadsGoThroughTheCheckedGetter()
        {
            var native = AccessTools.Method(typeof(Material), "GetTexture", new[] { typeof(int) });
            var safe = AccessTools.Method(AccessTools.TypeByName("PRIRONOR.Monsters.Patches.EquipmentTextureAccess"), "GetTexture");
            foreach (string method in new[] { "UpdateBaseModel", "SetChestEquipped", "SetLegEquipped" })
            {
                // Harmony's current instructions for each VisEquipment method must call the
                // checked getter and never Material.GetTexture(int).
                var code = PatchProcessor.GetCurrentInstructions(AccessTools.Method(typeof(VisEquipment), method));
                Assert.Contains(code, i => i.Calls(safe));
                Assert.DoesNotContain(code, i => i.Calls(native));
            }
        }

        [Fact]
        public void ACreatureNearThePlayerNeverBecomesAMiniBoss()
        {
            Power(3);
            ConfigEntry<float> chance = Entry("Mini Bosses", "Chance");
            chance.Value = 1f;
            try
            {
                // 20 m from the player: inside the range where no roll happens, even at chance 1.
                Character creature = Place("Greydwarf", _f.Home + Vector3.right * 20f);
                _f.Run("wait 0.1");
                Assert.Null(MiniBoss.Of(creature));
                // The hover text stays the plain name, with no champion title.
                Assert.Equal("$enemy_greydwarf", creature.GetHoverText());
            }
            finally { chance.Value = 0.15f; }
        }

        [Fact]
        public void AlliedNpcsAreNoEnemiesOfTheShadow()
        {
            Character ally = Place("Skeleton", _f.Home + Vector3.back * 5f);
            // An ally of the Players faction 5 m behind, a shadow 8 m behind and a plain skeleton
            // 11 m behind.
            ally.m_faction = Character.Faction.Players;
            Character shadow = Place("Skeleton", _f.Home + Vector3.back * 8f);
            shadow.m_name = "$enemy_shadowperson";
            Character skeleton = Place("Skeleton", _f.Home + Vector3.back * 11f);
            // Ally and shadow are no enemies either way, while the ally still fights skeletons and
            // the player still fights the shadow.
            Assert.False(BaseAI.IsEnemy(ally, shadow));
            Assert.False(BaseAI.IsEnemy(shadow, ally));
            Assert.True(BaseAI.IsEnemy(ally, skeleton));
            Assert.True(BaseAI.IsEnemy(Me, shadow));
        }
    }
}
