/*
 * Exercises the Tōki features in a live host. Each test drives them either through console
 * commands and simulated keys run by HostFixture, or by calling their public and internal APIs
 * directly. Most tests first awaken the player and set a level with the touki console commands,
 * which need cheats on. They then give Eitr, spawn a skeleton as attacker or target, and check the
 * player's values, status effects or custom data. Dispose waits out the step cooldown and wipes
 * every Tōki and warcry entry from the player's custom data. The next test therefore starts
 * unawakened and with nothing learned.
 */
using System;
using System.Linq;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Foundation.Public.Progression;
using PRIRONOR.Foundation.Public.Resources;
using PRIRONOR.Touki.Public;
using PRIRONOR.Touki.Aura;
using PRIRONOR.Touki.Kernel;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.Resources;
using PRIRONOR.Touki.Step;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Touki (MT Touki): console commands, the step dash, the Forsaken Power key, the warcry, the double jump, training by sleep, the body's benefits and defense, the reserve, the journal page, badges and public APIs.</summary>
    [Collection("host")]
    public sealed class ToukiTests : IDisposable
    {
        private readonly HostFixture _host;

        public ToukiTests(HostFixture host)
        {
            _host = host;
            _host.Reset();
            // The touki.* console commands most tests run need cheats enabled.
            Terminal.m_cheat = true;
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>The player leaves as other tests expect: no Tōki, nothing learned.</summary>
        public void Dispose()
        {
            // An active step cooldown would make the next test's step do nothing, so the remaining
            // time is waited out, plus 0.1 s. The wait string uses invariant culture so the
            // decimal point parses everywhere.
            if (StepController.CooldownRemaining > 0f) _host.Run("wait " + (StepController.CooldownRemaining + 0.1f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Keys are copied to a list before removal because the dictionary cannot change while
            // it is being enumerated.
            foreach (string key in Me.m_customData.Keys.Where(k => k.Contains("Touki") || k.Contains("Grito")).ToList()) Me.m_customData.Remove(key);
            ToukiState.SetAwakened(Me, false);
            // The Awakened key is removed after SetAwakened, so no entry is left behind whatever
            // that call stored.
            Me.m_customData.Remove("PRIRONOR.Touki.v2.Awakened");
        }

        /// <summary>Eitr as the game gives it: a food whose Eitr is the value, just eaten.</summary>
        private static void GiveEitr(float value)
        {
            ItemDrop.ItemData food = new ItemDrop.ItemData();
            // A food with Eitr raises the player's Eitr ceiling. The long food time keeps it
            // active through the test.
            food.m_shared.m_foodEitr = value;
            Me.GetFoods().Add(new Player.Food { m_item = food, m_time = 1000f });
            // Current Eitr is written directly through the private field, so the full value is
            // there at once instead of regenerating over time.
            AccessTools.Field(typeof(Player), "m_eitr").SetValue(Me, value);
        }

        [Fact]
        public void ConsoleCommandsAwakenAndSetTheLevel()
        {
            // The commands store "1" and "4" in the player's custom data, announce it with a
            // top-left message, and leave the awakened state readable through ToukiState.
            string log = _host.Run("touki.despertar", "touki.nivel 4");
            Assert.Equal("1", Me.m_customData["PRIRONOR.Touki.v2.Awakened"]);
            Assert.Equal("4", Me.m_customData["PRIRONOR.Touki.v2.Level"]);
            Assert.Contains("[Message TopLeft]", log);
            Assert.True(ToukiState.IsAwakened);
        }

        [Fact]
        public void StepKeyDashesThePlayerAndSpendsTheCharge()
        {
            _host.Run("touki.despertar");
            GiveEitr(50f);
            Vector3 from = Me.transform.position;
            // Forward and sprint are held so the step dashes in a direction. After 0.5 s the
            // player must have moved more than 4 m and spent more than 5 of the 50 Eitr.
            string log = _host.Run("hold W", "hold LeftShift", "key F", "wait 0.5");
            float moved = Vector3.Distance(from, Me.transform.position);
            _host.Run("release W", "release LeftShift");
            Assert.True(Me.GetEitr() < 45f, "eitr " + Me.GetEitr() + "\n" + log);
            Assert.True(moved > 4f, "moved " + moved + "\n" + log);
        }

        [Fact]
        public void PowerKeyUsesTheForsakenPower()
        {
            StatusEffect power = ScriptableObject.CreateInstance<StatusEffect>();
            power.name = "GP_Test";
            // A throwaway status effect stands in the player's guardian slot; pressing Z must
            // apply it. finally clears the slot and the effect so later tests have no power.
            AccessTools.Field(typeof(Player), "m_guardianSE").SetValue(Me, power);
            try
            {
                _host.Run("key Z");
                Assert.True(Me.GetSEMan().HaveStatusEffect(power.NameHash()));
            }
            finally
            {
                AccessTools.Field(typeof(Player), "m_guardianSE").SetValue(Me, null);
                Me.GetSEMan().RemoveStatusEffect(power.NameHash());
            }
        }

        [Fact]
        public void AWarcryLearnedAtARuneStoneOverwhelmsEnemies()
        {
            // Level 5 is the lowest level at which a rune stone teaches the warcry, as the level-4
            // test below confirms.
            _host.Run("touki.despertar", "touki.nivel 5");
            GameObject stone = new GameObject("Runestone_Test");
            stone.AddComponent<RuneStone>();
            stone.transform.position = Me.transform.position + Vector3.forward * 2f;
            Character skeleton = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), Me.transform.position + Vector3.right * 3f, Quaternion.identity).GetComponent<Character>();
            try
            {
                _host.Run("interact Runestone_Test");
                Assert.True(ToukiRoarLearning.HasLearned(Me));
                GiveEitr(50f);
                // The action is invoked directly, bypassing any key binding. Its result is printed
                // in the assertion message to explain a failure.
                ActionInvocationResult result = new ToukiActionProvider().Invoke(new ActionInvocation("touki_grito", -1, Me.GetPlayerID(), false));
                string log = _host.Run("wait 1");
                // From 50 Eitr, less than 40 remaining means the warcry cost more than 10. The
                // nearby skeleton is then overwhelmed and staggering.
                Assert.True(Me.GetEitr() < 40f, "eitr " + Me.GetEitr() + " " + result + "\n" + log);
                Assert.True(skeleton.GetSEMan().HaveStatusEffect(WarcryOverwhelmed.Hash));
                Assert.True(skeleton.IsStaggering());
            }
            finally
            {
                UnityEngine.Object.Destroy(stone);
                if (skeleton != null) ZNetScene.instance.Destroy(skeleton.gameObject);
            }
        }

        [Fact]
        public void AWarcryDrawsItsWaveAroundTheCaster()
        {
            // The warcry as the caster's client announces it to every peer (the action's 45 s cooldown is shared with other tests).
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "MT_Touki_WarcryVfx_v3", Me.GetZDOID(), Me.GetCenterPoint(), UniversalArtRules.WarcryReach(5f));
            _host.Run("wait 1");
            MeshRenderer wave = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().FirstOrDefault(r => r.enabled && r.name == "MT_Warcry_PressureWave");
            Assert.NotNull(wave);
            Assert.True(Vector3.Distance(wave.transform.position, Me.GetCenterPoint()) < 0.5f, "wave at " + wave.transform.position);
        }

        [Fact]
        public void AJumpPressInTheAirJumpsAgainForEitr()
        {
            // Level 6 with 50 Eitr. The first Space is a normal jump from the ground, and Eitr is
            // read in the air before the second press.
            _host.Run("touki.despertar", "touki.nivel 6");
            GiveEitr(50f);
            float ground = Me.transform.position.y;
            _host.Run("key Space", "wait 0.3");
            float eitr = Me.GetEitr();
            string log = _host.Run("key Space", "wait 0.3");
            // The air jump costs between 7.5 and 8.5 Eitr and takes the player more than 2 m above
            // the starting height.
            Assert.InRange(Me.GetEitr(), eitr - 8.5f, eitr - 7.5f);
            Assert.True(Me.transform.position.y > ground + 2f, "height " + (Me.transform.position.y - ground) + "\n" + log);
            // The 2 s wait lets the player land so the next test starts on the ground.
            _host.Run("wait 2");
        }

        [Fact]
        public void SleepTurnsTheDaysTrainingIntoStamina()
        {
            _host.Run("touki.despertar");
            Character skeleton = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), Me.transform.position + Vector3.right * 2f, Quaternion.identity).GetComponent<Character>();
            GameObject bed = new GameObject("bed_test");
            bed.AddComponent<Bed>();
            bed.transform.position = Me.transform.position + Vector3.forward;
            try
            {
                HitData hit = new HitData { m_skill = Skills.SkillType.Swords };
                hit.m_damage.m_slash = 30f;
                hit.SetAttacker(Me);
                // A 30-slash sword hit from the player counts as the day's training effort.
                skeleton.Damage(hit);
                Assert.True(ToukiProgressionStore.DailyEffort(Me.m_customData) > 0f);
                Me.GetTotalFoodValue(out float _, out float stamina, out float _);
                // Lying down, waiting 6 s, then interacting again gets up. The sleep must turn
                // effort into trained stamina and raise the food stamina total measured before it.
                string log = _host.Run("interact bed_test", "wait 6", "interact bed_test");
                Me.GetTotalFoodValue(out float _, out float rested, out float _);
                Assert.True(ToukiProgressionStore.TrainedStamina(Me.m_customData) > 0f, log);
                Assert.True(rested > stamina);
            }
            finally
            {
                UnityEngine.Object.Destroy(bed);
                if (skeleton != null) ZNetScene.instance.Destroy(skeleton.gameObject);
            }
        }

        [Fact]
        public void TheAwakenedBodyGainsHealthCarryWeightAndThePassiveStatus()
        {
            Me.GetTotalFoodValue(out float health, out float _, out float _);
            float carry = Me.GetMaxCarryWeight();
            // Health and carry weight are measured before awakening. At level 5 and after 1.5 s
            // both are higher, and the passive status, looked up by the stable hash of its name,
            // is on the player.
            _host.Run("touki.despertar", "touki.nivel 5", "wait 1.5");
            Me.GetTotalFoodValue(out float trained, out float _, out float _);
            Assert.True(trained > health, health + " -> " + trained);
            Assert.True(Me.GetMaxCarryWeight() > carry);
            Assert.True(Me.GetSEMan().HaveStatusEffect("MT_ToukiPasivo".GetStableHashCode()));
        }

        [Fact]
        public void AHurtPlayersFoodHealsFasterWithATrainedBody()
        {
            // The live skill-level dictionary is edited in place and restored from a copy in
            // finally, so every skill returns to its earlier level.
            var levels = (System.Collections.Generic.Dictionary<Skills.SkillType, float>)AccessTools.Field(typeof(Skills), "m_levels").GetValue(Me.GetSkills());
            var saved = new System.Collections.Generic.Dictionary<Skills.SkillType, float>(levels);
            Skills.SkillType[] body = { Skills.SkillType.Swords, Skills.SkillType.Blocking, Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Swim, Skills.SkillType.Bows, Skills.SkillType.Sneak, Skills.SkillType.WoodCutting, Skills.SkillType.Pickaxes };
            ItemDrop.ItemData food = new ItemDrop.ItemData();
            food.m_shared.m_food = 50f;
            food.m_shared.m_foodRegen = 4f;
            Me.GetFoods().Add(new Player.Food { m_item = food, m_time = 1000f });
            // Hurt, then one of the food's 10-second heals.
            float Healed(float skill)
            {
                foreach (Skills.SkillType s in body) levels[s] = skill;
                Me.SetHealth(10f);
                // Zeroing the regen timer and waiting 10.1 s gives exactly one food heal from 10
                // health. The returned gain is compared with all body skills at 0 and then at 100.
                AccessTools.Field(typeof(Player), "m_foodRegenTimer").SetValue(Me, 0f);
                _host.Run("wait 10.1");
                return Me.GetHealth() - 10f;
            }
            try
            {
                float untrained = Healed(0f);
                Assert.True(untrained > 0f);
                Assert.True(Healed(100f) > untrained);
            }
            finally
            {
                levels.Clear();
                foreach (var level in saved) levels[level.Key] = level.Value;
            }
        }

        private static Character Spawn(string prefab, Vector3 offset) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Me.transform.position + offset, Quaternion.identity).GetComponent<Character>();

        private static HitData Slash(Character attacker, float damage)
        {
            HitData hit = new HitData { m_skill = Skills.SkillType.Swords };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void ToukiCutsTheDamageTakenAndALethalBlowLeavesFiveHealth()
        {
            _host.Run("touki.despertar", "touki.nivel 10", "wait 0.1");
            Character skeleton = Spawn("Skeleton", Vector3.right * 2f);
            try
            {
                Me.SetHealth(Me.GetMaxHealth());
                float health = Me.GetHealth();
                Me.Damage(Slash(skeleton, 4f));
                // A 4-slash hit at level 10 may cost at most 4 × 0.7 × 0.85 = 2.38 health, plus
                // 0.01 of tolerance.
                Assert.InRange(health - Me.GetHealth(), 0f, 4f * 0.7f * 0.85f + 0.01f);
                Me.Damage(Slash(skeleton, 1000f));
                // A 1000-slash hit that would kill leaves exactly 5 health, to two decimals, and
                // the player alive.
                Assert.Equal(5f, Me.GetHealth(), 2);
                Assert.False(Me.IsDead());
            }
            finally { if (skeleton != null) ZNetScene.instance.Destroy(skeleton.gameObject); }
        }

        [Fact]
        public void TheReserveIsTheHudsToukiAndIsSavedWithThePlayer()
        {
            _host.Run("touki.despertar", "touki.nivel 3");
            IToukiResource touki = ToukiRegistry.Current;
            Assert.True(touki.IsAwakened && touki.IsMantleActive && touki.MaxCharge > 0f);
            // The charge is emptied through ToukiState and read back as 0 through the registry's
            // resource, which shows both are the same reserve.
            ToukiState.SetCharge(0f, Me);
            Assert.Equal(0f, touki.CurrentCharge);
            // It refills once the player is out of combat (hits in other tests count) and the refill delay is over.
            _host.Run("wait " + (ToukiState.CombatCalmSeconds + 3f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.True(touki.CurrentCharge > 0f);
            Assert.True(Me.m_customData.ContainsKey("PRIRONOR.Touki.v2.Charge"));
        }

        [Fact]
        public void TheJournalShowsTheToukiPageWithItsTabs()
        {
            _host.Run("touki.despertar", "key J");
            string page = _host.Run("click journal nav body", "click body_tab_passives", "screen");
            // The journal is closed before asserting, so a failed check does not leave it open for
            // later tests.
            _host.Run("key Escape");
            Assert.Contains("screen: touki journal page", page);
            Assert.Contains("screen: body_tab_routine", page);
        }

        [Fact]
        public void ThePlayersMantleBadgeIsPublishedUnderTheKeyItsBadgeReads()
        {
            _host.Run("touki.despertar", "wait 1.2");
            // The badge flag sits in the player's ZDO under the stable hash of this key. The
            // private All field of ActorEffectRegistry must list an entry with the same Key.
            int key = "PRIRONOR.Touki.v2.MantleBadge".GetStableHashCode();
            Assert.True(Me.GetComponent<ZNetView>().GetZDO().GetBool(key, false));
            var badges = (System.Collections.IEnumerable)AccessTools.Field(typeof(ActorEffectRegistry), "All").GetValue(null);
            Assert.Contains(badges.Cast<object>(), entry => (int)AccessTools.Field(entry.GetType(), "Key").GetValue(entry) == key);
        }

        [Fact]
        public void OtherPluginsPublishAnNpcsToukiAndReadThePlayersCombatPower()
        {
            Character skeleton = Spawn("Skeleton", Vector3.right * 3f);
            try
            {
                // Publishing an NPC's Tōki makes it read back as active at level 7; publishing
                // false turns it off.
                NpcToukiPresentation.Publish(skeleton, true, 7);
                Assert.True(NpcToukiPresentation.IsPublishedActive(skeleton));
                Assert.Equal(7, ToukiBodyApi.NpcToukiLevel(skeleton));
                NpcToukiPresentation.Publish(skeleton, false);
                Assert.False(NpcToukiPresentation.IsPublishedActive(skeleton));
                _host.Run("touki.despertar", "touki.nivel 4");
                // At level 4 the player's combat power is at least 40.
                Assert.True(PlayerCombatProgression.Evaluate(Me) >= 40f);
                // The control provider counts only while registered: it reports 3 inside the using
                // block and 0 once disposed.
                using (ToukiMagicSupport.RegisterControl(p => 3f)) Assert.Equal(3f, ToukiMagicSupport.ControlLevel(Me));
                Assert.Equal(0f, ToukiMagicSupport.ControlLevel(Me));
            }
            finally { if (skeleton != null) ZNetScene.instance.Destroy(skeleton.gameObject); }
        }

        [Fact]
        public void AStepOnCooldownSpendsNothingAndAHitDuringTheDashIsDiscarded()
        {
            _host.Run("touki.despertar");
            GiveEitr(50f);
            Character skeleton = Spawn("Skeleton", Vector3.right * 2f);
            try
            {
                // The step starts here and no wait follows, so the hit below lands while the dash
                // is under way and must leave health unchanged.
                _host.Run("hold W", "hold LeftShift", "key F");
                float health = Me.GetHealth();
                Me.Damage(Slash(skeleton, 4f));
                Assert.Equal(health, Me.GetHealth());
                float eitr = Me.GetEitr();
                // After 0.5 s the step is still cooling down; pressing F again must leave Eitr
                // untouched.
                _host.Run("wait 0.5", "key F");
                Assert.Equal(eitr, Me.GetEitr());
            }
            finally
            {
                _host.Run("release W", "release LeftShift");
                if (skeleton != null) ZNetScene.instance.Destroy(skeleton.gameObject);
            }
        }

        [Fact]
        public void ARuneStoneTeachesTheWarcryOnlyFromLevelFive()
        {
            _host.Run("touki.despertar", "touki.nivel 4");
            GameObject stone = new GameObject("Runestone_Low");
            stone.AddComponent<RuneStone>();
            stone.transform.position = Me.transform.position + Vector3.forward * 2f;
            try
            {
                _host.Run("interact Runestone_Low");
                Assert.False(ToukiRoarLearning.HasLearned(Me));
            }
            finally { UnityEngine.Object.Destroy(stone); }
        }

        [Fact]
        public void SwingsThatHitTrainDominionOnceAwakened()
        {
            // The Dominion skill type is read by reflection from an internal class.
            var dominion = (Skills.SkillType)AccessTools.Property(AccessTools.TypeByName("PRIRONOR.Touki.Progression.ToukiSkill"), "Dominion").GetValue(null);
            var levels = (System.Collections.Generic.Dictionary<Skills.SkillType, float>)AccessTools.Field(typeof(Skills), "m_levels").GetValue(Me.GetSkills());
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData);
            ItemDrop.ItemData club = Me.GetInventory().GetAllItems().Last();
            Me.EquipItem(club);
            // Single assumes this spawned skeleton is the only one alive, so it relies on earlier
            // tests having destroyed theirs.
            _host.Run("touki.despertar", "spawn Skeleton", "wait 0.2");
            Character skeleton = Character.GetAllCharacters().Single(c => c.name.StartsWith("Skeleton"));
            try
            {
                float before = Me.GetSkillLevel(dominion);
                // One swing with the equipped club must damage the skeleton and raise Dominion.
                _host.Run("key Mouse0", "wait 1");
                Assert.True(skeleton.GetHealth() < skeleton.GetMaxHealth());
                Assert.True(Me.GetSkillLevel(dominion) > before);
            }
            finally
            {
                // Both skill entries are removed instead of set back, so the player ends without
                // these two skills.
                levels.Remove(dominion);
                levels.Remove(Skills.SkillType.Clubs);
                Me.UnequipItem(club);
                Me.GetInventory().RemoveItem(club);
                ZNetScene.instance.Destroy(skeleton.gameObject);
            }
        }
    }
}
