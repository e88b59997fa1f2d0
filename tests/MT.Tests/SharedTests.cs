/*
 * Checks the shared encounter-power snapshot by calling the static non-public methods of
 * PRIRONOR.Shared.Progression types in the MT assembly through reflection. Publish writes the
 * combat-ladder power to the player's ZDO. Near then reads that value back from the shared key,
 * clamped, for players inside a radius. A third test checks the pure rules behind both: the
 * weighted baseline and the ladder's clamped ends.
 */
using System;
using System.Reflection;
using PRIRONOR.Foundation.Public.Progression;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>src/Shared: the encounter-power snapshot (S2) that Monsters and Guild publish and read.</summary>
    [Collection("host")]
    public sealed class SharedTests
    {
        /// <summary>
        /// ZDO key under which Publish writes the power a second time, next to the caller's own
        /// key; the first two tests read it directly.
        /// </summary>
        private const string SharedKey = "MT.CombatPower.v2";

        public SharedTests(HostFixture fixture) { fixture.Reset(); }

        /// <summary>
        /// Passing true to GetType makes a renamed or missing type throw at once instead of
        /// returning null. The method is looked up only among static non-public members.
        /// </summary>
        private static object Call(string type, string method, params object[] args) =>
            Assembly.Load("MT").GetType("PRIRONOR.Shared.Progression." + type, true)
                .GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);

        private static ZDO Zdo(Player player) => player.GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void Publish_writes_the_ladder_power_under_the_callers_key_and_the_shared_key_that_Near_reads()
        {
            Player player = Player.m_localPlayer;
            // The registration is disposed right after Publish, so other tests never see a ladder
            // that always answers 3.
            using (CombatLadder.Register(p => 3))
                Call("EncounterPower", "Publish", player, "mt_nivel_poder");
            // With the ladder at 3, the published power is 50. It lands both under the key passed
            // in and under the shared key, and Near at the player's own position returns the same
            // 50.
            Assert.Equal(50f, Zdo(player).GetFloat("mt_nivel_poder", -1f));
            Assert.Equal(50f, Zdo(player).GetFloat(SharedKey, -1f));
            Assert.Equal(50f, (float)Call("EncounterPower", "Near", player.transform.position, 10f, "mt_guild_encounter_power"));
        }

        [Fact]
        public void Near_clamps_the_published_power_and_is_zero_with_nobody_in_range()
        {
            Player player = Player.m_localPlayer;
            // The value from before the test is read first so that finally can write it back. If
            // the key was absent, that value is -1.
            float before = Zdo(player).GetFloat(SharedKey, -1f);
            Zdo(player).Set(SharedKey, 250f);
            try
            {
                // A published 250 comes back as 100, so Near caps the power at 100. A point 500 m
                // away with a 10 m radius finds nobody and yields 0.
                Assert.Equal(100f, (float)Call("EncounterPower", "Near", player.transform.position, 10f, ""));
                Assert.Equal(0f, (float)Call("EncounterPower", "Near", player.transform.position + new Vector3(500f, 0f, 0f), 10f, ""));
            }
            finally { Zdo(player).Set(SharedKey, before); }
        }

        [Fact]
        public void Baseline_weighs_skill_damage_armor_and_health_and_the_ladder_clamps_to_its_ends()
        {
            // Skill 50, damage 75, armor 40 and health 162.5 give 48, compared to three decimal
            // places. Ladder step -3 gives 10 and step 9 gives 100, the two clamped ends.
            Assert.Equal(48f, (float)Call("EncounterPowerRules", "Baseline", 50f, 75f, 40f, 162.5f), 3);
            Assert.Equal(10f, (float)Call("EncounterPowerRules", "FromLadder", -3));
            Assert.Equal(100f, (float)Call("EncounterPowerRules", "FromLadder", 9));
        }
    }
}
