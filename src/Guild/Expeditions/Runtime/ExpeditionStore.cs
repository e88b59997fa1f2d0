/*
 * Reads and writes one world's expedition repository as a text file in the BepInEx config folder,
 * with a .bak copy left by each save. Load starts from the main file and falls back to the backup
 * when the main file is empty or had rejected lines and the backup yields more contracts. Errors
 * are logged instead of thrown, so Load always returns a repository, which may be empty.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace PRIRONOR.Guild.Expeditions.Runtime
{
    /// File transport for one already-validated world repository. The text validation
    /// lives in ExpeditionRepository; this class only writes exactly what it serialized.
    internal static class ExpeditionStore
    {
        private static string Folder { get { return Path.Combine(Paths.ConfigPath, "PRIRONOR.Guild"); } }
        /// <summary>
        /// The world id is inserted into the file name unchanged.
        /// </summary>
        private static string FileFor(string world) { return Path.Combine(Folder, "expeditions_" + world + ".txt"); }

        internal static ExpeditionRepository Load(string world)
        {
            var repository = new ExpeditionRepository(world);
            string file = FileFor(world), backup = file + ".bak";
            try
            {
                try
                {
                    if (File.Exists(file)) repository.Load(File.ReadAllText(file));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[PRIRONOR.Guild] Expeditions main file could not be read: " + ex.Message);
                    // An unreadable main file is treated as empty, which lets the backup check
                    // below take over.
                    repository = new ExpeditionRepository(world);
                }
                if (repository.Count == 0 || repository.RejectedLines > 0)
                {
                    if (File.Exists(backup))
                    {
                        var recovered = new ExpeditionRepository(world);
                        recovered.Load(File.ReadAllText(backup));
                        // For example, a main file with 3 contracts and one rejected line loses to
                        // a backup with 4, but is kept if the backup also has 3.
                        if (recovered.Count > repository.Count) repository = recovered;
                    }
                }
                if (repository.RejectedLines > 0)
                    Debug.LogWarning("[PRIRONOR.Guild] Expeditions: " + repository.RejectedLines + " damaged contract line(s) skipped.");
            }
            catch (Exception ex)
            { Debug.LogWarning("[PRIRONOR.Guild] Expeditions could not be read: " + ex.Message); }
            return repository;
        }

        internal static void Save(ExpeditionRepository repository)
        {
            if (repository == null) return;
            string file = FileFor(repository.WorldId), tmp = file + ".tmp", backup = file + ".bak";
            try
            {
                Directory.CreateDirectory(Folder);
                // Writing to a temporary file first means an interrupted write leaves the current
                // main file untouched.
                File.WriteAllText(tmp, repository.Serialize());
                // File.Replace swaps the new file in and keeps the previous main file as the
                // backup that Load falls back to.
                if (File.Exists(file)) File.Replace(tmp, file, backup);
                else File.Move(tmp, file);
            }
            catch (Exception ex)
            { Debug.LogWarning("[PRIRONOR.Guild] Expeditions could not be saved: " + ex.Message); }
        }
    }
}
