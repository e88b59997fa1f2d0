/*
 * Validates a blueprint and writes it into a folder without replacing an existing file, reporting
 * the outcome as a reason key. Content is written to a uniquely named temporary file and then
 * moved to the final name, so no partial file appears under the .blueprint name. The finally block
 * deletes the temporary file when any step before the move fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PRIRONOR.Foundation.Public.Construction;

namespace PRIRONOR.Blueprints.Storage
{
    internal static class BlueprintFileStore
    {
        internal static bool TrySave(string folder, string name, List<BlueprintPiece> pieces, string creator, out string reason)
        {
            // Presetting the reason makes an empty safe name or null pieces report
            // "blueprint_invalid". Validate may overwrite it with its own key.
            reason = "blueprint_invalid";
            string safe = BlueprintRules.SafeFileName(name);
            if (safe.Length == 0 || pieces == null || !ConstructionValidationRules.Validate(new BlueprintDefinition(safe, safe, pieces), out reason)) return false;
            string temporary = null;
            try
            {
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, safe + ".blueprint");
                // A .vbuild file with the same name also counts as taken.
                if (File.Exists(path) || File.Exists(Path.Combine(folder, safe + ".vbuild"))) { reason = "blueprint_exists"; return false; }
                temporary = Path.Combine(folder, "." + safe + "." + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream)) writer.Write(BlueprintRules.Write(pieces, safe, BlueprintRules.SafeText(creator)));
                // If the destination appears after the existence check, Move throws IOException,
                // which is reported as a save failure.
                File.Move(temporary, path);
                // Clearing the path marks success, so finally leaves the moved file alone.
                temporary = null;
                reason = "blueprint_saved";
                return true;
            }
            catch (IOException) { reason = "blueprint_save_failed"; return false; }
            catch (UnauthorizedAccessException) { reason = "blueprint_save_failed"; return false; }
            finally { if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }
    }
}
