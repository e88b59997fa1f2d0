/*
 * Pushes skinned vertices inward along their normals when they are weighted to the torso and
 * shoulder bones and face backward or upward. Apply edits the given mesh in place, writes the
 * vertices back, recalculates bounds and returns how many vertices moved.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Visual
{
    /// <summary>
    /// Sinks Orsted's model geometry over the torso and shoulders into the body along its normals.
    /// Local depth is divided by the body's display scale so the sink stays 3 cm in world space.
    /// </summary>
    internal static class CapeSink
    {
        private const float Depth = 0.03f;
        private const float FacingBack = 0.15f;
        private const float FacingUp = 0.55f;

        private static readonly HashSet<string> Bones = new HashSet<string>
        {
            "Spine2",
            "Neck",
            "LeftShoulder",
            "RightShoulder",
            "LeftArm",
            "RightArm",
        };

        internal static int Apply(Mesh mesh, Transform[] bones, Vector3 forward, Vector3 up, float scale)
        {
            if (mesh == null || bones == null) return 0;

            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            BoneWeight[] weights = mesh.boneWeights;
            // Returns zero without touching the mesh when the normals or bone weights do not line
            // up one per vertex.
            if (normals.Length != vertices.Length || weights.Length != vertices.Length) return 0;

            // Flags each bone slot whose cleaned name is in Bones, so the per-vertex checks are
            // array lookups.
            bool[] marked = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                marked[i] = bones[i] != null && Bones.Contains(OrstedSkin.CleanBoneName(bones[i].name));
            }

            // Example: a scale of 1.5 gives 0.02 local units, so a vertex half weighted to marked
            // bones moves 0.01.
            float depth = Depth / Mathf.Max(0.0001f, scale);
            int moved = 0;
            for (int i = 0; i < vertices.Length; i++)
            {
                float weight = Weight(weights[i], marked);
                if (weight <= 0f) continue;

                Vector3 normal = normals[i];
                // forward and up must be in the mesh's local space; a normal passes if its dot
                // with backward exceeds 0.15 or its dot with up exceeds 0.55.
                if (!(Vector3.Dot(normal, -forward) > FacingBack || Vector3.Dot(normal, up) > FacingUp))
                {
                    continue;
                }

                vertices[i] -= normal * (depth * weight);
                moved++;
            }

            mesh.vertices = vertices;
            mesh.RecalculateBounds();
            return moved;
        }

        private static float Weight(BoneWeight w, bool[] marked)
        {
            float total = 0f;
            if (Is(w.boneIndex0, marked)) total += w.weight0;
            if (Is(w.boneIndex1, marked)) total += w.weight1;
            if (Is(w.boneIndex2, marked)) total += w.weight2;
            if (Is(w.boneIndex3, marked)) total += w.weight3;
            return Mathf.Clamp01(total);
        }

        private static bool Is(int i, bool[] marked) { return i >= 0 && i < marked.Length && marked[i]; }
    }
}
