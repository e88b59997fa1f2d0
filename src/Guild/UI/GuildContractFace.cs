/*
 * Turns one guild mission, with its objective text, points, chip tone and progress, into the
 * strings, icon and numbers the board draws for a contract. Everything is computed once in the
 * constructor and kept read-only. The static helpers map a mission type to an icon, a contract
 * state to a chip tone, and a tone to the shared palette's fill and rim colors. A caller can get a
 * tone from ToneOf, pass it to the constructor, and later color the chip with ChipColors.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    /// <summary>
    /// What the board shows of a mission: the reusable texts a contract is
    /// made of.
    /// </summary>
    internal sealed class GuildContractFace
    {
        /// <summary>
        /// Indexed by rank 0 to 6. Both rank lookups below clamp into that range first, so a rank
        /// of 9 reads "S" and a rank of -1 reads "F".
        /// </summary>
        static readonly string[] RankLetters = { "F", "E", "D", "C", "B", "A", "S" };

        internal readonly string ShortTitle;
        internal readonly string KindText;
        internal readonly string KindLine;
        internal readonly string ZoneText;
        internal readonly string GoldText;
        internal readonly string PointsText;
        /// <summary>The state as the board names it.</summary>
        internal readonly string ChipText;
        internal readonly string PaperDetail;
        internal readonly string[] Steps = new string[3];
        internal readonly CommonUiIcon KindIcon;
        internal readonly int MinimumRank;
        internal readonly int StepsDone;
        internal readonly GuildChipTone Tone;

        internal GuildContractFace(GuildMissionDefinition mission, string objectiveText,
                                   int points, GuildChipTone tone, int progress)
        {
            var ci = CultureInfo.InvariantCulture;
            string typeKey = mission.Type.ToString();
            ShortTitle = string.Format(ci, GuildUiText.Get("guild_face_short"), objectiveText, mission.ObjectiveCount);
            KindText = GuildUiText.Get("guild_face_type_" + typeKey);
            KindIcon = IconOf(mission.Type);
            MinimumRank = Mathf.Clamp(mission.MinimumRank, 0, 6);
            KindLine = string.Format(ci, GuildUiText.Get("guild_face_kind_line"), KindText,
                RankLetters[MinimumRank], RankLetters[Mathf.Clamp(mission.MaximumRank, 0, 6)]);
            // The destination biome wins when it has text. Otherwise the first local biome is
            // used, and with neither the key is just the "guild_biome_" prefix.
            string zone = !string.IsNullOrWhiteSpace(mission.DestinationBiome)
                ? mission.DestinationBiome
                : mission.LocalBiomes.Length != 0 ? mission.LocalBiomes[0] : string.Empty;
            ZoneText = GuildUiText.Get("guild_biome_" + zone);
            GoldText = mission.Reward.ToString(ci);
            PointsText = string.Format(ci, GuildUiText.Get("guild_bounty_points"), points);
            Tone = tone;
            // The key is built from the tone's name in lower case, so Ready looks up
            // "guild_face_chip_ready".
            ChipText = GuildUiText.Get("guild_face_chip_" + tone.ToString().ToLowerInvariant());
            // Gather and Delivery contracts get a bring-back second step, and every other type
            // gets a return step.
            bool bring = mission.Type == GuildMissionType.Gather || mission.Type == GuildMissionType.Delivery;
            Steps[0] = string.Format(ci, GuildUiText.Get("guild_face_step_" + typeKey),
                mission.ObjectiveCount, objectiveText);
            Steps[1] = GuildUiText.Get(bring ? "guild_face_step_bring" : "guild_face_step_return");
            Steps[2] = GuildUiText.Get("guild_face_step_claim");
            // Ready marks the first two of the three steps as done; any other tone marks none.
            StepsDone = tone == GuildChipTone.Ready ? 2 : 0;
            // An Available contract shows its reward through the gold format. Any other tone shows
            // progress against the objective count, so a progress of 3 with a count of 10 gives "3
            // / 10".
            PaperDetail = tone == GuildChipTone.Available
                ? string.Format(ci, GuildUiText.Get("guild_bounty_gold"), mission.Reward)
                : progress.ToString(ci) + " / " + mission.ObjectiveCount.ToString(ci);
        }

        static CommonUiIcon IconOf(GuildMissionType type)
        {
            switch (type)
            {
                case GuildMissionType.Hunt: return CommonUiIcon.Fight;
                case GuildMissionType.Gather: return CommonUiIcon.Backpack;
                case GuildMissionType.Delivery: return CommonUiIcon.Trade;
                case GuildMissionType.Exploration: return CommonUiIcon.Location;
                case GuildMissionType.Defense: return CommonUiIcon.Guard;
                // Any type without its own case falls back to the Follow icon.
                default: return CommonUiIcon.Follow;
            }
        }

        /// <summary>The board's chip color for each mission state.</summary>
        internal static GuildChipTone ToneOf(GuildMissionContractState state)
        {
            if (state == GuildMissionContractState.ObjectiveComplete)
            {
                return GuildChipTone.Ready;
            }
            // Every state other than ObjectiveComplete and InProgress maps to Accepted, so this
            // method never yields Available.
            return state == GuildMissionContractState.InProgress
                ? GuildChipTone.Progress
                : GuildChipTone.Accepted;
        }

        /// <summary>A chip's two shared-theme colors.</summary>
        internal static void ChipColors(GuildChipTone tone, out Color fill, out Color rim)
        {
            switch (tone)
            {
                case GuildChipTone.Available:
                    fill = ParchmentPalette.ChipGreen; rim = ParchmentPalette.ChipGreenRim; return;
                case GuildChipTone.Ready:
                    fill = ParchmentPalette.ChipGold; rim = ParchmentPalette.ChipGoldRim; return;
                case GuildChipTone.Progress:
                    fill = ParchmentPalette.ChipRed; rim = ParchmentPalette.ChipRedRim; return;
                // Accepted, and any tone without its own case, uses the grey pair.
                default:
                    fill = ParchmentPalette.ChipGrey; rim = ParchmentPalette.ChipGreyRim; return;
            }
        }
    }
}
