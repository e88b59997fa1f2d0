/*
 * Teaches spells to a player from runestones, scrolls, and runic and grand grimoires, and marks
 * the player awakened, keeping all of this state in the player's m_customData. Each teaching path
 * first rejects a missing, dead or not-awakened player. It then builds candidates from
 * MagicSpellCatalog.All, filtered by learning source, rank and what MagicSpellKnowledge reports as
 * known, and learns one or more of them. Every learned spell goes through RecordSpellLearned,
 * whose chronicle entry is written only when the journal chronicle service can be obtained. A
 * runestone is refused when its grid-cell key is already present in custom data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Persistence;
using PRIRONOR.Magic.Progression;
using UnityEngine;

namespace PRIRONOR.Magic.Learning
{
    internal static class MagicLearningController
    {
        /// <summary>
        /// Start of the custom-data keys built by CreateRuneKey; the grid coordinates are appended
        /// after it.
        /// </summary>
        private const string RuneStonePrefix = "PRIRONOR.Magic.v2.RuneStone.";

        /// <summary>
        /// Probability that a grand grimoire read also covers Gravity-school spells;
        /// ReadGrandGrimoire compares it against UnityEngine.Random.value once per read.
        /// </summary>
        public const float GrandGrimoireGravityChance = 0.25f;

        public static bool IsAwakened(Player player)
        {
            // Awakened only when the flag key holds exactly "1"; a missing player, missing custom
            // data, missing key or any other value reads as not awakened.
            return player != null &&
                   player.m_customData != null &&
                   player.m_customData.TryGetValue("PRIRONOR.Magic.v2.Awakened", out string value) &&
                   value == "1";
        }

        public static void Awaken(Player player)
        {
            // The hooks call this on every equip and every spawn while a focus is present, so the
            // message and chronicle entry are gated solely by TryAwaken returning true.
            if (player == null ||
                player.m_customData == null ||
                !MagicLearningPersistenceRules.TryAwaken(player.m_customData))
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, Tr.Get("magic_awakened_focus"));
            RecordChronicle(player, "magic.awakened", "chronicle_awakened");
        }

        /// <summary>
        /// Returns false when the read is refused (missing player or stone, dead, not awakened,
        /// cell already read) and true once a draw was attempted, even if the stone had nothing to
        /// offer or LearnFromRunestone returned false.
        /// </summary>
        public static bool TeachFromRunestone(Player player, RuneStone runeStone)
        {
            if (player == null ||
                runeStone == null ||
                player.m_customData == null ||
                player.IsDead())
            {
                return false;
            }

            if (!IsAwakened(player))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magic_runes_not_awakened"));
                return false;
            }

            // Stones whose positions round to the same 4-unit cell share this key, so they count
            // as one stone here.
            string key = CreateRuneKey(runeStone.transform.position);
            if (player.m_customData.ContainsKey(key))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magic_runes_already_read"));
                return false;
            }

            // Candidates depend on both the stone's biome and the player's current rank; see
            // GetRuneCandidates.
            List<MagicSpellDefinition> candidates = GetRuneCandidates(player, runeStone.transform.position);
            if (candidates.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magic_runes_no_new_spell"));
                return true;
            }

            // Uniform pick: every candidate has the same chance regardless of its rank.
            MagicSpellDefinition spell = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // The cell key is handed to LearnFromRunestone with the spell; a false result ends the
            // read with no message or chronicle entry.
            if (!MagicLearningPersistenceRules.LearnFromRunestone(player.m_customData, spell, key))
            {
                return true;
            }

            RecordSpellLearned(player, spell);
            string spellName = Tr.Get(spell.DisplayNameKey);
            player.Message(MessageHud.MessageType.Center, string.Format(Tr.Get("magic_runes_learned_spell"), spellName));
            return true;
        }

        /// <summary>
        /// The scroll item patch removes a scroll only when this returns true, so every false path
        /// leaves the scroll in the inventory.
        /// </summary>
        public static bool TeachFromScroll(Player player, MagicLearningSource source)
        {
            if (player == null || player.m_customData == null || player.IsDead())
            {
                return false;
            }

            if (!IsAwakened(player))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magic_runes_not_awakened"));
                return false;
            }

            List<MagicSpellDefinition> candidates = new List<MagicSpellDefinition>();
            foreach (MagicSpellDefinition definition in MagicSpellCatalog.All)
            {
                if (definition.LearningSource != source || MagicSpellKnowledge.Knows(player, definition))
                {
                    continue;
                }

                // Magic scrolls offer only spells whose RequiredRank value is 4 or less; gravity
                // scrolls accept every unknown GravityScroll spell.
                if (source == MagicLearningSource.GravityScroll || (int)definition.RequiredRank <= 4)
                {
                    candidates.Add(definition);
                }
            }

            if (candidates.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magic_scroll_no_new_spell"));
                return false;
            }

            // A gravity scroll teaches all candidates at once; the message shows how many Learn
            // actually accepted, which can be fewer than the candidates.
            if (source == MagicLearningSource.GravityScroll)
            {
                int learnedGravity = 0;
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (MagicSpellKnowledge.Learn(player, candidates[i]))
                    {
                        learnedGravity++;
                        RecordSpellLearned(player, candidates[i]);
                    }
                }

                player.Message(MessageHud.MessageType.Center, string.Format(Tr.Get("magic_gravity_scroll_read"), learnedGravity));
                return learnedGravity > 0;
            }

            // A magic scroll teaches one uniformly chosen candidate.
            MagicSpellDefinition spell = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            if (!MagicSpellKnowledge.Learn(player, spell))
            {
                return false;
            }

            RecordSpellLearned(player, spell);
            string spellName = Tr.Get(spell.DisplayNameKey);
            player.Message(MessageHud.MessageType.Center, string.Format(Tr.Get("magic_scroll_learned_spell"), spellName));
            return true;
        }

        /// <summary>
        /// If the player already knows at least one GravityScroll spell, every other GravityScroll
        /// spell is learned and announced; otherwise nothing changes.
        /// </summary>
        public static void CompleteGravityScroll(Player player)
        {
            if (player == null || player.m_customData == null)
            {
                return;
            }

            MagicSpellDefinition[] all = MagicSpellCatalog.All;
            bool read = false;
            // The loop stops at the first GravityScroll spell the player knows.
            for (int i = 0; i < all.Length && !read; i++)
            {
                read = all[i].LearningSource == MagicLearningSource.GravityScroll && MagicSpellKnowledge.Knows(player, all[i]);
            }

            if (!read)
            {
                return;
            }

            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].LearningSource == MagicLearningSource.GravityScroll && MagicSpellKnowledge.Learn(player, all[i]))
                {
                    RecordSpellLearned(player, all[i]);
                    player.Message(MessageHud.MessageType.TopLeft, string.Format(Tr.Get("magic_scroll_learned_spell"), Tr.Get(all[i].DisplayNameKey)));
                }
            }
        }

        public static bool TeachFromGrimoire(Player player, bool grand)
        {
            if (player == null || player.m_customData == null || player.IsDead())
            {
                return false;
            }

            if (!IsAwakened(player))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magic_runes_not_awakened"));
                return false;
            }

            return grand ? ReadGrandGrimoire(player) : ReadRunicGrimoire(player);
        }

        /// <summary>
        /// Up to three weighted draws by MagicRank value: Emperor..God, then Saint..King, then
        /// Beginner..Advanced. The second and third fall back to Beginner..King only when their own
        /// tier draw fails, so one read teaches 0 to 3 spells, and only 0 returns false.
        /// </summary>
        private static bool ReadRunicGrimoire(Player player)
        {
            int taught = 0;
            if (TeachRandom(player, MagicRank.Emperor, MagicRank.God)) taught++;
            if (TeachRandom(player, MagicRank.Saint, MagicRank.King) || TeachRandom(player, MagicRank.Beginner, MagicRank.King)) taught++;
            if (TeachRandom(player, MagicRank.Beginner, MagicRank.Advanced) || TeachRandom(player, MagicRank.Beginner, MagicRank.King)) taught++;
            if (taught == 0)
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magic_grimoire_nothing_left"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Weighted pick among grimoire candidates in [minimum, maximum]. The first pass sums the
        /// weights; the second subtracts each candidate's weight from a roll in [0, total] and
        /// takes the first spell that brings it to zero or below. Example: A (weight 4) then B
        /// (weight 1), total 5; a roll of 3.2 becomes -0.8 at A, so A is taught; a roll of 4.6
        /// becomes 0.6 at A and -0.4 at B, so B is taught.
        /// </summary>
        private static bool TeachRandom(Player player, MagicRank minimum, MagicRank maximum)
        {
            MagicSpellDefinition[] all = MagicSpellCatalog.All;
            float weight = 0f;
            for (int i = 0; i < all.Length; i++)
            {
                if (IsGrimoireCandidate(player, all[i], minimum, maximum)) weight += Weight(player, all[i]);
            }
            // No candidate in the range means there is nothing to draw.
            if (weight <= 0f) return false;

            float roll = UnityEngine.Random.value * weight;
            for (int i = 0; i < all.Length; i++)
            {
                MagicSpellDefinition spell = all[i];
                if (!IsGrimoireCandidate(player, spell, minimum, maximum)) continue;
                roll -= Weight(player, spell);
                if (roll > 0f) continue;
                // If Learn refuses the drawn spell, the draw ends with false rather than rolling
                // again.
                if (!MagicSpellKnowledge.Learn(player, spell)) return false;
                RecordSpellLearned(player, spell);
                player.Message(MessageHud.MessageType.TopLeft, string.Format(Tr.Get("magic_scroll_learned_spell"), Tr.Get(spell.DisplayNameKey)));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gravity-school and Fusion-source spells are never grimoire draws, whatever their rank.
        /// </summary>
        private static bool IsGrimoireCandidate(Player player, MagicSpellDefinition spell, MagicRank minimum, MagicRank maximum)
        {
            return spell.School != MagicSchool.Gravity &&
                   spell.LearningSource != MagicLearningSource.Fusion &&
                   spell.RequiredRank >= minimum &&
                   spell.RequiredRank <= maximum &&
                   !MagicSpellKnowledge.Knows(player, spell);
        }

        /// <summary>
        /// Spells whose required rank the player's school rank already reaches weigh 4 and the rest
        /// weigh 1, which favours usable spells four to one.
        /// </summary>
        private static float Weight(Player player, MagicSpellDefinition spell)
        {
            return MagicProgressionRuntime.GetRank(player, spell.School) < (int)spell.RequiredRank
                ? 1f
                : 4f;
        }

        /// <summary>
        /// Learns every unknown non-Fusion spell, with Gravity ones included only on the per-read
        /// chance roll. It then raises every non-Gravity school below rank 4 to stored rank 4.
        /// </summary>
        private static bool ReadGrandGrimoire(Player player)
        {
            bool gravity = UnityEngine.Random.value < GrandGrimoireGravityChance;
            int learnedSpells = 0, learnedGravity = 0, ranks = 0;
            foreach (MagicSpellDefinition spell in MagicSpellCatalog.All)
            {
                if (spell.School == MagicSchool.Gravity && !gravity) continue;
                if (spell.LearningSource == MagicLearningSource.Fusion || MagicSpellKnowledge.Knows(player, spell)) continue;
                // A spell that Learn refuses is skipped and not counted.
                if (!MagicSpellKnowledge.Learn(player, spell)) continue;
                learnedSpells++;
                if (spell.School == MagicSchool.Gravity) learnedGravity++;
            }
            foreach (MagicSchool school in (MagicSchool[])Enum.GetValues(typeof(MagicSchool)))
            {
                // Schools already at rank 4 or above are untouched, so ranks counts only schools
                // actually raised.
                if (school == MagicSchool.Gravity || MagicProgressionRuntime.GetRank(player, school) >= 4) continue;
                MagicProgressionStore.ForceStoredRank(player.m_customData, school, 4);
                ranks++;
            }
            // Only a read that taught nothing and raised no school returns false, so the grimoire
            // stays in the inventory.
            if (learnedSpells == 0 && ranks == 0)
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magic_grand_grimoire_nothing"));
                return false;
            }
            // Refreshes the rank cache after the forced ranks; this is skipped when there is no
            // plugin instance.
            MTMagicPlugin.Current?.RefreshRankCache(player);
            RecordChronicle(player, "magic.grand_grimoire", "chronicle_grand_grimoire", learnedSpells.ToString(CultureInfo.InvariantCulture), ranks.ToString(CultureInfo.InvariantCulture));
            player.Message(MessageHud.MessageType.TopLeft, string.Format(Tr.Get("magic_grand_grimoire_read"), learnedSpells, ranks));
            if (learnedGravity > 0) player.Message(MessageHud.MessageType.TopLeft, Tr.Get("magic_grand_grimoire_gravity"));
            return true;
        }

        /// <summary>
        /// Unknown Runestone spells whose rank is within the lower of the biome rank and one above
        /// the player's current rank. Example: in Plains (2) at current rank 0 the cap is min(2, 1)
        /// = 1. Without a plugin instance the player rank counts as 0.
        /// </summary>
        private static List<MagicSpellDefinition> GetRuneCandidates(Player player, Vector3 position)
        {
            List<MagicSpellDefinition> candidates = new List<MagicSpellDefinition>();
            int biomeRank = GetBiomeRank(Heightmap.FindBiome(position));
            int playerRank = MTMagicPlugin.Current != null ? MTMagicPlugin.Current.CurrentRank : 0;
            int maximum = Mathf.Min(biomeRank, playerRank + 1);
            foreach (MagicSpellDefinition definition in MagicSpellCatalog.All)
            {
                if (definition.LearningSource == MagicLearningSource.Runestone &&
                    (int)definition.RequiredRank <= maximum &&
                    !MagicSpellKnowledge.Knows(player, definition))
                {
                    candidates.Add(definition);
                }
            }

            return candidates;
        }

        /// <summary>
        /// A null spell does nothing. The learned-spell presentation plays only for the local
        /// player, then a chronicle entry is recorded with event id "magic.spell." plus the spell
        /// id and the display-name key as its argument.
        /// </summary>
        internal static void RecordSpellLearned(Player player, MagicSpellDefinition spell, string chronicleKey = "chronicle_spell_learned")
        {
            if (spell == null)
            {
                return;
            }

            if (player == Player.m_localPlayer)
            {
                Execution.CastingPresentation.CastingPresentationView.For(player)?.ReadLearned(spell, 3.5f);
            }

            RecordChronicle(player, "magic.spell." + spell.Id,
                chronicleKey, spell.DisplayNameKey);
        }

        /// <summary>
        /// Records only when both the chronicle registry and the service can be obtained; otherwise
        /// the event is dropped without error.
        /// </summary>
        private static void RecordChronicle(Player player, string eventId,
            string textKey, params string[] arguments)
        {
            if (MTFoundationPlugin.TryGetJournalChronicle(out PRIRONOR.Foundation.Public.Journal.IJournalChronicleRegistry registry) &&
                registry.TryGet(out PRIRONOR.Foundation.Public.Journal.IJournalChronicleService chronicle))
            {
                chronicle.Record(player.GetPlayerID(),
                    eventId, textKey, arguments);
            }
        }

        /// <summary>
        /// Highest spell rank a runestone in this biome can offer; any biome not listed gets 3.
        /// </summary>
        private static int GetBiomeRank(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                case Heightmap.Biome.BlackForest:
                    return 0;
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.Ocean:
                    return 1;
                case Heightmap.Biome.Plains:
                    return 2;
                default:
                    return 3;
            }
        }

        /// <summary>
        /// Snaps x and z to a 4-unit grid and ignores height. Example: (10.3, y, -5) gives 10.3 / 4
        /// = 2.575 → 3 and -5 / 4 = -1.25 → -1, so the key is the prefix plus "3.-1". Invariant
        /// culture keeps the digits and sign the same on every locale.
        /// </summary>
        private static string CreateRuneKey(Vector3 position)
        {
            int x = Mathf.RoundToInt(position.x / 4f);
            int z = Mathf.RoundToInt(position.z / 4f);
            return RuneStonePrefix + x.ToString(CultureInfo.InvariantCulture) + "." + z.ToString(CultureInfo.InvariantCulture);
        }
    }
}
