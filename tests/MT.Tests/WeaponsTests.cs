using System.Linq;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Weapons (MT Weapons): weapon arts from the hotbar keys, preparation, mastery training, console commands,
    /// sword wheel switching, legendary weapons, knife veil, the NPC sword API.</summary>
    [Collection("host")]
    public sealed class WeaponsTests
    {
        private readonly HostFixture _host;

        public WeaponsTests(HostFixture host)
        {
            _host = host;
            host.Reset();
            Terminal.m_cheat = true;
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>Puts a copy of a game weapon in the inventory and takes it in hand.</summary>
        private ItemDrop.ItemData Hold(string prefab)
        {
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);
            ItemDrop.ItemData item = Me.GetInventory().GetAllItems().Last();
            Me.EquipItem(item);
            _host.Run("wait 0.3");
            return item;
        }

        private static void Drop(ItemDrop.ItemData item)
        {
            Me.UnequipItem(item);
            Me.GetInventory().RemoveItem(item);
        }

        /// <summary>A skeleton placed in front of the player, as the spawn command places it.</summary>
        private Character Skeleton()
        {
            var before = Character.GetAllCharacters().ToList();
            _host.Run("spawn Skeleton", "wait 0.2");
            return Character.GetAllCharacters().Except(before).Single(c => c.name.StartsWith("Skeleton"));
        }

        private static ActionSlotState Slot(string key)
        {
            Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
            actions.TryGetActiveSlotState(int.Parse(key) - 1, out ActionSlotState state);
            return state;
        }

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
            Character skeleton = Skeleton();
            try
            {
                Me.AddStamina(100f);
                float stamina = Me.GetStamina(), health = skeleton.GetHealth();
                Assert.Equal(art, Slot(key).ActionId);
                _host.Run("key " + key, "wait 0.2", "key Mouse0", "wait 1.5");
                ActionSlotState fired = Slot(key);
                _host.Run("key " + key, "wait 0.2");
                Assert.True(Me.GetStamina() < stamina, "stamina " + stamina + " -> " + Me.GetStamina());
                Assert.True(!skeleton || skeleton.GetHealth() < health, "health " + health + " -> " + skeleton.GetHealth() + " at " + (skeleton.transform.position - Me.transform.position) + " all " + string.Join(",", Character.GetAllCharacters().Select(c => c.name)));
                Assert.True(fired.CurrentCharges < fired.MaxCharges || Slot(key).CooldownRemaining > 0f,
                    "charges " + fired.CurrentCharges + "/" + fired.MaxCharges + " cooldown " + Slot(key).CooldownRemaining);
            }
            finally { if (skeleton) UnityEngine.Object.Destroy(skeleton.gameObject); Drop(item); }
        }

        [Fact]
        public void InstantArtsSpendTheirCostAndStartTheirCooldown()
        {
            _host.Run("mt_weapon_rank all 7", "mt_sword_rank 7");
            ItemDrop.ItemData bow = Hold("skeleton_bow");
            float stamina = Me.GetStamina();
            _host.Run("key 1", "wait 0.2");
            Assert.True(Me.GetStamina() < stamina);
            Assert.True(Slot("1").CooldownRemaining > 0f);
            Drop(bow);
            ItemDrop.ItemData sword = Hold("SwordIron");
            Me.AddEitr(100f);
            float eitr = Me.GetEitr();
            _host.Run("key 5", "wait 0.2");
            Assert.True(Me.GetEitr() < eitr, "eitr " + eitr + " -> " + Me.GetEitr());
            Assert.True(Me.GetSEMan().HaveStatusEffect("PRIRONOR.Sword.CombatBreath".GetStableHashCode()));
            Assert.True(Slot("5").CooldownRemaining > 0f);
            Drop(sword);
        }
    }
}
