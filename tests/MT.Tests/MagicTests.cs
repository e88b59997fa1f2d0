using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Magic (MT Magic) with src/Visuals: console commands, casting from the action bar, focus awakening.</summary>
    [Collection("host")]
    public sealed class MagicTests
    {
        private readonly HostFixture _host;

        public MagicTests(HostFixture host)
        {
            _host = host;
            Terminal.m_cheat = true;
            if (Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>The apprentice wand in the player's hand: the focus every cast needs.</summary>
        private static ItemDrop.ItemData HoldWand()
        {
            ItemDrop.ItemData wand = ObjectDB.instance.GetItemPrefab("MT_VaritaAprendiz").GetComponent<ItemDrop>().m_itemData.Clone();
            Me.GetInventory().AddItem(wand);
            Me.EquipItem(wand);
            return wand;
        }

        private static void Drop(ItemDrop.ItemData item)
        {
            Me.UnequipItem(item);
            Me.GetInventory().RemoveItem(item);
        }

        [Fact]
        public void ConsoleCommandsTeachSetTheRankAndFillTheMana()
        {
            string log = _host.Run("mt_learn all", "mt_magic_rank 3", "mt_magic_mana 150", "wait 0.5");
            Assert.Equal("3", Me.m_customData["MT.Magic.Rank"]);
            Assert.True(MagicSpellCatalog.TryGet("bola_fuego", out MagicSpellDefinition fireball));
            Assert.True(MagicSpellKnowledgeRules.Knows(Me.m_customData, fireball));
            Assert.Contains("[PRIRONOR.Magic] Mana set to", log);
            Assert.True(Me.GetEitr() >= 150f, "eitr " + Me.GetEitr());
        }

        [Fact]
        public void TakingUpAFocusAwakensMagic()
        {
            Me.m_customData.Remove(MagicLearningPersistenceRules.AwakenedKey);
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                _host.Run("wait 0.5");
                Assert.Equal("1", Me.m_customData[MagicLearningPersistenceRules.AwakenedKey]);
            }
            finally { Drop(wand); }
        }

        [Fact]
        public void AHotbarKeyCastsTheSpellInItsSlotAndSpendsEitr()
        {
            _host.Run("mt_learn all", "mt_magic_rank 3");
            ItemDrop.ItemData wand = HoldWand();
            try
            {
                Assert.True(MTFoundationPlugin.TryGetActions(out IActionRegistry actions));
                actions.Packs.SetSlotAssignment("magic.focus", 0, 1, "curar");
                _host.Run("mt_magic_mana 150", "wait 0.5");
                Me.SetHealth(Me.GetMaxHealth() * 0.3f);
                float health = Me.GetHealth(), eitr = Me.GetEitr();
                string log = _host.Run("key Alpha2", "wait 2");
                Assert.True(Me.GetEitr() < eitr - 1f, "eitr " + eitr + " -> " + Me.GetEitr() + " dead " + Me.IsDead() + " weapon " + Me.GetCurrentWeapon()?.m_shared.m_name + "\n" + log);
                Assert.True(Me.GetHealth() > health, "health " + health + " -> " + Me.GetHealth());
            }
            finally { Drop(wand); }
        }

        [Fact]
        public void WithoutAFocusNoSpellIsCast()
        {
            string log = _host.Run("mt_magic_cast curar");
            Assert.Contains("Failed to cast curar: magic_interrupted", log);
        }
    }
}
