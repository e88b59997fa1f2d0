/*
 * Adjusts the MagicaCloth colliders held in VisEquipment's private m_clothColliders list, read
 * through a Harmony field ref. AddArms creates one capsule per upper arm and forearm, parented to
 * the bone and pointing at its child bone. Fit grows existing capsules whose parent bone carries
 * mounted vertices, so that most of those vertices fall inside. Both return how many capsules they
 * added or widened, and both return zero when the prefab has no VisEquipment or the list is null.
 */
using System.Collections.Generic;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted.Visual
{
    /// <summary>
    /// Adds a MagicaCloth capsule per arm segment (bone to child bone) to the VisEquipment's
    /// cloth colliders and widens the bone-attached capsules so they enclose the mounted model.
    /// </summary>
    internal static class ClothEnvelope
    {
        private const string ArmName = "MT_ClothArm";
        private const float ArmRadius = 0.05f;
        private static readonly AccessTools.FieldRef<VisEquipment, List<ColliderComponent>> Capsules =
            AccessTools.FieldRefAccess<VisEquipment, List<ColliderComponent>>("m_clothColliders");

        private static readonly string[][] Arms =
        {
            new[] { "LeftArm", "LeftForeArm" },
            new[] { "LeftForeArm", "LeftHand" },
            new[] { "RightArm", "RightForeArm" },
            new[] { "RightForeArm", "RightHand" },
        };

        internal static int AddArms(GameObject prefab, Transform[] bones)
        {
            VisEquipment equipment = prefab != null ? prefab.GetComponent<VisEquipment>() : null;
            List<ColliderComponent> capsules = equipment != null ? Capsules(equipment) : null;
            if (capsules == null || bones == null) return 0;
            int count = 0;
            foreach (string[] pair in Arms)
            {
                Transform bone = Find(bones, pair[0]), tip = Find(bones, pair[1]);
                // A segment is skipped unless the tip is the bone's direct child; an existing
                // MT_ClothArm child makes repeated calls add nothing.
                if (bone == null || tip == null || tip.parent != bone || bone.Find(ArmName) != null) continue;
                Vector3 local = tip.localPosition;
                // The capsule axis is the tip's largest local component, with ties going to x,
                // then y; e.g. tip (0.02, -0.25, 0.01) gives axis y, length 0.25, reversed.
                int axis = Mathf.Abs(local.x) >= Mathf.Abs(local.y) && Mathf.Abs(local.x) >= Mathf.Abs(local.z) ? 0
                    : Mathf.Abs(local.y) >= Mathf.Abs(local.z) ? 1 : 2;
                float length = Mathf.Abs(local[axis]);
                if (length < 0.0001f) continue;
                var arm = new GameObject(ArmName) { layer = bone.gameObject.layer };
                arm.transform.SetParent(bone, false);
                var cylinder = arm.AddComponent<MagicaCapsuleCollider>();
                cylinder.direction = (MagicaCapsuleCollider.Direction)axis;
                cylinder.reverseDirection = local[axis] < 0f;
                // Not centred and with a zero centre, so the capsule starts at the bone origin and
                // runs its full length toward the tip.
                cylinder.alignedOnCenter = false;
                cylinder.center = Vector3.zero;
                // The radius is divided by the arm's world scale, so the world radius stays about
                // 0.05.
                float size = ArmRadius / Mathf.Max(0.0001f, arm.transform.lossyScale.x);
                cylinder.SetSize(size, size, length);
                capsules.Add(cylinder);
                count++;
            }
            return count;
        }

        private static Transform Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && OrstedSkin.CleanBoneName(bones[i].name) == name) return bones[i];
            return null;
        }

        internal static int Fit(GameObject prefab, IList<SkinnedMeshRenderer> meshes)
        {
            VisEquipment equipment = prefab != null ? prefab.GetComponent<VisEquipment>() : null;
            List<ColliderComponent> capsules = equipment != null ? Capsules(equipment) : null;
            if (capsules == null || meshes == null || meshes.Count == 0) return 0;
            Dictionary<Transform, List<Vector3>> points = PointsByBone(meshes);
            int count = 0;
            var distances = new List<float>(512);
            // Capsules with no mounted vertices on their parent bone are skipped and keep their
            // size.
            foreach (ColliderComponent item in capsules)
            {
                var capsule = item as MagicaCapsuleCollider;
                List<Vector3> own;
                if (capsule == null || capsule.transform.parent == null
                    || !points.TryGetValue(capsule.transform.parent, out own)) continue;
                Segment(capsule, out Vector3 a, out Vector3 b, out float scale);
                if (scale <= 0f) continue;
                distances.Clear();
                // Distances are divided by the capsule scale so they compare against GetSize's
                // unscaled radius.
                for (int i = 0; i < own.Count; i++) distances.Add(DistanceToSegment(own[i], a, b) / scale);
                Vector3 size = capsule.GetSize();
                float oldRadius = Mathf.Max(size.x, size.y);
                float radius = ClothEnvelopeRules.Radius(distances, oldRadius);
                // Capsules only grow; x and y are scaled by the same ratio, so the radius grows
                // while the length in z is kept.
                if (radius <= oldRadius) continue;
                float ratio = radius / oldRadius;
                capsule.SetSize(size.x * ratio, size.y * ratio, size.z);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Groups every mounted vertex by its heaviest bone, in world space: the bind pose moves it
        /// from mesh space into that bone's space, and the bone's current localToWorld places it in
        /// the world.
        /// </summary>
        private static Dictionary<Transform, List<Vector3>> PointsByBone(IList<SkinnedMeshRenderer> meshes)
        {
            var result = new Dictionary<Transform, List<Vector3>>();
            foreach (SkinnedMeshRenderer renderer in meshes)
            {
                Mesh mesh = renderer != null ? renderer.sharedMesh : null;
                if (mesh == null || renderer.bones == null) continue;
                Vector3[] vertices = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4[] poses = mesh.bindposes;
                if (weights.Length != vertices.Length) continue;
                for (int i = 0; i < vertices.Length; i++)
                {
                    int index = Main(weights[i]);
                    // Vertices whose main bone index has no bone or bind pose are dropped.
                    if (index < 0 || index >= renderer.bones.Length || index >= poses.Length
                        || renderer.bones[index] == null) continue;
                    Transform bone = renderer.bones[index];
                    List<Vector3> own;
                    if (!result.TryGetValue(bone, out own)) result[bone] = own = new List<Vector3>();
                    own.Add(bone.localToWorldMatrix.MultiplyPoint3x4(poses[index].MultiplyPoint3x4(vertices[i])));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the bone index with the largest weight; on ties the earlier slot wins.
        /// </summary>
        private static int Main(BoneWeight w)
        {
            int best = w.boneIndex0; float value = w.weight0;
            if (w.weight1 > value) { best = w.boneIndex1; value = w.weight1; }
            if (w.weight2 > value) { best = w.boneIndex2; value = w.weight2; }
            if (w.weight3 > value) best = w.boneIndex3;
            return best;
        }

        /// <summary>
        /// World endpoints of the capsule: a centred capsule extends half the scaled length each
        /// way, otherwise the segment runs from the centre along the direction for the full length.
        /// </summary>
        private static void Segment(MagicaCapsuleCollider capsule, out Vector3 a, out Vector3 b, out float scale)
        {
            Transform t = capsule.transform;
            scale = capsule.GetScale();
            Vector3 center = t.TransformPoint(capsule.center);
            Vector3 direction = t.TransformDirection(capsule.GetLocalDir()).normalized;
            float length = capsule.GetSize().z * scale;
            if (capsule.alignedOnCenter)
            {
                a = center - direction * (length * 0.5f);
                b = center + direction * (length * 0.5f);
            }
            else
            {
                a = center;
                b = center + direction * length;
            }
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 segment = b - a;
            float length = segment.sqrMagnitude;
            // The projection is clamped to the segment; a degenerate segment measures the distance
            // to a.
            float t = length > 0.00000001f ? Mathf.Clamp01(Vector3.Dot(p - a, segment) / length) : 0f;
            return (p - (a + segment * t)).magnitude;
        }
    }

    /// <summary>
    /// Picks a radius covering about 85 percent of the vertex distances plus a 0.015 margin, never
    /// shrinking and never above twice the old radius.
    /// </summary>
    public static class ClothEnvelopeRules
    {
        public const float Cover = 0.85f;
        public const float Margin = 0.015f;
        public const float Cap = 2f;
        public const int MinimumPoints = 12;

        public static float Radius(List<float> distances, float oldRadius)
        {
            // Fewer than 12 points, or a non-positive old radius, leave the radius unchanged.
            if (distances == null || distances.Count < MinimumPoints || oldRadius <= 0f) return oldRadius;
            var ordered = new List<float>(distances);
            ordered.Sort();
            // Example: 20 sorted distances give index (int)(19 × 0.85) = 16; with an old radius of
            // 0.05 and 0.13 required, the result is capped at 0.1.
            float required = ordered[(int)((ordered.Count - 1) * Cover)] + Margin;
            if (required <= oldRadius) return oldRadius;
            return required <= oldRadius * Cap ? required : oldRadius * Cap;
        }
    }
}
