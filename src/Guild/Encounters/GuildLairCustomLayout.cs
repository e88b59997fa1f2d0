/*
 * Picks a bandit lair layout per kind: the first matching blueprint file under the config planos
 * folders, turned into pieces around a hearth, or the coded layout from GuildLairRules when none
 * loads. Load searches files, Parse converts them, and Layout caches the outcome per kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using PRIRONOR.Foundation.Public.Construction;
using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Guild.Encounters
{
    /// <summary>Loads an owner-authored bandit layout from config/PRIRONOR/planos, or falls back to the coded one.</summary>
    internal static class GuildLairCustomLayout
    {
        static readonly System.Collections.Generic.Dictionary<GuildLairKind, System.Collections.Generic.List<GuildLairPiece>> Cache
            = new System.Collections.Generic.Dictionary<GuildLairKind, System.Collections.Generic.List<GuildLairPiece>>();
        static readonly string[] CampNames = { "guarida", "campamento_bandido" };
        static readonly string[] FortNames = { "fortaleza_bandida" };

        internal static System.Collections.Generic.List<GuildLairPiece> Layout(GuildLairKind kind)
        {
            System.Collections.Generic.List<GuildLairPiece> cached;
            // Null is cached too, so the folders are searched at most once per kind; the fallback
            // is then rebuilt on every call.
            if (!Cache.TryGetValue(kind, out cached)) { cached = Load(kind); Cache[kind] = cached; }
            return cached ?? GuildLairRules.Layout(kind);
        }

        private static System.Collections.Generic.List<GuildLairPiece> Load(GuildLairKind kind)
        {
            string root = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PRIRONOR", "planos");
            // The puestos subfolder is searched first, so a match there wins over one in the root.
            string[] directories = { System.IO.Path.Combine(root, "puestos"), root };
            string[] names = kind == GuildLairKind.Fort ? FortNames : CampNames;
            foreach (string dir in directories)
            {
                if (!System.IO.Directory.Exists(dir)) continue;
                string[] files = System.IO.Directory.GetFiles(dir, "*.blueprint");
                // Sorting makes the pick deterministic: campamento_bandido_2.blueprint comes
                // before guarida.blueprint.
                System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
                foreach (string path in files)
                {
                    string file = System.IO.Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                    bool matches = false;
                    // Prefix match on the lower-cased file name, so Guarida_Norte matches guarida.
                    for (int i = 0; i < names.Length; i++) matches |= file.StartsWith(names[i], StringComparison.Ordinal);
                    if (!matches) continue;
                    // A file that fails to read or parse is logged and the next one is tried, as
                    // is a file with no pieces.
                    try
                    {
                        System.Collections.Generic.List<GuildLairPiece> parsed = Parse(System.IO.File.ReadAllLines(path), kind);
                        if (parsed.Count == 0) continue;
                        UnityEngine.Debug.Log("[PRIRONOR.Guild] Bandit lair (" + kind + ") uses plano "
                            + System.IO.Path.GetFileName(path) + " (" + parsed.Count + " pieces).");
                        return parsed;
                    }
                    catch (Exception ex) { UnityEngine.Debug.LogWarning("[PRIRONOR.Guild] Could not read plano " + path + ": " + ex.Message); }
                }
            }
            return null;
        }

        private static System.Collections.Generic.List<GuildLairPiece> Parse(string[] lines, GuildLairKind kind)
        {
            System.Collections.Generic.List<BlueprintPiece> all = BlueprintRules.ParseBlueprint(string.Join("\n", lines));
            System.Collections.Generic.List<GuildLairPiece> result = new System.Collections.Generic.List<GuildLairPiece>(all.Count + 1);
            if (all.Count == 0) return result;
            UnityEngine.Vector2 origin = UnityEngine.Vector2.zero;
            // The first fire pit, bonfire or hearth is the origin, else the mean position; with a
            // fire_pit at (100, 50), a piece at (104, 47) gets X 4, Z -3.
            int fireplace = all.FindIndex(p => p.PrefabId == "fire_pit" || p.PrefabId == "bonfire" || p.PrefabId == "hearth");
            if (fireplace >= 0) origin = new UnityEngine.Vector2(all[fireplace].Px, all[fireplace].Pz);
            else { for (int i = 0; i < all.Count; i++) origin += new UnityEngine.Vector2(all[i].Px, all[i].Pz); origin /= all.Count; }
            // Heights become offsets above the detected ground floor.
            float floor = BlueprintRules.DetectGroundFloorY(all);
            string banner = (kind == GuildLairKind.Fort ? GuildLairRules.FortBanner : GuildLairRules.CampBanner);
            bool hasBanner = false;
            for (int i = 0; i < all.Count; i++)
            {
                BlueprintPiece p = all[i];
                UnityEngine.GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(p.PrefabId);
                // Door pieces are dropped; ids the prefab manager does not know are kept.
                if (prefab != null && prefab.GetComponent<Door>() != null) continue;
                hasBanner |= p.PrefabId == banner;
                UnityEngine.Quaternion rotation = new UnityEngine.Quaternion(p.Rx, p.Ry, p.Rz, p.Rw);
                // Yaw comes from the rotation's euler y, but the full quaternion and scale are
                // copied too, and the spawner places pieces with those.
                result.Add(new GuildLairPiece(p.PrefabId, p.Px - origin.x, p.Pz - origin.y, rotation.eulerAngles.y)
                {
                    Y = p.Py - floor, Rx = p.Rx, Ry = p.Ry, Rz = p.Rz, Rw = p.Rw, Sx = p.Sx, Sy = p.Sy, Sz = p.Sz
                });
            }
            // A plano without the kind's banner gets one at X 0, Z 6.5, facing 180.
            if (!hasBanner) result.Add(new GuildLairPiece(banner, 0f, 6.5f, 180f));

            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            // The bounds take only stake walls and wood fences.
            for (int i = 0; i < result.Count; i++) if (result[i].Prefab == "stake_wall" || result[i].Prefab == "wood_fence")
            { minX = UnityEngine.Mathf.Min(minX, result[i].X); maxX = UnityEngine.Mathf.Max(maxX, result[i].X);
              minZ = UnityEngine.Mathf.Min(minZ, result[i].Z); maxZ = UnityEngine.Mathf.Max(maxZ, result[i].Z); }
            // Openings are cut only when the walls span at least 8 units on both axes; with no
            // walls the spans stay negative and nothing is removed.
            if (maxX - minX >= 8 && maxZ - minZ >= 8)
                result.RemoveAll(p => (p.Prefab == "stake_wall" || p.Prefab == "wood_fence")
                    && SiteEntranceRules.AtPerimeterOpening(p.X, p.Z, minX, maxX, minZ, maxZ));
            return result;
        }
    }
}
