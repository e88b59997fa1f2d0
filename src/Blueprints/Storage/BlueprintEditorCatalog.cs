/*
 * Registers seven construction catalogs with the world construction service and keeps the lease
 * each registration returns. Four catalogs read local folders and three read embedded resource
 * prefixes in this assembly. Read flattens every catalog's blueprint descriptors into Entry rows
 * tagged with catalog id and source key. Dispose releases the leases in reverse order of
 * registration.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Construction;

namespace PRIRONOR.Blueprints.Storage
{
    internal sealed class BlueprintEditorCatalog : IDisposable
    {
        private readonly IWorldConstructionService _service;
        private readonly List<IDisposable> _leases = new List<IDisposable>();
        private readonly List<string> _ids = new List<string>();
        private readonly List<string> _sources = new List<string>();

        internal BlueprintEditorCatalog(IWorldConstructionService service) { _service = service; Register("local", "source_local", null, BlueprintLibrary.Folder); Register("outposts", "source_local_guild", null, BlueprintLibrary.OutpostsFolder); Register("villages_local", "source_local_village", null, BlueprintLibrary.VillagesFolder); Register("circles", "source_local_circle", null, System.IO.Path.Combine(BlueprintLibrary.Folder, "circulos")); Register("guild", "source_guild", "GuildBlueprints/", null); Register("villages", "source_village", "VillageBlueprints/", null); Register("teleport", "source_circle", "CircleBlueprints/", null); }
        /// <summary>
        /// Catalog ids get a "builder." prefix, and the assembly is passed only when a resource
        /// prefix is given. _ids and _sources are appended together so Read can index them in
        /// parallel.
        /// </summary>
        private void Register(string id, string source, string prefix, string folder) { string catalog = "builder." + id; _leases.Add(_service.RegisterCatalog(new ConstructionCatalog(catalog, prefix == null ? null : typeof(BlueprintEditorCatalog).Assembly, prefix, folder, MapPrefab))); _ids.Add(catalog); _sources.Add(source); }
        /// <summary>
        /// A label joins the name and piece count with a middle dot, for example "Tower · 42".
        /// </summary>
        internal List<Entry> Read() { List<Entry> entries = new List<Entry>(); for (int c = 0; c < _ids.Count; c++) { IReadOnlyList<BlueprintDescriptor> descriptors = _service.GetBlueprints(_ids[c]); for (int i = 0; i < descriptors.Count; i++) entries.Add(new Entry { Catalog = _ids[c], Source = _sources[c], Id = descriptors[i].Id, Count = descriptors[i].PieceCount, Label = descriptors[i].Name + " · " + descriptors[i].PieceCount.ToString() }); } return entries; }
        /// <summary>
        /// Exactly two prefab ids are rewritten to other names, and every other id passes through
        /// unchanged.
        /// </summary>
        private static string MapPrefab(string id) { if (id == "MT_EstandarteGuardia") return "MT_Guild_Outpost_Banner_v2"; if (id == "MT_TablonGremio") return "MT_Guild_Mission_Board_v2"; return id; }
        public void Dispose() { for (int i = _leases.Count - 1; i >= 0; i--) _leases[i].Dispose(); _leases.Clear(); }
        internal sealed class Entry { internal string Catalog; internal string Source; internal string Id; internal string Label; internal int Count; }
    }
}
