using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace PRIRONOR.Trade.Models
{
    /// <summary>
    /// Puts the bundled bank model (Models/&lt;name&gt;.obj: its vertices and faces) on a piece prefab in
    /// place of the source visuals, with a box collider fitted to it. Without the model the prefab
    /// keeps its source visuals.
    /// </summary>
    internal static class BankPieceModel
    {
        /// <returns>True only after the model mesh exists on the prefab.</returns>
        internal static bool Apply(GameObject prefab, string modelName, bool excludeOverhangs, ManualLogSource logger)
        {
            if (prefab == null) return false;
            Mesh mesh;
            try
            {
                using (Stream stream = ModuleResources.Open(typeof(BankPieceModel).Assembly, "Models/" + modelName + ".obj"))
                {
                    if (stream == null)
                    {
                        logger?.LogWarning("Bank model " + modelName + " is not bundled; the counter keeps its source visuals.");
                        return false;
                    }
                    mesh = Read(stream, modelName);
                }
            }
            catch (Exception e)
            {
                logger?.LogError("Could not load bank model " + modelName + ": " + e.GetType().Name);
                return false;
            }

            Material[] materials = new Material[0];
            // Source visuals are hidden and solid source colliders switched off; the first material
            // found dresses the model.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (materials.Length == 0) materials = renderer.sharedMaterials;
                renderer.enabled = false;
            }
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                if (!collider.isTrigger) collider.enabled = false;

            var proxy = new GameObject("MT_Trade_Model_" + modelName) { layer = prefab.layer };
            proxy.transform.SetParent(prefab.transform, false);
            proxy.AddComponent<MeshFilter>().sharedMesh = mesh;
            proxy.AddComponent<MeshRenderer>().sharedMaterials = materials;
            BoxCollider box = proxy.AddComponent<BoxCollider>();
            // The bank counter stands on the floor whole, so its collider always spans the full bounds.
            box.center = mesh.bounds.center;
            box.size = Vector3.Max(mesh.bounds.size, new Vector3(0.05f, 0.03f, 0.05f));
            logger?.LogInfo("Bank model " + modelName + " applied (" + mesh.vertexCount + " vertices).");
            return true;
        }

        /// <summary>"v x y z" and "f a b c ..." lines (1-based, "a/t/n" accepted); faces are fanned into triangles.</summary>
        private static Mesh Read(Stream stream, string name)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 4 && parts[0] == "v")
                        vertices.Add(new Vector3(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                    else if (parts.Length >= 4 && parts[0] == "f")
                        for (int i = 3; i < parts.Length; i++)
                        {
                            triangles.Add(Index(parts[1], vertices.Count));
                            triangles.Add(Index(parts[i - 1], vertices.Count));
                            triangles.Add(Index(parts[i], vertices.Count));
                        }
                }
            }
            if (vertices.Count == 0 || triangles.Count == 0) throw new InvalidDataException("Empty model " + name);
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 vertex in vertices) { min = Vector3.Min(min, vertex); max = Vector3.Max(max, vertex); }
            return new Mesh { name = name, indexFormat = vertices.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16, vertices = vertices.ToArray(), triangles = triangles.ToArray(), bounds = new Bounds((min + max) * 0.5f, max - min) };
        }

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static int Index(string face, int count)
        {
            int index = int.Parse(face.Split('/')[0], NumberStyles.Integer, CultureInfo.InvariantCulture);
            // Negative indices count back from the last vertex read so far.
            index = index < 0 ? count + index : index - 1;
            if (index < 0 || index >= count) throw new InvalidDataException("Face index out of range");
            return index;
        }
    }
}
