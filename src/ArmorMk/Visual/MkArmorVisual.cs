/*
 * Covers a player's outfit with armor meshes that are rebuilt to fit the player's own skeleton.
 * This happens while MkEquipment reports a variant. Bind stores the player and calls
 * RefreshEquipment, which first clears any earlier state. It then enlarges the "Visual" transform,
 * makes the animator always animate, builds one skinned mesh per part and hides the other
 * renderers. Update checks again every half second. Clear undoes each of these changes, and
 * ReleaseAll calls it on every live instance. Build fits rig joints to the body's bind pose and
 * rewrites the vertices and weights against the body's bones.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Equipment;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.ArmorMk.Visual
{
    internal sealed class MkArmorVisual : MonoBehaviour
    {
        /// <summary>
        /// Holds each instance from Awake until OnDestroy, so ReleaseAll can reach all of them.
        /// </summary>
        private static readonly List<MkArmorVisual> Instances = new List<MkArmorVisual>();
        /// <summary>
        /// These refs read the private held-item instances, so HideOutfit can leave weapons and
        /// tools visible.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftHand = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightHand = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private readonly List<GameObject> _parts = new List<GameObject>();
        private readonly List<Mesh> _meshes = new List<Mesh>();
        /// <summary>
        /// Holds only the renderers this component turned off, so Clear turns back on those and no
        /// others.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// Reused buffer for HideOutfit's renderer scan. It is emptied after each pass.
        /// </summary>
        private readonly List<Renderer> _scan = new List<Renderer>();
        private float _nextHide;
        private Player _player;
        private MkVariant _variant;
        private Transform _visual;
        private Vector3 _originalScale;
        private Animator _animator;
        private AnimatorCullingMode _originalCulling;
        private MkArmorAmbient _ambient;

        private void Awake()
        {
            Instances.Add(this);
        }

        internal static void ReleaseAll()
        {
            for (int i = 0; i < Instances.Count; ++i)
                if (Instances[i] != null)
                    Instances[i].Clear();
        }

        internal void Bind(Player player)
        {
            _player = player;
            RefreshEquipment();
        }

        internal void RefreshEquipment()
        {
            MkVariant variant = MkEquipment.Variant(_player);
            // The result is compared before clearing. A null variant equal to a null _variant also
            // returns here, so repeated calls without armor do nothing.
            if (variant == _variant) return;
            // This must be read before Clear, which resets _variant to null.
            bool hadArmor = _variant != null;
            Clear();

            bool feedback = _player != null && _player == Player.m_localPlayer;
            if (variant == null || _player == null || _player.IsDead())
            {
                // The removal flash plays only for the local player when armor came off a living
                // character.
                if (hadArmor && feedback && _player != null && !_player.IsDead())
                    MkArmorEffects.Flash(_player, false);
                return;
            }

            VisEquipment visual = _player.GetVisEquipment();
            SkinnedMeshRenderer body = visual != null ? visual.m_bodyModel : null;
            _animator = _player.GetComponentInChildren<Animator>();
            // With no animator, body mesh or bone array, _variant stays null. Update then stays
            // idle until RefreshEquipment is called again.
            if (_animator == null || body == null || body.sharedMesh == null || body.bones == null)
            {
                _animator = null;
                return;
            }

            _variant = variant;
            _ambient = _player.GetComponent<MkArmorAmbient>();
            if (_ambient == null) _ambient = _player.gameObject.AddComponent<MkArmorAmbient>();
            _ambient.SetActive(true);
            _originalCulling = _animator.cullingMode;
            // AlwaysAnimate keeps the bones moving when the renderers are culled. The old mode is
            // restored in Clear.
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _visual = _player.transform.Find("Visual");
            if (_visual != null)
            {
                _originalScale = _visual.localScale;
                // Example: Size 1.2 with a multiplier of 1.5 scales by 1.8. Size 2 with a
                // multiplier of 2 would give 4, which is clamped to 3.
                _visual.localScale = _originalScale * Mathf.Clamp(ArmorMkConfig.Size.Value * variant.SizeMultiplier, 0.5f, 3f);
            }
            for (int i = 0; i < MkStaticModel.Parts.Length; ++i)
                Build(MkStaticModel.Parts[i], body);
            HideOutfit();
            if (feedback) MkArmorEffects.Flash(_player, true);
        }

        private void HideOutfit()
        {
            VisEquipment visual = _player.GetVisEquipment();
            GameObject left = visual != null ? LeftHand(visual) : null;
            GameObject right = visual != null ? RightHand(visual) : null;
            // The true argument includes inactive children, so their renderers are hidden too if
            // they are enabled.
            _player.GetComponentsInChildren(true, _scan);
            for (int i = 0; i < _scan.Count; ++i)
            {
                Renderer renderer = _scan[i];
                // Only mesh and skinned mesh renderers are hidden. Renderers that are already off
                // are skipped so Clear won't turn them on.
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) continue;
                if (!renderer.enabled) continue;
                // The built parts carry the "MT_" prefix and MkRetargetMarker, so they are never
                // hidden.
                if (renderer.name.StartsWith("MT_") || renderer.GetComponentInParent<MkRetargetMarker>() != null) continue;
                Transform transform = renderer.transform;
                if (left != null && transform.IsChildOf(left.transform)) continue;
                if (right != null && transform.IsChildOf(right.transform)) continue;
                renderer.enabled = false;
                _hidden.Add(renderer);
            }
            _scan.Clear();
        }

        private void Update()
        {
            // Throttled to one check every 0.5 seconds, and only while armor is shown.
            if (_variant == null || _player == null || Time.time < _nextHide) return;
            _nextHide = Time.time + 0.5f;
            // A changed variant rebuilds everything. Otherwise the outfit is hidden again to catch
            // renderers enabled since the last pass.
            if (MkEquipment.Variant(_player) != _variant)
            {
                RefreshEquipment();
                return;
            }
            HideOutfit();
        }

        private void Build(string partName, SkinnedMeshRenderer body)
        {
            MkRigAsset rig = MkModelAssets.Rig(_variant.ModelPrefix + "_" + partName);
            Matrix4x4[] bindPoses = body.sharedMesh.bindposes;
            // Every body bone needs a bind pose, because the fitted mesh reuses them one for one.
            if (bindPoses == null || bindPoses.Length != body.bones.Length) return;

            Transform root = _player.transform;
            Transform armature = body.transform;
            Dictionary<string, int> boneIndex = new Dictionary<string, int>();
            // local[i] is bone i's bind-pose origin in player-root space. Column 3 of the inverse
            // bind pose is the bone's position in mesh space, and that is treated as a point local
            // to the armature.
            Vector3[] local = new Vector3[bindPoses.Length];
            for (int i = 0; i < bindPoses.Length; ++i)
            {
                if (body.bones[i] == null) continue;
                // With duplicate bone names, the first index wins.
                if (!boneIndex.ContainsKey(body.bones[i].name)) boneIndex.Add(body.bones[i].name, i);
                local[i] = root.InverseTransformPoint(armature.TransformPoint(bindPoses[i].inverse.GetColumn(3)));
            }
            // Head sets the height used for scaling, and Hips is the fallback bone, so both are
            // required.
            if (!boneIndex.TryGetValue("Head", out int headIndex) || !boneIndex.ContainsKey("Hips")) return;
            Dictionary<string, MkJoint> joints = new Dictionary<string, MkJoint>();
            for (int i = 0; i < rig.Joints.Count; ++i) joints[rig.Joints[i].Name] = rig.Joints[i];
            float floor = float.MaxValue;
            string[] feet = { "LeftFoot", "RightFoot", "LeftToeBase", "RightToeBase" };
            // The floor is the lowest foot or toe bone found. If none is found, the floor is 0.
            for (int i = 0; i < feet.Length; ++i)
                if (boneIndex.TryGetValue(feet[i], out int foot)) floor = Mathf.Min(floor, local[foot].y);
            if (floor == float.MaxValue) floor = 0f;
            float restFloor = joints.ContainsKey("LeftFoot") ? joints["LeftFoot"].Position.y : 0f;
            float restHead = joints.ContainsKey("Head") ? joints["Head"].Position.y : 0.9f;
            // Example: body head 1.8 above a floor of 0, rig head at 0.9 and rig foot at 0, gives
            // a scale of 2. Max(0.1) keeps the divisor positive.
            float scale = (local[headIndex].y - floor) / Mathf.Max(0.1f, restHead - restFloor);

            // Lists, for each parent, the child rig joints that also exist on the body. Only
            // joints with exactly one such child get aimed below.
            Dictionary<string, List<string>> children = new Dictionary<string, List<string>>();
            for (int i = 0; i < rig.Joints.Count; ++i)
            {
                MkJoint joint = rig.Joints[i];
                if (!boneIndex.ContainsKey(joint.Name)) continue;
                if (!children.TryGetValue(joint.Parent, out List<string> group)) children.Add(joint.Parent, group = new List<string>());
                group.Add(joint.Name);
            }
            int rigBones = rig.Bones.Length;
            int[] pivot = new int[rigBones];
            Vector3[] rest = new Vector3[rigBones], target = new Vector3[rigBones];
            Quaternion[] rotation = new Quaternion[rigBones];
            for (int i = 0; i < rigBones; ++i)
            {
                string name = rig.Bones[i];
                // A rig joint maps to its nearest ancestor found in both rig and body. A bone that
                // is not a rig joint fails the next check and ends on Hips.
                string joint = joints.ContainsKey(name) ? Pivot(name, joints, boneIndex) : boneIndex.ContainsKey(name) ? name : "Hips";
                if (!joints.ContainsKey(joint)) joint = "Hips";
                pivot[i] = boneIndex[joint];
                // rest is the scaled rig joint position and target is the matching body bone's
                // bind position. Vertices are moved by their offset from rest.
                rest[i] = joints[joint].Position * scale;
                target[i] = local[pivot[i]];
                rotation[i] = Quaternion.identity;
                if (children.TryGetValue(joint, out List<string> group) && group.Count == 1)
                {
                    Vector3 restDirection = (joints[group[0]].Position - joints[joint].Position) * scale;
                    Vector3 targetDirection = local[boneIndex[group[0]]] - local[boneIndex[joint]];
                    // The tiny threshold keeps FromToRotation from working on near-zero vectors.
                    // If it fails, the rotation stays identity.
                    if (restDirection.sqrMagnitude > 0.00000001f && targetDirection.sqrMagnitude > 0.00000001f)
                        rotation[i] = Quaternion.FromToRotation(restDirection, targetDirection);
                }
            }

            Mesh source = rig.Mesh;
            Vector3[] vertices = source.vertices, normals = source.normals;
            BoneWeight[] weights = source.boneWeights;
            Vector3[] worldPosition = new Vector3[vertices.Length], worldNormal = new Vector3[vertices.Length];
            BoneWeight[] remapped = new BoneWeight[vertices.Length];
            int[] index = new int[4];
            float[] bounded = new float[4];
            int[] outputIndex = new int[4];
            float[] outputWeight = new float[4];

            for (int vertex = 0; vertex < vertices.Length; ++vertex)
            {
                BoneWeight input = weights[vertex];
                index[0] = input.boneIndex0; index[1] = input.boneIndex1; index[2] = input.boneIndex2; index[3] = input.boneIndex3;
                bounded[0] = input.weight0; bounded[1] = input.weight1; bounded[2] = input.weight2; bounded[3] = input.weight3;
                // Vertices are scaled by the same factor as the joints, so offsets from rest stay
                // consistent.
                Vector3 restVertex = vertices[vertex] * scale;
                Vector3 position = Vector3.zero, normal = Vector3.zero;
                float total = 0f;
                int influences = 0;
                for (int i = 0; i < 4; ++i) { outputIndex[i] = 0; outputWeight[i] = 0f; }
                for (int i = 0; i < 4; ++i)
                {
                    // Influences with zero or negative weight, or with indices outside the rig's
                    // bone list, are skipped.
                    if (bounded[i] <= 0f || index[i] < 0 || index[i] >= rigBones) continue;
                    int bone = index[i];
                    // Linear blend: each bone carries the vertex to target plus its rotated offset
                    // from rest, weighted by the influence.
                    position += (target[bone] + rotation[bone] * (restVertex - rest[bone])) * bounded[i];
                    normal += rotation[bone] * normals[vertex] * bounded[i];
                    total += bounded[i];
                    // Rig bones that share a body pivot merge into one slot. For example, two
                    // bones on Hips at 0.3 and 0.2 become Hips at 0.5. At most four slots are
                    // filled.
                    int slot = -1;
                    for (int existing = 0; existing < influences; ++existing)
                        if (outputIndex[existing] == pivot[bone]) slot = existing;
                    if (slot < 0) slot = influences++;
                    outputIndex[slot] = pivot[bone];
                    outputWeight[slot] += bounded[i];
                }
                // A vertex with no valid influence keeps its scaled rest position and is bound
                // fully to Hips.
                if (total <= 0f)
                {
                    position = restVertex;
                    total = 1f;
                    normal = normals[vertex];
                    outputIndex[0] = boneIndex["Hips"];
                    outputWeight[0] = 1f;
                    influences = 1;
                }
                // Dividing by total renormalizes partial weights. The result goes into armature
                // space because the part is parented under the armature and uses the body's bind
                // poses.
                worldPosition[vertex] = armature.InverseTransformPoint(root.TransformPoint(position / total));
                worldNormal[vertex] = armature.InverseTransformDirection(root.TransformDirection(normal.normalized)).normalized;
                // Output weights are normalized to sum to 1. Unused slots keep index 0 and weight
                // 0.
                float outputTotal = 0f;
                for (int i = 0; i < influences; ++i) outputTotal += outputWeight[i];
                remapped[vertex] = new BoneWeight
                {
                    boneIndex0 = outputIndex[0], weight0 = outputWeight[0] / outputTotal,
                    boneIndex1 = outputIndex[1], weight1 = outputWeight[1] / outputTotal,
                    boneIndex2 = outputIndex[2], weight2 = outputWeight[2] / outputTotal,
                    boneIndex3 = outputIndex[3], weight3 = outputWeight[3] / outputTotal
                };
            }

            // UInt32 indices allow more than 65535 vertices.
            Mesh mesh = new Mesh { name = "MT_ArmorMk_" + partName, indexFormat = IndexFormat.UInt32 };
            mesh.vertices = worldPosition;
            mesh.normals = worldNormal;
            mesh.uv = source.uv;
            mesh.triangles = source.triangles;
            mesh.boneWeights = remapped;
            mesh.bindposes = bindPoses;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            // Runtime meshes are not freed with their GameObject, so they are tracked for Destroy
            // in Clear.
            _meshes.Add(mesh);

            GameObject part = new GameObject("MT_ArmorMk_" + partName) { layer = _player.gameObject.layer };
            part.transform.SetParent(armature, false);
            // The marker stops HideOutfit from hiding this part.
            part.AddComponent<MkRetargetMarker>();
            _parts.Add(part);
            SkinnedMeshRenderer renderer = part.AddComponent<SkinnedMeshRenderer>();
            // Sharing the body's bones and root bone lets the player's animation drive the part.
            renderer.bones = body.bones;
            renderer.rootBone = body.rootBone;
            renderer.sharedMesh = mesh;
            renderer.updateWhenOffscreen = true;
            renderer.sharedMaterial = MkModelAssets.Material(_variant.ModelPrefix, MkItemRegistration.Template);
        }

        private static string Pivot(string name, Dictionary<string, MkJoint> joints, Dictionary<string, int> index)
        {
            // Walks up the rig parent chain until a name exists on both rig and body. It stops at
            // "-", null or 64 steps, then falls back to Hips.
            for (int safety = 0; name != null && name != "-" && safety < 64; ++safety)
            {
                if (index.ContainsKey(name) && joints.ContainsKey(name)) return name;
                joints.TryGetValue(name, out MkJoint joint);
                name = joint != null ? joint.Parent : null;
            }
            return "Hips";
        }

        internal void Clear()
        {
            if (_ambient != null) _ambient.SetActive(false);
            // The saved scale is restored only if RefreshEquipment got far enough to change it.
            if (_visual != null) _visual.localScale = _originalScale;
            _visual = null;
            if (_animator != null) _animator.cullingMode = _originalCulling;
            for (int i = 0; i < _hidden.Count; ++i)
                if (_hidden[i] != null) _hidden[i].enabled = true;
            for (int i = 0; i < _parts.Count; ++i)
                if (_parts[i] != null) Destroy(_parts[i]);
            for (int i = 0; i < _meshes.Count; ++i)
                if (_meshes[i] != null) Destroy(_meshes[i]);
            _hidden.Clear();
            _parts.Clear();
            _meshes.Clear();
            _variant = null;
            _animator = null;
        }

        private void OnDisable() { Clear(); }
        private void OnDestroy()
        {
            Clear();
            Instances.Remove(this);
        }
    }

    /// <summary>
    /// Tags the generated armor parts so outfit hiding skips them.
    /// </summary>
    internal sealed class MkRetargetMarker : MonoBehaviour {}
}
