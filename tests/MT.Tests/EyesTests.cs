/*
 * Tests the eye items on the local player through the shared host. Each test wears an eye the way
 * a player gets one: it spawns the item, picks it up and equips it. It sets Eitr with a food made
 * up for the test, places a creature in front of the camera, then holds keys and waits before
 * reading the field of view, screen text, Eitr and durability. Dispose strips every $mteyes_ item,
 * removes Greydwarfs and Ravens, empties Eitr, straightens the camera and heals the player, so
 * every test starts from the same state.
 */
using System;
using System.Linq;
using HarmonyLib;
using PRIRONOR.Eyes.Foresight;
using PRIRONOR.Eyes.Items;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    [Collection("host")]
    public sealed class EyesTests : IDisposable
    {
        private readonly HostFixture _host;
        public EyesTests(HostFixture host) { host.Reset(); _host = host; }

        private static Player Me => Player.m_localPlayer;
        private static Camera View => GameCamera.instance.GetComponent<Camera>();

        /// <summary>Eitr as the game gives it: a food whose Eitr is the value, just eaten.</summary>
        private static float Eitr
        {
            // Clears the player's foods so the made-up one is the only source of the Eitr maximum,
            // then sets the current Eitr to the same value. m_time 1000 keeps the food from
            // running out during a test.
            set
            {
                var food = new ItemDrop.ItemData();
                food.m_shared.m_foodEitr = value;
                Me.GetFoods().Clear();
                Me.GetFoods().Add(new Player.Food { m_item = food, m_time = 1000f });
                // m_eitr and m_eitrRegenTimer are private fields, so they are written through
                // Harmony's AccessTools reflection.
                AccessTools.Field(typeof(Player), "m_eitr").SetValue(Me, value);
                AccessTools.Field(typeof(Player), "m_eitrRegenTimer").SetValue(Me, 0f);
            }
        }

        /// <summary>Spawns the eye, picks it up and wears it, as the hotbar key does.</summary>
        private ItemDrop.ItemData Wear(string prefab)
        {
            if (!Terminal.m_cheat) _host.Run("devcommands");
            if (Minimap.IsOpen()) _host.Run("key M"); // an open map keeps the eyes' keys from the game
            // Spawns the item and picks it up with the interact command.
            _host.Run("spawn " + prefab, "interact " + prefab);
            string name = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // The last match is taken so that the newly picked item is the one worn, even when an
            // older eye of the same kind is still in the inventory.
            ItemDrop.ItemData item = Me.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == name);
            Me.EquipItem(item);
            // Gives the equip effects time to apply.
            _host.Run("wait 0.2");
            return item;
        }

        private Character Spawn(string prefab, float ahead)
        {
            Me.transform.position = _host.Home; // the camera stays 2 m above and 3 m behind the start
            _host.Run("spawn " + prefab);
            // The spawned creature is taken as the last character whose name starts with the
            // prefab's name.
            Character creature = Character.GetAllCharacters().Last(c => c.name.StartsWith(prefab));
            // Placed ahead along +z and 1 m up, wherever spawn put it.
            creature.transform.position = Me.transform.position + Vector3.forward * ahead + Vector3.up;
            // Points the camera at the creature so it is what the player looks at.
            View.transform.LookAt(creature.transform.position);
            return creature;
        }

        public void Dispose()
        {
            // ToList copies the items first, so removing them does not change the collection while
            // it is being walked.
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().ToList().Where(i => i.m_shared.m_name.StartsWith("$mteyes_")))
            {
                Me.UnequipItem(item);
                Me.GetInventory().RemoveItem(item);
            }
            foreach (Character c in Character.GetAllCharacters().ToList().Where(c => c.name.StartsWith("Greydwarf") || c.name.StartsWith("Raven")))
                ZNetScene.instance.Destroy(c.gameObject);
            Eitr = 0f;
            View.transform.rotation = Quaternion.identity;
            Me.SetHealth(Me.GetMaxHealth());
            _host.Run("wait 0.2");
        }

        [Fact]
        public void FourEyesAreCraftableRepairableAndShowTheirDurability()
        {
            // Keys the four eye recipes by item name. ToDictionary would throw if two recipes made
            // the same item.
            var recipes = ObjectDB.instance.m_recipes.Where(r => r.m_item.name.StartsWith("MT_Eye")).ToDictionary(r => r.m_item.name);
            Assert.Equal(4, recipes.Count);
            Assert.Equal("$piece_workbench", recipes[EyeItems.Identification].m_craftingStation.m_name);
            Assert.Equal(3, recipes[EyeItems.Foresight].m_minStationLevel);
            Assert.Equal(3, recipes[EyeItems.FarSight].m_resources.Length);
            Assert.Equal(ItemDrop.ItemData.ItemType.Trinket, recipes[EyeItems.Forehead].m_item.m_itemData.m_shared.m_itemType);

            ItemDrop.ItemData eye = Wear(EyeItems.FarSight);
            Assert.True(eye.m_shared.m_canBeReparied && !eye.m_shared.m_destroyBroken);
            // From a new eye, using up 25.5 leaves 74.5, which the icon shows as 75%.
            EyeItems.ConsumeDurability(EyeItems.FarSight, 25.5f);
            Assert.Equal("75%", eye.m_shared.m_equipStatusEffect.GetIconText());
            int from = _host.Host.Log.Count;
            // A further 100 is more than what is left, so the eye wears out: the notice is logged
            // and the icon reads 0%.
            EyeItems.ConsumeDurability(EyeItems.FarSight, 100f);
            Assert.Contains("mteyes_item_eye_farsight is worn out; repair it at its crafting station.", string.Join("\n", _host.Host.Log.Skip(from)));
            Assert.Equal("0%", eye.m_shared.m_equipStatusEffect.GetIconText());
        }

        [Fact]
        public void HoldingVWithFarSightZoomsFourTimesAndShowsTheRange()
        {
            ItemDrop.ItemData eye = Wear(EyeItems.FarSight);
            Eitr = 10f;
            Spawn("Raven", 20f);
            string screen = _host.Run("hold V", "wait 1", "screen");
            // The field of view of 65 divided by four is 16.25, compared to two decimal places.
            Assert.Equal(65f / 4f, View.fieldOfView, 2);
            Assert.Contains("screen: enemy_raven · 23 m", screen); // measured from the camera, 3 m behind
            // Holding V for about a second costs between 0.2 and 0.3 of the 10 Eitr.
            Assert.InRange(Me.GetEitr(), 9.7f, 9.8f);
            Assert.InRange(eye.m_durability, 99.3f, 99.5f);
            _host.Run("release V", "wait 0.1");
            // Releasing V gives back the full 65.
            Assert.Equal(65f, View.fieldOfView);
        }

        [Fact]
        public void ForesightWarnsOfAnAttackSlowsItAndCostsEitrAndDurability()
        {
            ItemDrop.ItemData eye = Wear(EyeItems.Foresight);
            Eitr = 10f;
            Character greydwarf = Spawn("Greydwarf", 2f);
            // Gives foresight 0.4 s to notice the Greydwarf 2 m ahead.
            _host.Run("wait 0.4");
            // The warning and slowdown cost 4 Eitr (10 down to 6) and 1 durability.
            Assert.Equal(6f, Me.GetEitr());
            Assert.Equal(99f, eye.m_durability);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ForesightGhost>(), g => g.gameObject.activeSelf);
            // The Greydwarf's animator runs at 0.65, which is the slowdown.
            Assert.Equal(0.65f, greydwarf.GetComponentInChildren<Animator>().speed);
        }

        [Fact]
        public void IdentificationLabelsWhatThePlayerLooksAt()
        {
            Wear(EyeItems.Identification);
            Character raven = Spawn("Raven", 10f);
            // Resistance to pierce shows as "pierce -" and weakness to fire as "fire +".
            raven.m_damageModifiers.m_pierce = HitData.DamageModifier.Resistant;
            raven.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
            string screen = _host.Run("wait 0.6", "screen");
            Assert.Contains("screen: enemy_raven", screen);
            Assert.Contains("screen: health: 10 / 10", screen);
            Assert.Contains("screen: pierce - · fire +", screen);
        }

        [Fact]
        public void TheThirdEyeMarksEveryEnemyThatHuntsThePlayer()
        {
            ItemDrop.ItemData eye = Wear(EyeItems.Forehead);
            Assert.True(EyeItems.IsForeheadEquipped);
            Spawn("Greydwarf", 30f);
            string screen = _host.Run("wait 0.3", "screen");
            // The pattern accepts any distance from 20 to 29 m.
            Assert.Matches(@"screen: enemy_greydwarf · 2\d m", screen);
            // Marking costs only a few hundredths of durability.
            Assert.InRange(eye.m_durability, 99.98f, 99.99f);
        }

        [Fact]
        public void AThirdEyeTakesOffTheOldestOfTheTwo()
        {
            ItemDrop.ItemData first = Wear(EyeItems.Identification);
            ItemDrop.ItemData second = Wear(EyeItems.FarSight);
            int from = _host.Host.Log.Count;
            // A module that adds eye slots lets the three be worn at once.
            first.m_equipped = true;
            ItemDrop.ItemData third = Wear(EyeItems.Foresight);
            // Setting the equipped flags by hand stands for the three eyes being worn together.
            second.m_equipped = third.m_equipped = true;
            _host.Run("wait 0.2");
            // The oldest, the Identification eye, is the one taken off, and the
            // can_only_wear_2_eyes message is shown.
            Assert.False(first.m_equipped);
            Assert.True(second.m_equipped && third.m_equipped);
            Assert.Contains("[Message Center] can_only_wear_2_eyes", string.Join("\n", _host.Host.Log.Skip(from)));
        }

        [Fact]
        public void FarSightNeedsEitrAndAWholeEye()
        {
            ItemDrop.ItemData eye = Wear(EyeItems.FarSight);
            Eitr = 0f;
            // With no Eitr, holding V only logs no_mana_far_sight.
            string log = _host.Run("hold V", "wait 0.2", "release V");
            Assert.Contains("no_mana_far_sight", log);
            Eitr = 10f;
            // At 0 durability, holding V neither zooms nor spends Eitr, even with Eitr to spare.
            eye.m_durability = 0f;
            _host.Run("hold V", "wait 0.2");
            Assert.Equal(65f, View.fieldOfView);
            Assert.Equal(10f, Me.GetEitr());
            _host.Run("release V");
        }

        [Fact]
        public void WithLessThanFourEitrForesightOnlyWarns()
        {
            Wear(EyeItems.Foresight);
            Eitr = 2f;
            Character greydwarf = Spawn("Greydwarf", 2f);
            _host.Run("wait 0.4");
            // 2 Eitr is below the 4 that the full effect takes: it still warns at a cost of 1, and
            // the Greydwarf's animator keeps speed 1.
            Assert.Equal(1f, Me.GetEitr());
            Assert.Equal(1f, greydwarf.GetComponentInChildren<Animator>().speed);
        }
    }
}
