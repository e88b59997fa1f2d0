/*
 * Resolves blueprint folders under the BepInEx config path and delegates world capture to
 * WorldBlueprintCapture. Saves go through BlueprintFileStore into the folder that matches the
 * target kind. Village blueprints must also contain a hearth piece before anything is written.
 */
using System.Collections.Generic;
using System.IO;
using PRIRONOR.Foundation.Public.Construction;
using UnityEngine;

namespace PRIRONOR.Blueprints.Storage
{
    internal static class BlueprintLibrary
    {
        /// <summary>
        /// The path is rebuilt on each access, and the outpost and village folders are subfolders
        /// of it.
        /// </summary>
        internal static string Folder { get { return Path.Combine(BepInEx.Paths.ConfigPath, "PRIRONOR", "planos"); } }
        internal static string OutpostsFolder { get { return Path.Combine(Folder, "puestos"); } }
        internal static string VillagesFolder { get { return Path.Combine(Folder, "aldeas"); } }

        internal static string GetTargetFolder(BlueprintTargetKind target)
        {
            if (target == BlueprintTargetKind.GuildOutpost) return OutpostsFolder;
            if (target == BlueprintTargetKind.Village) return VillagesFolder;
            // Any other target, including General, uses the root folder.
            return Folder;
        }

        internal static List<BlueprintPiece> Capture(Player player, float radius, float below, float above)
        {
            List<BlueprintPiece> result = new List<BlueprintPiece>();
            // The volume is a cylinder centred on the player and turned to the player's yaw, with
            // trees excluded.
            Capture(new PRIRONOR.Blueprints.Capture.CaptureVolume(player.transform.position, player.transform.eulerAngles.y, PRIRONOR.Blueprints.Capture.CaptureShape.Cylinder, radius, below, above), false, result);
            return result;
        }

        internal static void Capture(PRIRONOR.Blueprints.Capture.CaptureVolume volume, bool includeTrees, List<BlueprintPiece> result) { PRIRONOR.Blueprints.Capture.WorldBlueprintCapture.Capture(volume, includeTrees, result); }

        internal static bool TrySave(string name, List<BlueprintPiece> pieces, string creator, BlueprintTargetKind target, out string reason)
        {
            // The hearth check runs before name and piece validation, so a village without a
            // hearth reports that reason first.
            if (target == BlueprintTargetKind.Village && !BlueprintRules.ContainsHearth(pieces)) { reason = "village_hearth_required"; return false; }
            return BlueprintFileStore.TrySave(GetTargetFolder(target), name, pieces, creator, out reason);
        }
        internal static bool TrySave(string name, List<BlueprintPiece> pieces, string creator, out string reason) { return TrySave(name, pieces, creator, BlueprintTargetKind.General, out reason); }
    }
}
