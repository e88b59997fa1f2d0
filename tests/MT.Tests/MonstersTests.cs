using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PRIRONOR.Monsters.MiniBosses;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Monsters (MT Monsters): mini bosses, encounter power, console commands, the shadow hostility rule.</summary>
    [Collection("host")]
    public sealed class MonstersTests : System.IDisposable
    {
        private readonly HostFixture _f;

        public MonstersTests(HostFixture f)
        {
            f.Reset();
            _f = f;
        }

        private static Player Me => Player.m_localPlayer;

        private static ConfigEntry<float> Entry(string section, string key) =>
            (ConfigEntry<float>)Chainloader.PluginInfos["elriren.mt.monsters"].Instance.Config[section, key];

        /// <summary>Magic's rank is a rung of the shared combat ladder: rank 3 is power 50.</summary>
        private void Power(int magicRank) => _f.Run("devcommands", "mt_magic_rank " + magicRank, "devcommands", "wait 1.1");

        private static Character Place(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        public void Dispose()
        {
            foreach (Character c in Character.GetAllCharacters().ToList().Where(c => c.name.StartsWith("Greydwarf") || c.name.StartsWith("Skeleton")))
                ZNetScene.instance.Destroy(c.gameObject);
            Power(0);
        }

        [Fact]
        public void ConsoleCommandsPrintThePowerAndTheHumanoidReport()
        {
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
            Assert.Equal(50f, zdo.GetFloat(MiniBoss.ZPlayerLevel));
            Assert.Equal(50f, zdo.GetFloat("MT.CombatPower.v2"));
            Assert.Equal(50f, MiniBoss.OwnLevel(Me));
            Assert.Equal(50f, MiniBoss.PlayerLevelNear(_f.Home + Vector3.right * 100f));
            Assert.Equal(0f, MiniBoss.PlayerLevelNear(_f.Home + Vector3.right * 200f));
            Power(0);
            Assert.Equal(10f, zdo.GetFloat(MiniBoss.ZPlayerLevel));
        }

        [Fact]
        public void ACreatureAwayFromThePlayerBecomesAMiniBossByItsRoll()
        {
            Power(3);
            ConfigEntry<float> chance = Entry("Mini Bosses", "Chance");
            chance.Value = 1f;
            try
            {
                Character creature = Place("Greydwarf", _f.Home + Vector3.right * 60f);
                string log = _f.Run("wait 0.1");
                MiniBoss boss = MiniBoss.Of(creature);
                Assert.NotNull(boss);
                Assert.Equal(2, boss.Rank);
                Assert.Equal(4, creature.GetLevel());
                Assert.Equal(1.14f, creature.transform.localScale.x, 3);
                Assert.Equal(40f * 4 * 3f * 1.25f, creature.GetMaxHealth(), 1);
                Assert.Equal("<color=#C77DFF>Champion $enemy_greydwarf</color>", creature.GetHoverText());
                Assert.Contains("[Message Center] <color=#C77DFF>Champion $enemy_greydwarf</color> has appeared nearby!", log);
                Assert.Single(Character.GetAllCharacters(), c => c != creature && c.name.StartsWith("Greydwarf") && (c.transform.position - creature.transform.position).magnitude < 9f);
            }
            finally { chance.Value = 0.15f; }
        }

        [Fact]
        public void ACreatureNearThePlayerNeverBecomesAMiniBoss()
        {
            Power(3);
            ConfigEntry<float> chance = Entry("Mini Bosses", "Chance");
            chance.Value = 1f;
            try
            {
                Character creature = Place("Greydwarf", _f.Home + Vector3.right * 20f);
                _f.Run("wait 0.1");
                Assert.Null(MiniBoss.Of(creature));
                Assert.Equal("$enemy_greydwarf", creature.GetHoverText());
            }
            finally { chance.Value = 0.15f; }
        }

        [Fact]
        public void AlliedNpcsAreNoEnemiesOfTheShadow()
        {
            Character ally = Place("Skeleton", _f.Home + Vector3.back * 5f);
            ally.m_faction = Character.Faction.Players;
            Character shadow = Place("Skeleton", _f.Home + Vector3.back * 8f);
            shadow.m_name = "$enemy_shadowperson";
            Character skeleton = Place("Skeleton", _f.Home + Vector3.back * 11f);
            Assert.False(BaseAI.IsEnemy(ally, shadow));
            Assert.False(BaseAI.IsEnemy(shadow, ally));
            Assert.True(BaseAI.IsEnemy(ally, skeleton));
            Assert.True(BaseAI.IsEnemy(Me, shadow));
        }
    }
}
