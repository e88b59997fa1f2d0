/*
 * Tries to build a village from author blueprints stored in a config folder, using Foundation's
 * world construction service. It registers the folder as a catalogue for the length of the call.
 * It starts at a seeded plan index for the cell and walks the plans in a ring, skipping any that
 * fail to load, prepare or fit the site. The first plan that prepares decides the outcome: it
 * returns true if queueing succeeds, and false otherwise without trying further plans. A false
 * result makes the spawner build its own layout instead.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Construction;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    internal static class VillageCustomPlacement
    {
        private const string Catalog = "mt.villages.author";

        internal static bool TryQueue(Vector3 site, Quaternion rotation, long worldId,
                                      int cellX, int cellZ,
                                      Func<bool> canContinue, ManualLogSource log)
        {
            if (!MTFoundationPlugin.TryGetWorldConstruction(out IWorldConstructionService construction)
                || !construction.IsAvailable) return false;
            // Plans are looked up under the BepInEx config path; if the folder is absent, the
            // caller falls back to its own layout.
            var directory = Path.Combine(Paths.ConfigPath, "PRIRONOR", "planos", "aldeas");
            if (!Directory.Exists(directory)) return false;
            try
            {
                // The catalogue registration is disposed when this call ends, including after a
                // plan has been queued.
                using (var registration = construction.RegisterCatalog(
                    new ConstructionCatalog(Catalog, null, string.Empty, directory, null)))
                {
                    var descriptors = construction.GetBlueprints(Catalog);
                    // Example: with 3 plans and a start of 2, plans are tried in the order 2, 0,
                    // 1.
                    var first = VillageBlueprintRules.SelectionStart(worldId, cellX, cellZ,
                                                                     descriptors.Count);
                    for (var offset = 0; offset < descriptors.Count; offset++)
                    {
                        var descriptor = descriptors[(first + offset) % descriptors.Count];
                        if (!construction.TryLoadBlueprint(Catalog, descriptor.Id,
                            out BlueprintDefinition blueprint, out string reason)
                            || !VillageBlueprintRules.TryPrepare(blueprint, out BlueprintDefinition prepared,
                                out reason))
                        {
                            log?.LogWarning($"Village author plan '{descriptor.Id}' rejected: {reason}");
                            continue;
                        }
                        // The operation id is built from the cell's global key, giving each cell
                        // its own id; CreatorId 0 is the value the spawner treats as not
                        // player-made.
                        var options = new ConstructionPlacementOptions
                        {
                            OperationId = VillageCellRules.GlobalKey(cellX, cellZ) + "_author",
                            AutoFoundation = true,
                            PreserveRelativeHeight = true,
                            CreatorId = 0L,
                            OpenEntrances = true,
                            CanContinue = canContinue
                        };
                        // Preparation runs first and its plan is discarded; a failure moves on to
                        // the next plan without queueing anything.
                        if (!construction.TryPreparePlacement(prepared, site,
                            rotation.eulerAngles.y, options, out ConstructionPlan _,
                            out reason))
                        {
                            log?.LogWarning($"Village author plan '{descriptor.Id}' rejected: {reason}");
                            continue;
                        }
                        if (construction.TryQueuePlacement(prepared, site,
                            rotation.eulerAngles.y, options,
                            result =>
                            {
                                // The completion callback only logs, because the spawner has
                                // already set the cell's keys once queueing succeeded.
                                if (!result.Success)
                                    log?.LogWarning("Village author construction stopped; existing pieces and receipts retained, cell reserved: " + result.Reason);
                                else log?.LogInfo($"Village author plan completed: {descriptor.Id}");
                            }, out reason)) return true;
                        // A plan that prepared but could not be queued ends the search instead of
                        // trying the next plan.
                        log?.LogWarning($"Village author plan '{descriptor.Id}' could not start: {reason}");
                        return false;
                    }
                    // When plans exist but all are rejected, only the per-plan warnings are
                    // logged.
                    if (descriptors.Count == 0)
                        log?.LogWarning("Village author folder has no readable valid blueprints; original layout retained.");
                }
            }
            catch (Exception error) when (error is IOException
                || error is UnauthorizedAccessException || error is ArgumentException)
            {
                log?.LogWarning("Village author library unavailable; original layout retained: " + error.Message);
            }
            return false;
        }
    }
}
