/*
 * Provides two console commands for inspecting the monster module while the game runs. The
 * humanoid command walks the scene's registered prefabs and builds one table row per non-player
 * Humanoid. It writes the full table to the Unity log and prints only the two counts to the
 * console. The power command prints the local player's power figures from four sources, each
 * rounded to one decimal. Both commands print a localized notice and stop early when the world or
 * the player is absent.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Entities;
using PRIRONOR.Monsters.Armory;
using PRIRONOR.Monsters.Localization;
using PRIRONOR.Monsters.MiniBosses;
using PRIRONOR.Monsters.Tactics;
using PRIRONOR.Foundation.Public.Progression;
using PRIRONOR.Shared.Progression;
using UnityEngine;

namespace PRIRONOR.Monsters.Kernel
{
    internal sealed class MonsterHumanoidCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_humanoids"; } }
        public override string Help { get { return Tr.Value("humanoids_help"); } }

        /// <summary>
        /// Needs a loaded scene because the prefab list comes from ZNetScene; without one, for
        /// example in the main menu, it only prints the notice.
        /// </summary>
        public override void Run(string[] args)
        {
            if (ZNetScene.instance == null)
            {
                Console.instance.Print(Tr.Value("humanoids_no_world"));
                return;
            }
            StringBuilder report = new StringBuilder(4096);
            report.AppendLine("MT.Monsters humanoids: prefab | faction | boss | visEquipment | weapons | playerWeapons | armedTactics");
            int humanoids = 0, humanoidsPlayerWeapons = 0;
            List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                Humanoid humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                // Player prefabs also carry a Humanoid, so they are skipped, and prefabs without a
                // Humanoid are not counted at all.
                if (humanoid == null || prefab.GetComponent<Player>() != null) continue;
                humanoids++;
                // A prefab counts as player-armed only when the armory rules accept its name and
                // it is not a boss, so a boss that passes the name check still reports no.
                bool playerArmed = MonsterArmoryRules.Eligible(prefab.name) && !humanoid.m_boss;
                if (playerArmed) humanoidsPlayerWeapons++;
                report.Append(prefab.name).Append(" | ").Append(humanoid.m_faction).Append(" | ")
                    .Append(humanoid.m_boss ? "boss" : "-").Append(" | ")
                    .Append(prefab.GetComponent<VisEquipment>() != null ? "vis" : "-").Append(" | ");
                // Weapons are gathered from three sources in turn: default items, the random
                // weapon pool, then each random set. The same item can therefore appear more than
                // once in one row.
                AppendWeapons(report, humanoid.m_defaultItems);
                AppendWeapons(report, humanoid.m_randomWeapon);
                if (humanoid.m_randomSets != null)
                    for (int set = 0; set < humanoid.m_randomSets.Length; set++)
                        if (humanoid.m_randomSets[set] != null)
                            AppendWeapons(report, humanoid.m_randomSets[set].m_items);
                // armedTactics compares the prefab name against the ArmedHumanoids prefixes parsed
                // from the config.
                report.Append(" | ").Append(playerArmed ? "YES" : "no")
                    .Append(" | ").Append(TacticsRules.MatchesPrefix(prefab.name, MonstersConfig.ArmedHumanoidPrefixes) ? "YES" : "no")
                    .AppendLine();
            }
            Debug.Log(report.ToString());
            // Only the totals reach the console; the full table has to be read from the log.
            Console.instance.Print(string.Format(Tr.Value("humanoids_report"), humanoids, humanoidsPlayerWeapons));
        }
        /// <summary>
        /// Appends each usable item that is not an armour piece as name(Type) followed by a space;
        /// for example, an item named Axe of type OneHandedWeapon becomes "Axe(OneHandedWeapon) ".
        /// Null arrays, null entries and items without ItemDrop data are skipped without a message.
        /// </summary>
        private static void AppendWeapons(StringBuilder report, GameObject[] items)
        {
            if (items == null) return;
            for (int i = 0; i < items.Length; i++)
            {
                ItemDrop drop = items[i] != null ? items[i].GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
                if (type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Chest
                    && type != ItemDrop.ItemData.ItemType.Legs && type != ItemDrop.ItemData.ItemType.Shoulder)
                    report.Append(items[i].name).Append('(').Append(type).Append(") ");
            }
        }
    }

    internal sealed class MonsterPowerCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_monster_power"; } }
        public override string Help { get { return Tr.Value("power_help"); } }

        /// <summary>
        /// Each figure is formatted with "0.0", so 42.37 prints as 42.4. The last figure is sampled
        /// from the mini boss rules at the player's current position.
        /// </summary>
        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print(Tr.Value("power_no_player"));
                return;
            }
            EncounterPower.Publish(player, "mt_nivel_poder");
            Console.instance.Print(string.Format(Tr.Value("power_report"),
                EncounterPower.Own(player).ToString("0.0"), EncounterCombatBaseline.Read(player).ToString("0.0"),
                PlayerCombatProgression.Evaluate(player).ToString("0.0"), MiniBoss.PlayerLevelNear(player.transform.position).ToString("0.0")));
        }
    }
}
