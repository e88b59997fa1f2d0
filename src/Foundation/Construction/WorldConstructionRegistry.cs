/*
 * Keeps construction catalogs by id and a single construction provider. It lists and loads
 * blueprints from a catalog's embedded resources and local folder, and forwards placement to the
 * current provider. Each registration returns a handle that removes its entry only if that entry
 * is still current, so an older handle cannot remove a newer registration. Loaded blueprints are
 * parsed, centred, remapped and validated before they are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIRONOR.Foundation.Public.Construction;

using UnityEngine;
namespace PRIRONOR.Foundation.Construction
{
    /// <summary>Mod-owned catalog/provider registry. Blueprint providers own physical placement.</summary>
    public sealed class WorldConstructionRegistry : IWorldConstructionService, IWorldConstructionProvider, IDisposable
    {
        /// <summary>
        /// Ordinal comparison makes catalog ids case-sensitive.
        /// </summary>
        private readonly Dictionary<string, ConstructionCatalog> _catalogs =
            new Dictionary<string, ConstructionCatalog>(StringComparer.Ordinal);
        private IWorldConstructionProvider _provider;
        private bool _disposed;

        public bool IsAvailable { get { return !_disposed && _provider != null; } }
        public event Action AvailabilityChanged;

        public IDisposable RegisterProvider(IWorldConstructionProvider provider)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WorldConstructionRegistry));
            // A new provider replaces the current one without disposing it, and the event fires on
            // every registration.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            AvailabilityChanged?.Invoke();
            return new Registration(() =>
            {
                if (ReferenceEquals(_provider, provider)) { _provider = null; AvailabilityChanged?.Invoke(); }
            });
        }

        public IDisposable RegisterCatalog(ConstructionCatalog catalog)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WorldConstructionRegistry));
            if (catalog == null || string.IsNullOrWhiteSpace(catalog.Id)) throw new ArgumentException("Catalog id is required.");
            if (!string.IsNullOrEmpty(catalog.LocalFolder) && !Path.IsPathRooted(catalog.LocalFolder))
                throw new ArgumentException("Catalog local folder must be an absolute module-owned path.");
            // Registering an existing id replaces the earlier catalog.
            _catalogs[catalog.Id] = catalog;
            return new Registration(() =>
            {
                if (_catalogs.TryGetValue(catalog.Id, out var current) && ReferenceEquals(current, catalog)) _catalogs.Remove(catalog.Id);
            });
        }

        public IReadOnlyList<BlueprintDescriptor> GetBlueprints(string catalogId)
        {
            // An unknown catalog, or a disposed registry, yields an empty list.
            if (_disposed || !_catalogs.TryGetValue(catalogId, out var catalog)) return Array.Empty<BlueprintDescriptor>();
            // The sorted set merges ids found in both sources, so a blueprint present as a
            // resource and as a file is listed once, in ordinal order.
            var ids = new SortedSet<string>(StringComparer.Ordinal);
            if (catalog.ResourceAssembly != null)
                foreach (string resource in PRIRONOR.Embedded.EmbeddedResources.Names(catalog.ResourceAssembly))
                    if (resource.StartsWith(catalog.ResourcePrefix, StringComparison.Ordinal) && IsBlueprint(resource))
                        ids.Add(Path.GetFileNameWithoutExtension(resource.Substring(catalog.ResourcePrefix.Length)));
            if (!string.IsNullOrEmpty(catalog.LocalFolder) && Directory.Exists(catalog.LocalFolder))
                foreach (string path in Directory.GetFiles(catalog.LocalFolder))
                    if (IsBlueprint(path)) ids.Add(Path.GetFileNameWithoutExtension(path));
            var result = new List<BlueprintDescriptor>(ids.Count);
            foreach (string id in ids)
                if (TryLoadBlueprint(catalogId, id, out var blueprint, out _))
                    result.Add(new BlueprintDescriptor(id, blueprint.Name, blueprint.Pieces.Count));
            return result.AsReadOnly();
        }

        public bool TryLoadBlueprint(string catalogId, string blueprintId,
            out BlueprintDefinition blueprint, out string reason)
        {
            blueprint = null;
            reason = "blueprint_missing";
            // Ids that BlueprintRules.SafeFileName would alter are rejected, as are empty ids.
            if (_disposed || !_catalogs.TryGetValue(catalogId, out var catalog) || string.IsNullOrEmpty(blueprintId)
                || BlueprintRules.SafeFileName(blueprintId) != blueprintId) return false;
            try
            {
                string text = null;
                bool vbuild = false;
                string[] extensions = { ".blueprint", ".vbuild" };
                // The local folder is searched first, then the assembly, each in the order
                // .blueprint then .vbuild. The first text found wins, and vbuild records whether
                // it came from the second extension.
                for (int index = 0; index < extensions.Length && text == null; index++)
                {
                    string file = blueprintId + extensions[index];
                    string path = string.IsNullOrEmpty(catalog.LocalFolder) ? null : Path.Combine(catalog.LocalFolder, file);
                    if (path != null && File.Exists(path))
                    {
                        // 16777216 bytes is 16 MiB. Larger sources fail with blueprint_too_large
                        // before they are read.
                        if (new FileInfo(path).Length > 16777216L)
                        {
                            reason = "blueprint_too_large";
                            return false;
                        }
                        text = File.ReadAllText(path);
                        vbuild = index == 1;
                    }
                }
                for (int index = 0; index < extensions.Length && text == null && catalog.ResourceAssembly != null; index++)
                    using (var stream = PRIRONOR.Embedded.EmbeddedResources.Open(catalog.ResourceAssembly, catalog.ResourcePrefix + blueprintId + extensions[index]))
                    {
                        if (stream == null) continue;
                        if (stream.Length > 16777216L)
                        {
                            reason = "blueprint_too_large";
                            return false;
                        }
                        using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
                        vbuild = index == 1;
                    }
                if (text == null) return false;
                var pieces = vbuild ? BlueprintRules.ParseVbuild(text) : BlueprintRules.ParseBlueprint(text);
                // .vbuild pieces are centred on all axes, while .blueprint pieces are centred only
                // horizontally.
                if (vbuild) BlueprintRules.Center(pieces); else BlueprintRules.CenterHorizontal(pieces);
                if (catalog.PrefabMapper != null)
                {
                    for (int index = 0; index < pieces.Count; index++)
                    {
                        var piece = pieces[index];
                        piece.PrefabId = catalog.PrefabMapper(piece.PrefabId);
                        pieces[index] = piece;
                    }
                }
                // The full id joins the catalog id and blueprint id with a slash, for example
                // "base" and "hut" give "base/hut".
                blueprint = new BlueprintDefinition(catalog.Id + "/" + blueprintId, blueprintId, pieces);
                // On a validation failure, reason keeps what Validate set and no blueprint is
                // returned.
                if (ConstructionValidationRules.Validate(blueprint, out reason)) return true;
                blueprint = null;
                return false;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is FormatException || ex is ArgumentException)
            {
                // Read, access, format and argument errors all map to blueprint_invalid. Other
                // exception types propagate.
                blueprint = null;
                reason = "blueprint_invalid";
                return false;
            }
        }

        public bool TryPreparePlacement(BlueprintDefinition blueprint, Vector3 origin, float yaw,
            ConstructionPlacementOptions options, out ConstructionPlan plan, out string reason)
        {
            plan = null;
            reason = "construction_unavailable";
            // Reason stays construction_unavailable when no provider is registered. Otherwise the
            // provider sets it.
            return IsAvailable && _provider.TryPreparePlacement(blueprint, origin, yaw, options, out plan, out reason);
        }

        public bool TryQueuePlacement(BlueprintDefinition blueprint, Vector3 origin, float yaw,
            ConstructionPlacementOptions options, Action<ConstructionPlacementResult> completed, out string reason)
        {
            reason = "construction_unavailable";
            if (!IsAvailable) return false;
            // The provider is captured at queue time, so a result arriving after Dispose or after
            // another provider registered is dropped instead of reaching the caller.
            var generation = _provider;
            return generation.TryQueuePlacement(blueprint, origin, yaw, options,
                result => { if (!_disposed && ReferenceEquals(_provider, generation)) completed?.Invoke(result); },
                out reason);
        }

        public void Dispose()
        {
            _disposed = true;
            _provider = null;
            _catalogs.Clear();
            // Outstanding handles stay valid, but their releases find nothing left to remove.
            AvailabilityChanged = null;
        }

        private static bool IsBlueprint(string path)
        {
            return path.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase);
        }

        private sealed class Registration : IDisposable
        {
            private Action _release;
            internal Registration(Action release) { _release = release; }
            public void Dispose()
            {
                // The release is taken and cleared before it runs, so a second Dispose does
                // nothing.
                var release = _release;
                _release = null;
                release?.Invoke();
            }
        }
    }
}
