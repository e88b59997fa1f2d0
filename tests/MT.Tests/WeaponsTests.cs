/*
 * Exercises the weapon arts in a running game through a shared host fixture. Each test sets ranks
 * or slot assignments and gives the local player a weapon. It then drives the game with console,
 * key, click and wait commands through _host.Run and checks stamina, eitr, status effects,
 * creature health, screen text or the slot state read back from the actions registry. The
 * constructor resets the host and enables cheats before every test, and Dispose zeroes the sword
 * and weapon ranks after it. Several tests undo their slot assignments, skill levels, status
 * effects and spawned objects in finally blocks, because every test in the "host" collection
 * shares one game and one player.
 */
using System.Linq;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Weapons (MT Weapons): weapon arts from the hotbar keys, preparation, mastery training, console commands,
    /// sword wheel switching, legendary weapons, knife veil, the NPC sword API.</summary>
    [Collection("host")]
    public sealed class WeaponsTests : System.IDisposable
    {
        /// <summary>
        /// Shared game host: Run sends commands in order and returns the log text they produced,
        /// and Home is the position the chest test builds next to.
        /// </summary>
        private readonly HostFixture _host;

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset and the cheat flag apply
        /// before each one; the spawn command used by Spawn depends on cheats being on.
        /// </summary>
        public WeaponsTests(HostFixture host)
        {
            _host = host;
            host.Reset();
            Terminal.m_cheat = true;
        }

        /// <summary>
        /// The shared local player; every helper and test reads and changes this one object, so
        /// leftover items or effects carry into later tests.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        /// <summary>The ranks set here would raise the player's published power in other tests.</summary>
        public void Dispose() => _host.Run("mt_sword_rank 0", "mt_weapon_rank all 0");

        /// <summary>Puts a copy of a game weapon in the inventory and takes it in hand.</summary>
        private ItemDrop.ItemData Hold(string prefab)
        {
            // The weapon is added from its prefab's item data, and the next line relies on the
            // added item being the last entry in the inventory to get a reference to it.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);
            ItemDrop.ItemData item = Me.GetInventory().GetAllItems().Last();
            Me.EquipItem(item);
            // Stamina is topped up so that later "stamina went down" checks measure only the art's
            // cost.
            Me.AddStamina(Me.GetMaxStamina());
            // The short wait lets the equip settle before any key is sent.
            _host.Run("wait 0.3");
            return item;
        }

        /// <summary>
        /// Unequips before removing so the player is not left holding an item that is no longer in
        /// the inventory.
        /// </summary>
        private static void Drop(ItemDrop.ItemData item)
        {
            Me.UnequipItem(item);
            Me.GetInventory().RemoveItem(item);
        }

        /// <summary>A creature placed in front of the player, as the spawn command places it.</summary>
        private Character Spawn(string prefab)
        {
            // Snapshot of the existing characters; Except then isolates the spawned one, and
            // Single fails the test if no new character, or more than one, has a name starting
            // with the prefab.
            var before = Character.GetAllCharacters().ToList();
            _host.Run("spawn " + prefab, "wait 0.2");
            return Character.GetAllCharacters().Except(before).Single(c => c.name.StartsWith(prefab));
        }

        /// <summary>Puts ammo in the inventory; a shot wears and takes it.</summary>
        private static void Ammo(string prefab, int count) => Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), count);

        /// <summary>
        /// Maps a hotbar key label to its zero-based slot index, so "1" reads slot 0 and "8" reads
        /// slot 7; a failed lookup leaves the default state.
        /// </summary>
        private static ActionSlotState Slot(string key)
        {
            // Fails the test at once if the foundation plugin has not published its action
            // registry.
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            actions.TryGetActiveSlotState(int.Parse(key) - 1, out ActionSlotState state);
            return state;
        }

        [Fact]
        public void TheReapStepsFourTimesForward()
        {
            // Rank 7 for all weapons, so rank requirements do not block the art.
            _host.Run("mt_weapon_rank all 7");
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            // Pack slot (0, 0) is the one Slot("1") reads, so key 1 below triggers this
            // assignment.
            actions.Packs.SetSlotAssignment("weapon.polearms", 0, 0, "atgeir_reap");
            ItemDrop.ItemData atgeir = Hold("AtgeirBronze");
            try
            {
                UnityEngine.Vector3 start = Me.transform.position;
                // Key 1 prepares the art, Mouse0 swings it, and 2 seconds lets all the steps
                // finish.
                _host.Run("key 1", "wait 0.2", "key Mouse0", "wait 2");
                // Displacement over 5 units is taken as proof of the forward steps; the message
                // prints the actual vector on failure.
                Assert.True((Me.transform.position - start).magnitude > 5f, "moved " + (Me.transform.position - start));
            }
            finally { actions.Packs.ClearSlot("weapon.polearms", 0, 0); Drop(atgeir); }
        }

        /// <summary>
        /// Each row gives a weapon, the hotbar key its default loadout uses and the art expected
        /// there, so every weapon family is covered once.
        /// </summary>
        [Theory]
        [InlineData("SwordIron", "1", "air_slash")]
        [InlineData("AxeIron", "7", "axe_whirl")]
        [InlineData("KnifeFlint", "5", "knife_fan")]
        [InlineData("SpearFlint", "5", "spear_vault")]
        [InlineData("AtgeirBronze", "5", "atgeir_sweep")]
        [InlineData("Club", "7", "club_quake")]
        [InlineData("FistFenrirClaw", "3", "fist_palm")]
        public void AnArtOfEachFamilyStrikesFromItsHotbarKeyOnTheNextSwing(string weapon, string key, string art)
        {
            _host.Run("mt_weapon_rank all 7", "mt_sword_rank 7");
            ItemDrop.ItemData item = Hold(weapon);
            Character skeleton = Spawn("Skeleton");
            try
            {
                // Extra stamina on top of Hold's refill, so the cost check does not fail because
                // of an empty bar.
                Me.AddStamina(100f);
                float stamina = Me.GetStamina(), health = skeleton.GetHealth();
                // Checks the default loadout first, so a wrong assignment fails here rather than
                // as a missed hit.
                Assert.Equal(art, Slot(key).ActionId);
                _host.Run("key " + key, "wait 0.2", "key Mouse0", "wait 1.5");
                // Slot state captured right after the art fired, before the key is pressed again
                // on the next line.
                ActionSlotState fired = Slot(key);
                _host.Run("key " + key, "wait 0.2");
                Assert.True(Me.GetStamina() < stamina, "stamina " + stamina + " -> " + Me.GetStamina());
                // Unity's bool conversion treats a destroyed object as false, so a skeleton that
                // was killed and removed also passes.
                Assert.True(!skeleton || skeleton.GetHealth() < health, "health " + health + " -> " + skeleton.GetHealth() + " at " + (skeleton.transform.position - Me.transform.position) + " all " + string.Join(",", Character.GetAllCharacters().Select(c => c.name)));
                // Arts may use charges or a cooldown, so either a spent charge or a running
                // cooldown proves the art fired.
                Assert.True(fired.CurrentCharges < fired.MaxCharges || Slot(key).CooldownRemaining > 0f,
                    "charges " + fired.CurrentCharges + "/" + fired.MaxCharges + " cooldown " + Slot(key).CooldownRemaining);
            }
            finally { if (skeleton) UnityEngine.Object.Destroy(skeleton.gameObject); Drop(item); }
        }

        [Fact]
        public void TheCrossbowAnchorWaitsForCrossbowSkillTwentyThenSpendsItsCost()
        {
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            actions.Packs.SetSlotAssignment("weapon.crossbows", 0, 0, "crossbow_anchor");
            // The private skill-level dictionary is reached by reflection so the Crossbows level
            // can be written directly without training.
            var levels = (System.Collections.Generic.Dictionary<Skills.SkillType, float>)HarmonyLib.AccessTools.Field(typeof(Skills), "m_levels").GetValue(Me.GetSkills());
            ItemDrop.ItemData crossbow = Hold("CrossbowArbalest");
            try
            {
                float stamina = Me.GetStamina();
                _host.Run("key 1", "wait 0.2");
                // With no Crossbows level the key press must cost nothing: stamina is unchanged.
                Assert.Equal(stamina, Me.GetStamina());
                // Level 20 meets the requirement named by the test, so the same key press now
                // succeeds.
                levels[Skills.SkillType.Crossbows] = 20f;
                _host.Run("key 1", "wait 0.2");
                Assert.True(Me.GetSEMan().HaveStatusEffect("crossbow_anchor".GetStableHashCode()));
                // The cost must exceed 20 stamina, e.g. from 100 the result must be below 80.
                Assert.True(Me.GetStamina() < stamina - 20f, "stamina " + stamina + " -> " + Me.GetStamina());
                Assert.True(Slot("1").CooldownRemaining > 0f);
            }
            finally
            {
                // Removing the entry undoes the level written above.
                levels.Remove(Skills.SkillType.Crossbows);
                Me.GetSEMan().RemoveStatusEffect("crossbow_anchor".GetStableHashCode());
                actions.Packs.ClearSlot("weapon.crossbows", 0, 0);
                Drop(crossbow);
            }
        }

        [Fact]
        public void TheCrossbowAnchorsShotStrikesThirtyPercentHarder()
        {
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            actions.Packs.SetSlotAssignment("weapon.crossbows", 0, 0, "crossbow_anchor");
            var levels = (System.Collections.Generic.Dictionary<Skills.SkillType, float>)HarmonyLib.AccessTools.Field(typeof(Skills), "m_levels").GetValue(Me.GetSkills());
            // The skill level is set before equipping so the anchor is usable at once.
            levels[Skills.SkillType.Crossbows] = 20f;
            ItemDrop.ItemData crossbow = Hold("CrossbowArbalest");
            Ammo("BoltBone", 3);
            Character boss = Spawn("Eikthyr");
            // Eikthyr strikes back: the player, in god mode, lives for both shots.
            Me.SetGodMode(true);
            try
            {
                float health = boss.GetHealth();
                // First a plain shot; its damage becomes the baseline.
                _host.Run("key Mouse0", "wait 1");
                float plain = health - boss.GetHealth();
                Me.AddStamina(100f);
                // Stamina refill, then key 1 applies the anchor and Mouse0 fires the second bolt.
                _host.Run("key 1", "wait 0.2", "key Mouse0", "wait 1");
                Assert.True(plain > 0f);
                // Damage of the second shot is the health lost after the first; with a plain hit
                // of 40 the second must do 52, matched to two decimal places.
                Assert.Equal(plain * 1.3f, health - plain - boss.GetHealth(), 2);
            }
            finally
            {
                Me.SetGodMode(false);
                levels.Remove(Skills.SkillType.Crossbows);
                Me.GetSEMan().RemoveStatusEffect("crossbow_anchor".GetStableHashCode());
                actions.Packs.ClearSlot("weapon.crossbows", 0, 0);
                Drop(Me.GetAmmoItem());
                Drop(crossbow);
            }
        }

        [Fact]
        public void AFocusedBowShotLoosesThreeArrowsForOne()
        {
            _host.Run("mt_weapon_rank bow 7");
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            // Slot index 7 is the one read by key "8".
            actions.Packs.SetSlotAssignment("weapon.bows", 0, 7, "bow_focus");
            ItemDrop.ItemData bow = Hold("skeleton_bow");
            Ammo("ArrowWood", 5);
            // One arrow's worth of damage, taken as the bow's damage plus the damage of the last
            // inventory item, the arrows just added.
            float arrow = bow.GetDamage().GetTotalDamage() + Me.GetInventory().GetAllItems().Last().GetDamage().GetTotalDamage();
            Character boss = Spawn("Eikthyr");
            try
            {
                float health = boss.GetHealth();
                _host.Run("key 8", "wait 0.2", "key Mouse0", "wait 1");
                // Five arrows minus one consumed leaves four, although the shot looses three.
                Assert.Equal(4, Me.GetInventory().CountItems("$item_arrowwood"));
                // More damage than one arrow could do shows the extra arrows hit.
                Assert.True(health - boss.GetHealth() > arrow, "health " + health + " -> " + boss.GetHealth() + ", one arrow " + arrow);
            }
            finally
            {
                Me.GetSEMan().RemoveStatusEffect("MT_Sword_BowFocus_v2".GetStableHashCode());
                actions.Packs.ClearSlot("weapon.bows", 0, 7);
                Drop(Me.GetAmmoItem());
                Drop(bow);
            }
        }

        [Fact]
        public void FletchingTurnsTheWoodOfANearbyChestIntoArrows()
        {
            _host.Run("mt_weapon_rank bow 1");
            // The player's own wood is removed so any arrows can only come from the chest's wood.
            foreach (ItemDrop.ItemData wood in Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").ToList()) Me.GetInventory().RemoveItem(wood);
            // Chest placed 2 units to the right of the host's home position, close enough to count
            // as nearby.
            var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), _host.Home + UnityEngine.Vector3.right * 2f, UnityEngine.Quaternion.identity);
            ItemDrop.ItemData bow = Hold("skeleton_bow");
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            actions.Packs.SetSlotAssignment("weapon.bows", 0, 7, "bow_fletching");
            try
            {
                Inventory store = chest.GetComponent<Container>().GetInventory();
                store.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
                // 3.5 seconds gives the fletching time to convert the wood.
                _host.Run("key 8", "wait 3.5");
                // Items are compared by their shared name token, read from the prefab rather than
                // written out.
                string arrow = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                Assert.Contains(store.GetAllItems(), i => i.m_shared.m_name == arrow);
            }
            finally
            {
                UnityEngine.Object.Destroy(chest);
                actions.Packs.ClearSlot("weapon.bows", 0, 7);
                Drop(bow);
            }
        }

        [Fact]
        public void InstantArtsSpendTheirCostAndStartTheirCooldown()
        {
            _host.Run("mt_weapon_rank all 7", "mt_sword_rank 7");
            ItemDrop.ItemData bow = Hold("skeleton_bow");
            float stamina = Me.GetStamina();
            // The bow art fires from the key alone, without a swing, and must both cost stamina
            // and start its cooldown.
            _host.Run("key 1", "wait 0.2");
            Assert.True(Me.GetStamina() < stamina);
            Assert.True(Slot("1").CooldownRemaining > 0f);
            Drop(bow);
            ItemDrop.ItemData sword = Hold("SwordIron");
            // Eitr is filled first because the sword art on key 5 spends eitr, not stamina.
            Me.AddEitr(100f);
            float eitr = Me.GetEitr();
            _host.Run("key 5", "wait 0.2");
            Assert.True(Me.GetEitr() < eitr, "eitr " + eitr + " -> " + Me.GetEitr());
            Assert.True(Me.GetSEMan().HaveStatusEffect("PRIRONOR.Sword.CombatBreath".GetStableHashCode()));
            Assert.True(Slot("5").CooldownRemaining > 0f);
            // The status effect is removed by hand since it would otherwise outlast this test.
            Me.GetSEMan().RemoveStatusEffect("PRIRONOR.Sword.CombatBreath".GetStableHashCode());
            Drop(sword);
        }
    
        /// <summary>
        /// Reads an integer counter from the player's custom data, 0 when the key is absent; a
        /// non-integer value makes int.Parse throw.
        /// </summary>
        private static int Data(string key) => Me.m_customData.TryGetValue(key, out string text) ? int.Parse(text) : 0;

        [Fact]
        public void ConsoleCommandsSetTheSwordAndWeaponRanks()
        {
            // All four commands' replies collect in one log, and each Contains below looks for one
            // reply.
            string log = _host.Run("mt_sword_rank 3", "mt_weapon_rank spear 4", "mt_sword_test 9", "mt_weapon_rank lance 2");
            Assert.True(Data("PRIRONOR.Sword.XP.Sword") > 0);
            // Setting all sword styles writes the same XP into the Sword and North counters.
            Assert.Equal(Data("PRIRONOR.Sword.XP.Sword"), Data("PRIRONOR.Sword.XP.North"));
            Assert.True(Data("PRIRONOR.Sword.WeaponMastery.v2.Spears.XP") > 0);
            Assert.Contains("All sword styles set to Rank 3", log);
            Assert.Contains("spear mastery set to rank 4", log);
            Assert.Contains("Usage: mt_sword_rank <0-7>", log);
            Assert.Contains("Unknown weapon.", log);
        }

        [Fact]
        public void SwingsTrainTheSwordAndTheBestRankRaisesMaxStamina()
        {
            // Rank 0 first, so any XP after the two swings comes from training.
            _host.Run("mt_sword_rank 0");
            ItemDrop.ItemData sword = Hold("SwordIron");
            _host.Run("key Mouse0", "wait 1", "key Mouse0", "wait 1");
            Assert.True(Data("PRIRONOR.Sword.XP.Sword") > 0);
            _host.Run("mt_weapon_rank all 7");
            Me.GetTotalFoodValue(out _, out float stamina, out _);
            // Base 50 plus 25 per rank at the best rank 7 gives 225 stamina.
            Assert.Equal(50f + 7 * 25f, stamina);
            Drop(sword);
        }

        [Fact]
        public void APreparedArtIsPutAwayWhenTheWeaponChanges()
        {
            _host.Run("mt_weapon_rank all 7");
            ItemDrop.ItemData club = Hold("Club");
            // Key 7 prepares the club art without swinging.
            _host.Run("key 7", "wait 0.2");
            Assert.True(Slot("7").IsEquipped);
            // Holding a sword and dropping it forces a weapon change before the club is equipped
            // again.
            ItemDrop.ItemData sword = Hold("SwordIron");
            Drop(sword);
            Me.EquipItem(club);
            _host.Run("wait 0.3");
            // The slot keeps its art after the switch; only the prepared state is cleared.
            Assert.Equal("club_quake", Slot("7").ActionId);
            Assert.False(Slot("7").IsEquipped);
            Drop(club);
        }

        [Fact]
        public void APreparedCleaveIsDroppedOnAWeaponSwitchItsCooldownStartingOnceASwingWasSpent()
        {
            _host.Run("mt_weapon_rank all 7");
            ItemDrop.ItemData axe = Hold("AxeIron");
            // The first pass switches without swinging and the second after one swing; the
            // cooldown must start only in the second.
            foreach (bool swing in new[] { false, true })
            {
                _host.Run("key 8", "wait 0.2");
                Assert.True(Slot("8").IsEquipped);
                if (swing) _host.Run("key Mouse0", "wait 1.5");
                // Equips and removes a sword in one step, forcing the weapon switch.
                Drop(Hold("SwordIron"));
                Me.EquipItem(axe);
                _host.Run("wait 0.3");
                Assert.Equal("axe_cleave", Slot("8").ActionId);
                Assert.False(Slot("8").IsEquipped);
                Assert.Equal(swing, Slot("8").CooldownRemaining > 0f);
            }
            Drop(axe);
        }

        [Fact]
        public void AnArtIsRefusedWithItsNoticeWhenStaminaIsShort()
        {
            _host.Run("mt_weapon_rank all 7", "wait 3.1");
            ItemDrop.ItemData club = Hold("Club");
            // Drains stamina so the art's cost cannot be paid.
            Me.UseStamina(1000f);
            string log = _host.Run("key 7", "wait 0.2", "key Mouse0", "wait 1");
            Assert.False(Slot("7").IsAvailable);
            Assert.False(Slot("7").IsEquipped);
            // The refusal must show its notice in the top-left message area.
            Assert.Contains("[Message TopLeft] tech unavailable", log);
            Drop(club);
        }
    
        [Fact]
        public void AltAndTheWheelTakeTheNextSwordInTheInventory()
        {
            ItemDrop.ItemData first = Hold("SwordIron");
            ItemDrop.ItemData second = Hold("SwordBronze");
            // Re-equips the first sword, since Hold left the second in hand.
            Me.EquipItem(first);
            _host.Run("hold LeftAlt");
            // One notch of downward scroll is held for 0.05 s while Alt is down, then cleared so
            // no further switch happens.
            UnityEngine.Input.mouseScrollDelta = new UnityEngine.Vector2(0f, -1f);
            _host.Run("wait 0.05");
            UnityEngine.Input.mouseScrollDelta = UnityEngine.Vector2.zero;
            _host.Run("release LeftAlt");
            Assert.Same(second, Me.GetCurrentWeapon());
            Drop(first);
            Drop(second);
        }

        [Fact]
        public void TheLegendaryWeaponsAreRegisteredAndABossDropsOne()
        {
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("MT_EspadaGarra"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("MT_TridenteNegro"));
            var chance = (BepInEx.Configuration.ConfigEntry<float>)BepInEx.Bootstrap.Chainloader.PluginInfos["elriren.mt.weapons"].Instance
                .Config[new BepInEx.Configuration.ConfigDefinition("Legendary weapons", "BossWeaponChance")];
            // The configured chance is saved and forced to 1 so a drop is certain; finally
            // restores it.
            float was = chance.Value;
            chance.Value = 1f;
            try
            {
                // Eikthyr spawned 5 units behind the player.
                Character boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), Me.transform.position + UnityEngine.Vector3.back * 5f, UnityEngine.Quaternion.identity).GetComponent<Character>();
                _host.Run("wait 0.05");
                var hit = new HitData { m_point = boss.transform.position };
                // A single 100000 blunt hit kills the boss so its drops run.
                hit.m_damage.m_blunt = 100000f;
                boss.Damage(hit);
                _host.Run("wait 0.1");
                // Searches the whole scene for a dropped item whose name starts with that prefab
                // name.
                ItemDrop drop = UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => d.name.StartsWith("MT_EspadaFalcata"));
                Assert.NotNull(drop);
                ZNetScene.instance.Destroy(drop.gameObject);
            }
            finally { chance.Value = was; ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"); }
        }

        [Fact]
        public void TheKnifeVeilHidesThePlayerFromMonsters()
        {
            _host.Run("mt_weapon_rank all 7");
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            actions.Packs.SetSlotAssignment("weapon.knives", 0, 0, "knife_veil");
            ItemDrop.ItemData knife = Hold("KnifeFlint");
            _host.Run("key 1", "wait 0.2");
            Assert.True(Me.GetSEMan().HaveStatusEffect("PRIRONOR.Weapons.KnifeVeil".GetStableHashCode()));
            // The veil's pool of afterimages is filled at once; one that never played frees its material copy with the pool.
            var pool = (System.Collections.IList)System.Type.GetType("PRIRONOR.Visuals.PhantomVeilGhost, MT").GetField("Pool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // The material copy of the first pooled afterimage is taken now, while the plugin
            // holds the pool.
            var copy = (UnityEngine.Material)pool[0].GetType().GetField("_material", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(pool[0]);
            Character skeleton = Spawn("Skeleton");
            // 2.5 seconds gives the spawned skeleton time to look for a target.
            _host.Run("wait 2.5");
            Assert.Null(((MonsterAI)skeleton.GetBaseAI()).GetTargetCreature());
            UnityEngine.Object.Destroy(skeleton.gameObject);
            Me.GetSEMan().RemoveStatusEffect("PRIRONOR.Weapons.KnifeVeil".GetStableHashCode());
            actions.Packs.ClearSlot("weapon.knives", 0, 0);
            Drop(knife);
            var plugin = (UnityEngine.MonoBehaviour)BepInEx.Bootstrap.Chainloader.PluginInfos["elriren.mt.weapons"].Instance;
            // Disabling and enabling the plugin should free the pool, and with it the material
            // copy.
            plugin.enabled = false;
            plugin.enabled = true;
            _host.Run("wait 0.1");
            // Unity's == null is true for a destroyed object, so this checks the copy was freed.
            Assert.True(copy == null);
        }

        [Fact]
        public void TheNpcSwordApiSendsAWaveThatHitsItsTarget()
        {
            // Draugr placed 4 units in front of the player.
            Character draugr = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), Me.transform.position + Me.transform.forward * 4f, UnityEngine.Quaternion.identity).GetComponent<Character>();
            _host.Run("wait 0.05");
            ((Humanoid)draugr).EquipItem(ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone());
            float health = Me.GetHealth();
            // Slash must report success, and the wave must then reach and damage the player.
            Assert.True(PRIRONOR.Weapons.Public.NpcSwordApi.Slash(draugr, Me, 1f));
            _host.Run("wait 1");
            Assert.True(Me.GetHealth() < health, "health " + health + " -> " + Me.GetHealth());
            UnityEngine.Object.Destroy(draugr.gameObject);
        }
    
        [Fact]
        public void TheJournalShowsTheCombatPagesOfEachWeapon()
        {
            _host.Run("mt_weapon_rank all 3");
            // F8 opens the journal and "screen" returns the text shown on screen.
            string shown = _host.Run("key F8", "screen");
            Assert.Contains("screen: journal page sword", shown);
            Assert.Contains("screen: journal tab progress", shown);
            Assert.Contains("screen: sword style water", shown);
            // Opens the clubs loadout on the skills tab, where the club arts must be listed.
            shown = _host.Run("click action loadout clubs", "click journal tab skills", "screen");
            Assert.Contains("club quake", shown);
            Assert.Contains("club stand", shown);
            shown = _host.Run("click club quake", "wait 0.1", "click journal detail more", "wait 0.1", "screen");
            // The shown rank 3 comes from the rank command at the start of this test.
            Assert.Contains("Needs club rank 1 · your rank: 3", shown);
            Assert.Contains("Cost 24 stamina · 3 attacks within 20 s · no cooldown", shown);
        }

        [Fact]
        public void ATalentLearnedInTheJournalLowersTheCostOfTheBowArts()
        {
            _host.Run("mt_weapon_rank all 7", "key F8", "click action loadout bows", "click journal tab passives");
            // Learns the second talent on the passives tab and closes the journal before testing.
            _host.Run("click journal talent learn #2", "key Escape");
            // Learned talents are stored in the player's custom data under a key for each weapon
            // family.
            Assert.Contains("weapon.bows.efficient", Me.m_customData["PRIRONOR.Weapons.v2.Talents.bows"]);
            ItemDrop.ItemData bow = Hold("skeleton_bow");
            float stamina = Me.GetStamina();
            _host.Run("key 1", "wait 0.2");
            // With the talent the bow art must cost exactly 19 stamina, matched to two decimal
            // places.
            Assert.Equal(stamina - 19f, Me.GetStamina(), 2);
            Drop(bow);
        }

        [Fact]
        public void TheWeaponTalentsStayRegisteredWhenThePluginIsEnabledAgain()
        {
            var plugin = (UnityEngine.MonoBehaviour)BepInEx.Bootstrap.Chainloader.PluginInfos["elriren.mt.weapons"].Instance;
            // Disabling and enabling the plugin re-runs its setup; the bows talent tree must still
            // be found afterwards.
            plugin.enabled = false;
            plugin.enabled = true;
            _host.Run("wait 0.1");
            Assert.True(PRIRONOR.Foundation.Public.Talents.TalentRegistry.TryGet("weapon.bows", out _, out _));
        }

        [Fact]
        public void AGodRankNpcsChargedBowShotHitsATargetAboveIt()
        {
            // Draugr archer 10 units ahead of the player.
            var archer = (Humanoid)UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), Me.transform.position + Me.transform.forward * 10f, UnityEngine.Quaternion.identity).GetComponent<Character>();
            _host.Run("wait 0.05");
            archer.EquipItem(ObjectDB.instance.GetItemPrefab("skeleton_bow").GetComponent<ItemDrop>().m_itemData.Clone());
            // Lifting the player 5 units makes the shot aim upward.
            Me.transform.position += UnityEngine.Vector3.up * 5f;
            // Attaches technique casting to the archer; the handle is disposed at the end to
            // detach it.
            var user = PRIRONOR.Foundation.Public.Npc.NpcTechniqueCasting.Attach(archer);
            float health = Me.GetHealth();
            // Up to 40 ticks of 0.1 s each, with a matching wait, about 4 seconds, stopping as
            // soon as the player loses health.
            for (int i = 0; i < 40 && Me.GetHealth() >= health; i++) { user.Tick(Me, 7, 0.1f); _host.Run("wait 0.1"); }
            Assert.True(Me.GetHealth() < health, "health " + health + " -> " + Me.GetHealth());
            user.Dispose();
            UnityEngine.Object.Destroy(archer.gameObject);
        }
    }
}
