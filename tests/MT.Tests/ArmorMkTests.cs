/*
 * Runs the Mk armor features inside a hosted game. Each test equips Mk pieces or spawns creatures,
 * drives input and time through the fixture's Run script commands, and asserts on the local
 * player's eitr, health and inventory and on what MkRegistry.Current reports. All tests share one
 * local player, so the constructor resets the host, sets stored Touki data aside and adds eitr,
 * and Dispose unequips and removes every worn item, destroys every spawned object and restores
 * that data. The host collection keeps these tests from running alongside others on the same
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PRIRONOR.ArmorMk.Public;
using PRIRONOR.Foundation.Public.Armor;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MT.Tests
{
    /// <summary>src/ArmorMk (MT Armor Mk and its Touki integration): the Mk set, the powered session, propulsion,
    /// ejection, cannon, shield, landing, visuals, journal page, HUD resource and body support.</summary>
    [Collection("host")]
    public sealed class ArmorMkTests : IDisposable
    {
        private readonly HostFixture _host;
        /// <summary>
        /// Items that Wear equipped; Dispose unequips each one and removes it from the inventory.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>The Touki state other tests leave behind is set aside, so that its defense does not take the hits.</summary>
        private readonly List<KeyValuePair<string, string>> _touki;

        public ArmorMkTests(HostFixture host)
        {
            host.Reset();
            _host = host;
            // ToList copies the matching pairs first, because the loop below removes them from the
            // same collection; this copy is also what Dispose writes back.
            _touki = Me.m_customData.Where(p => p.Key.StartsWith("PRIRONOR.Touki.v2.")).ToList();
            foreach (var pair in _touki) Me.m_customData.Remove(pair.Key);
            // Anything an earlier test stored under MT_ExpulsionMk is dropped, so each test starts
            // without it; Dispose drops it again.
            Me.m_customData.Remove("MT_ExpulsionMk");
            // Adds eitr so that the tests which spend eitr have it to spend.
            Me.AddEitr(100f);
        }

        public void Dispose()
        {
            // Each item is unequipped before it leaves the inventory, so the player is not left
            // wearing an item that is no longer held.
            foreach (ItemDrop.ItemData item in _items) { Me.UnequipItem(item); Me.GetInventory().RemoveItem(item); }
            foreach (GameObject go in _spawned) if (go != null) Object.Destroy(go);
            Me.m_customData.Remove("MT_ExpulsionMk");
            // Touki keys written during the test, such as by the touki console commands, are
            // cleared before the saved ones are written back.
            foreach (string key in Me.m_customData.Keys.Where(k => k.StartsWith("PRIRONOR.Touki.v2.")).ToList()) Me.m_customData.Remove(key);
            foreach (var pair in _touki) Me.m_customData[pair.Key] = pair.Value;
            _host.Run("wait 0.05");
        }

        private static Player Me => Player.m_localPlayer;
        private static IMkResource Mk => MkRegistry.Current;

        private ItemDrop.ItemData Wear(string prefab)
        {
            // The equipped item is a clone of the prefab's item data and goes through the real
            // inventory and equip path; the closing wait lets the game react before the test
            // asserts.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            Me.GetInventory().AddItem(item);
            Me.EquipItem(item);
            _items.Add(item);
            _host.Run("wait 0.05");
            return item;
        }

        private Character Spawn(string prefab, Vector3 offset)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), _host.Home + offset, Quaternion.identity);
            _spawned.Add(go);
            _host.Run("wait 0.05");
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Reads a float setting from the Mk-I Armor section of the armormk plugin's config; tests
        /// that change a setting put it back in finally.
        /// </summary>
        private static ConfigEntry<float> Setting(string key) => (ConfigEntry<float>)Chainloader.PluginInfos["elriren.mt.armormk"]
            .Instance.Config[new ConfigDefinition("Mk-I Armor", key)];

        [Fact]
        public void TheMkSetIsForgedAtTheForge()
        {
            Recipe armor = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_MT_ArmaduraMk1");
            Assert.Equal("$piece_forge", armor.m_craftingStation.m_name);
            Assert.Equal(3, armor.m_minStationLevel);
            Assert.Equal(new[] { "MT_CascoMk1", "MT_CorazaMk1", "MT_GrebasMk1", "BlackMetal", "Crystal" },
                armor.m_resources.Select(r => r.m_resItem.name));
            foreach (string part in new[] { "MT_ArmaduraMk2", "MT_EscudoMk1", "MT_CanonMk1" })
                Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item.name == part);
            Assert.NotNull(ZNetScene.instance.GetPrefab("MT_MkCannonBullet"));
        }

        [Fact]
        public void UpgradingTheMarkIArmorCostsOnlyBlackMetalAndCrystal()
        {
            Recipe armor = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_MT_ArmaduraMk1");
            // For quality 2, Requirement.GetAmount uses the per-level amount, so the three Mk-I
            // parts cost 0 there and only 10 BlackMetal and 5 Crystal remain.
            Assert.Equal(new[] { 0, 0, 0, 10, 5 }, armor.m_resources.Select(r => r.GetAmount(2)));
        }

        [Fact]
        public void AHelmetIsCraftedAtAForgeOfLevelThreeFromItsResources()
        {
            GameObject forge = Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), _host.Home + Vector3.forward * 3f, Quaternion.identity);
            _spawned.Add(forge);
            foreach (string name in new[] { "BlackMetal", "Iron", "Crystal" })
                Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab(name), 10);
            Func<string, int> count = name => Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            try
            {
                string helmet = ObjectDB.instance.GetItemPrefab("MT_CascoMk1").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // The forge alone is below the recipe's station level of 3, so this first Craft
                // click must make no helmet.
                _host.Run("interact forge", "wait 0.05", "click " + helmet, "click Craft");
                Assert.Equal(0, count("MT_CascoMk1"));
                // The two extensions placed near the forge raise its level, after which the same
                // Craft click succeeds.
                foreach (string name in new[] { "forge_ext1", "forge_ext2" })
                    _spawned.Add(Object.Instantiate(ZNetScene.instance.GetPrefab(name), forge.transform.position + Vector3.right * 2f, Quaternion.identity));
                _host.Run("wait 0.05", "click Craft");
                Assert.Equal(1, count("MT_CascoMk1"));
                // Starting from 10 of each, the helmet took all the BlackMetal and Iron and 3
                // Crystal.
                Assert.Equal(new[] { 0, 0, 7 }, new[] { count("BlackMetal"), count("Iron"), count("Crystal") });
            }
            finally
            {
                InventoryGui.instance.Hide();
                // Removes up to 99 of each item by its shared name, whatever the test left behind.
                foreach (string name in new[] { "MT_CascoMk1", "BlackMetal", "Iron", "Crystal" })
                    Me.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 99);
            }
        }

        [Fact]
        public void WearingTheArmorPowersItAndDrainsEitr()
        {
            _host.Run("devcommands", "spawn MT_ArmaduraMk1", "wait 0.2", "interact MT_ArmaduraMk1");
            ItemDrop.ItemData armor = Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "MT_ArmaduraMk1");
            _items.Add(armor);
            // Row 0 is the hotbar, so the armor's column x maps to number key x + 1; column 0 maps
            // to Alpha1.
            Assert.Equal(0, armor.m_gridPos.y);
            _host.Run("key Alpha" + (armor.m_gridPos.x + 1));
            float eitr = Me.GetEitr();
            _host.Run("wait 2");
            Assert.True(Mk.IsWearingArmor && Mk.IsPowered);
            // Two seconds of power drained about 1 eitr, which is about 0.5 per second.
            Assert.InRange(eitr - Me.GetEitr(), 0.9f, 1.1f);

            // Zero durability counts as broken, so within one short wait the armor must come off
            // with the broken message.
            armor.m_durability = 0f;
            string log = _host.Run("wait 0.05");
            Assert.False(Mk.IsWearingArmor);
            Assert.False(armor.m_equipped);
            Assert.Contains("[Message TopLeft] broken", log);
        }

        [Fact]
        public void OutOfEitrTheArmorIsTakenOff()
        {
            Wear("MT_ArmaduraMk1");
            Me.UseEitr(Me.GetEitr());
            string log = _host.Run("wait 0.05");
            Assert.False(Mk.IsWearingArmor);
            Assert.Contains("[Message TopLeft] no_energy", log);
        }

        [Fact]
        public void PropulsionOnFSpendsEitrStartsTheCooldownAndShieldsForAMoment()
        {
            Wear("MT_ArmaduraMk1");
            // Waits out any cooldown an earlier test left, taking the full cooldown as 30 s; a
            // fraction of 0.5 waits 15.1 s. The invariant culture keeps a dot as the decimal point
            // in the command.
            if (Mk.StepCooldownFraction > 0f) _host.Run("wait " + (Mk.StepCooldownFraction * 30f + 0.1f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            float eitr = Me.GetEitr();
            UnityEngine.Vector3 from = Me.transform.position;
            _host.Run("key F");
            // One dash costs 15 eitr and starts the full cooldown.
            Assert.InRange(eitr - Me.GetEitr(), 15f, 15.1f);
            Assert.True(Mk.StepCooldownFraction > 0.99f);

            var hit = new HitData { m_point = Me.GetCenterPoint() };
            hit.m_damage.m_slash = 30f;
            float health = Me.GetHealth();
            Me.Damage(hit);
            // Right after the dash, a 30 slash hit must leave health unchanged.
            Assert.Equal(health, Me.GetHealth());

            eitr = Me.GetEitr();
            _host.Run("wait 0.5", "key F");
            // A second F half a second later falls inside the cooldown, so only the passive drain,
            // under 1 eitr, is spent.
            Assert.True(eitr - Me.GetEitr() < 1f);
            Assert.True(Vector3.Distance(from, Me.transform.position) > 2f, "the dash did not move the player");
        }

        [Fact]
        public void UTapTogglesAutomaticEjectionAndHoldingEjects()
        {
            ItemDrop.ItemData armor = Wear("MT_ArmaduraMk1");
            // Each tap of U toggles automatic ejection and reports the new state, so the second
            // tap turns it off again.
            Assert.Contains("[Message TopLeft] ejection_on", _host.Run("key U"));
            Assert.True(Mk.IsAutomaticEjectionActive);
            Assert.Contains("[Message TopLeft] ejection_off", _host.Run("key U"));

            // Holding U for 0.7 s ejects: the armor comes off, and 0.3 s later the player is more
            // than 5 m above home.
            _host.Run("wait 0.1", "hold U", "wait 0.7", "release U");
            Assert.False(armor.m_equipped);
            _host.Run("wait 0.3");
            Assert.True(Me.transform.position.y > _host.Home.y + 5f);
            // A fall hit during the ejection flight must leave health unchanged; the closing wait
            // lets the player land before Dispose.
            var fall = new HitData { m_hitType = HitData.HitType.Fall, m_point = Me.GetCenterPoint() };
            fall.m_damage.m_damage = 30f;
            float health = Me.GetHealth();
            Me.Damage(fall);
            Assert.Equal(health, Me.GetHealth());
            _host.Run("wait 3");
        }

        [Fact]
        public void TheCannonFiresForEitrAndWearAndAKillRepairsIt()
        {
            Wear("MT_ArmaduraMk1");
            ItemDrop.ItemData cannon = Wear("MT_CanonMk1");
            float eitr = Me.GetEitr(), durability = cannon.m_durability;
            _host.Run("hold Mouse0", "wait 0.5", "release Mouse0");
            // Half a second of held fire must leave at least three bullets in the scene, and must
            // also cost eitr, heat and cannon durability.
            Assert.True(Object.FindObjectsOfType<Projectile>().Count(p => p.name.StartsWith("MT_MkCannonBullet")) >= 3);
            Assert.True(eitr - Me.GetEitr() > 10f);
            Assert.True(Mk.IsHoldingCannon && Mk.CannonHeatFraction > 0f);
            Assert.True(cannon.m_durability < durability);

            // Behind the player, out of the path of the bullets still flying.
            durability = cannon.m_durability;
            Character skeleton = Spawn("Skeleton", Vector3.back * 3f);
            // Credited to the player with the ElementalMagic skill, a 1000 blunt hit kills the
            // skeleton, and that kill must raise the cannon's durability.
            var hit = new HitData { m_skill = Skills.SkillType.ElementalMagic };
            hit.m_damage.m_blunt = 1000f;
            hit.SetAttacker(Me);
            skeleton.Damage(hit);
            Assert.True(cannon.m_durability > durability);
        }

        [Fact]
        public void TheCannonOverheatsAfterItsShotsAndStopsFiring()
        {
            // At 3 heat per bullet the cannon overheats within one second of fire; 25 is the value
            // written back afterwards.
            Setting("BulletHeat").Value = 3f;
            try
            {
                Wear("MT_ArmaduraMk1");
                Wear("MT_CanonMk1");
                float eitr = Me.GetEitr();
                _host.Run("hold Mouse0", "wait 1", "release Mouse0");
                Assert.True(Mk.IsCannonOverheated);
                Assert.InRange(eitr - Me.GetEitr(), 11.9f, 13f);
            }
            finally { Setting("BulletHeat").Value = 25f; }
        }

        [Fact]
        public void TheMkShieldQuartersElementsAndAbsorbsArrowsForEitr()
        {
            Wear("MT_ArmaduraMk1");
            Wear("MT_EscudoMk1");
            var fire = new HitData { m_point = Me.GetCenterPoint() };
            fire.m_damage.m_fire = 40f;
            float health = Me.GetHealth();
            Me.Damage(fire);
            // 40 fire damage must take between 0.1 and 10 health, so at most a quarter of the hit
            // gets through.
            Assert.InRange(health - Me.GetHealth(), 0.1f, 10f);

            var arrow = new HitData { m_ranged = true, m_point = Me.GetCenterPoint() };
            arrow.m_damage.m_pierce = 40f;
            health = Me.GetHealth();
            float eitr = Me.GetEitr();
            Me.Damage(arrow);
            Assert.Equal(health, Me.GetHealth());
            // A ranged 40 pierce hit is absorbed entirely, at a cost of 5 eitr.
            Assert.InRange(eitr - Me.GetEitr(), 5f, 5.1f);
        }

        [Fact]
        public void BlockingWithTheMkShieldAbsorbsAnElementalHitCuresTheBurnAndStaggersTheAttacker()
        {
            Wear("MT_ArmaduraMk1");
            Wear("MT_EscudoMk1");
            Character skeleton = Spawn("Skeleton", Me.transform.forward * 2f);
            // A Burning status effect with a 60 s lifetime is put on the player so the test can
            // see the block remove it; finally removes it if it is still there.
            StatusEffect burning = ScriptableObject.CreateInstance<StatusEffect>();
            burning.name = "Burning";
            burning.m_ttl = 60f;
            Me.GetSEMan().AddStatusEffect(burning);
            try
            {
                // The short wait lets the block start before the hit lands.
                _host.Run("hold Mouse1", "wait 0.05");
                var fire = new HitData { m_point = Me.GetCenterPoint() };
                fire.m_damage.m_fire = 40f;
                // With the skeleton set as the attacker, the blocked hit can stagger it.
                fire.SetAttacker(skeleton);
                float health = Me.GetHealth();
                Me.Damage(fire);
                Assert.Equal(health, Me.GetHealth());
                Assert.False(Me.GetSEMan().HaveStatusEffect(burning.NameHash()));
                Assert.True(skeleton.IsStaggering());
            }
            finally { _host.Run("release Mouse1"); Me.GetSEMan().RemoveStatusEffect(burning.NameHash()); }
        }

        [Fact]
        public void APoweredLandingAfterAJumpStrikesEnemiesAround()
        {
            Wear("MT_ArmaduraMk1");
            Character skeleton = Spawn("Skeleton", Vector3.right * 3f);
            float health = skeleton.GetHealth();
            Me.Jump();
            // Lifting the player 6 m after the jump makes the landing come from height. Within 2 s
            // it must hurt the skeleton 3 m away or destroy it, and Unity's null comparison
            // catches the destroyed case.
            Me.transform.position += Vector3.up * 6f;
            _host.Run("wait 2");
            Assert.True(skeleton == null || skeleton.GetHealth() < health);
        }

        [Fact]
        public void TheArmorIsFittedToTheBodyAndShownOnArmorStands()
        {
            ItemDrop.ItemData armor = Wear("MT_ArmaduraMk1");
            Transform visual = Me.transform.Find("Visual");
            // While the armor is worn, the Visual transform is scaled to 1.4 and only the three Mk
            // meshes render; unequipping brings the scale back to 1.
            Assert.Equal(1.4f, visual.localScale.x, 3);
            Assert.Equal(new[] { "MT_ArmorMk_casco", "MT_ArmorMk_torso", "MT_ArmorMk_piernas" },
                Me.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.enabled).Select(r => r.name));
            Me.UnequipItem(armor);
            _host.Run("wait 0.05");
            Assert.Equal(1f, visual.localScale.x, 3);

            GameObject stand = Object.Instantiate(ZNetScene.instance.GetPrefab("ArmorStand"), _host.Home + Vector3.left * 2f, Quaternion.identity);
            _spawned.Add(stand);
            _host.Run("wait 0.05");
            // The unequipped armor placed on a stand must show its static model under the stand's
            // body.
            stand.GetComponent<ArmorStand>().UseItem(Me, armor);
            Assert.NotNull(stand.transform.Find("body/MT_ArmorMk_StaticModel"));
        }

        [Fact]
        public void TheJournalPageChecksTheBuildAndTogglesEjection()
        {
            Wear("MT_ArmaduraMk1");
            try
            {
                string shown = _host.Run("key J", "click journal nav armormk", "screen");
                // The asserts search the text the screen command returned for the build check and
                // its 4 / 4 count.
                Assert.Contains("screen: build_mk1_ready", shown);
                Assert.Contains("screen: 4 / 4", shown);
                // Clicking the ejection_off button must leave automatic ejection active.
                _host.Run("click journal_tab_guide", "click ejection_off");
                Assert.True(Mk.IsAutomaticEjectionActive);
            }
            finally { _host.Run("key Escape"); }
        }

        [Fact]
        public void TheHudResourceShowsTheWornArmor()
        {
            // Nothing may be worn at the start, which relies on the Dispose of earlier tests.
            Assert.False(Mk.IsWearingArmor);
            ItemDrop.ItemData armor = Wear("MT_ArmaduraMk2");
            // With the Mk-II worn, the HUD resource reports its variant, its maximum durability as
            // the integrity maximum, and F as the step key.
            Assert.Equal("MT_ArmaduraMk2", Mk.VariantName);
            Assert.Equal(armor.GetMaxDurability(), Mk.IntegrityMax);
            Assert.Equal("F", Mk.StepKeyLabel);
            Mk.ToggleAutomaticEjection();
            Assert.True(Mk.IsAutomaticEjectionActive);
            // Ejecting through the interface, without key input, must also take the armor off; the
            // wait lets the ejection flight end.
            Mk.ExecuteManualEjection();
            Assert.False(armor.m_equipped);
            _host.Run("wait 3");
        }

        [Fact]
        public void ToukiLevelsHardenTheArmoredBody()
        {
            Assert.Equal("MkToukiIntegration", MkBodySupport.Current.GetType().Name);
            _host.Run("devcommands", "touki.despertar", "touki.nivel 10");
            // At Touki level 10 the armored body takes 0.7 of physical damage and 0.65 of
            // elemental damage.
            Assert.Equal(0.7f, MkBodySupport.Current.PhysicalDamageFactor, 3);
            Assert.Equal(0.65f, MkBodySupport.Current.ElementalDamageFactor, 3);
        }
    }
}
