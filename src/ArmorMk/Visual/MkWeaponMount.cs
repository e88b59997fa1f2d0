/*
 * Keeps the shield and Mk1 cannon models on the player's hands in step with equipment, polling
 * four times a second from Update. When the left-hand item instance or the armor state changes,
 * the old MT_ArmorMk_ShieldModel child is replaced by a shield fitted with MountShield. When the
 * right-hand instance changes, the cannon GameObject on the animator's right-hand bone is
 * destroyed and rebuilt, and the item's own weapon renderer is hidden. MountShield matches the two
 * meshes through principal axes estimated from their vertices, falling back to bounding-box axes.
 * ClearCannon restores the hidden renderer and also runs on disable and destroy.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Equipment;
using UnityEngine;
using PRIRONOR.ArmorMk.Weapons;

namespace PRIRONOR.ArmorMk.Visual
{
    /// <summary>
    /// Anexa o escudo e o canhão Mk1 (3D) às mãos do jogador, com base no seu equipamento
    /// visual. O canhão é montado no osso da mão direita.
    /// </summary>
    internal sealed class MkWeaponMount : MonoBehaviour
    {
        /// <summary>
        /// Name used both to create the shield model and to find and remove an earlier one.
        /// </summary>
        internal const string ShieldModel = "MT_ArmorMk_ShieldModel";
        internal const string CannonArm = "MT_ArmorMk_CannonArm";
        /// <summary>
        /// Extra scale for both models while armor is worn.
        /// </summary>
        private const float WithArmor = 1.3f;

        private readonly static Vector3 HandShieldRotation = new Vector3(15f, 0f, 0f);
        /// <summary>Ajuste fino da posição do canhão do Mk1, no espaço do próprio canhão.</summary>
        private readonly static Vector3 CannonOffset = new Vector3(0.1f, 0.05f, 0f);
        /// <summary>Deslocamento do escudo ao longo da sua espessura, em metros.</summary>
        private const float HandShieldOffset = -0.09f;
        /// <summary>
        /// At 0 this adds no offset along the shield's length.
        /// </summary>
        private const float HandShieldHeight = 0f;

        /// <summary>
        /// Reflective accessors for VisEquipment's private left and right item instances.
        /// </summary>
        private readonly static AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        private readonly static AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        private Player _player;
        /// <summary>
        /// _shieldFor and _cannonFor are the hand instances the models were built on, _shieldArmor
        /// and _cannonArmor are the armor state at build time, _handCannon is the item renderer
        /// hidden in favor of _cannon, and _next is the next poll time.
        /// </summary>
        private GameObject _shieldFor;
        private GameObject _cannonFor;
        private GameObject _cannon;
        private Renderer _handCannon;
        private bool _shieldArmor;
        private bool _cannonArmor;
        private float _next;

        /// <summary>
        /// Returns null when there is no player, no mount component or no cannon currently built.
        /// </summary>
        internal static Renderer CannonRenderer(Player player)
        {
            MkWeaponMount mount = player != null ? player.GetComponent<MkWeaponMount>() : null;
            return mount != null && mount._cannon != null ? mount._cannon.GetComponent<Renderer>() : null;
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            if (_player == null || Time.time < _next || GUIManager.IsHeadless())
            {
                return;
            }

            _next = Time.time + 0.25f;
            VisEquipment vis = _player.GetVisEquipment();
            if (vis == null)
            {
                return;
            }

            bool armor = MkEquipment.Variant(_player) != null && !_player.IsDead();
            GameObject shieldHand = MkEquipment.HasShieldVisual(_player) ? LeftInstance(vis) : null;
            // Rebuilds when the instance is new or the armor state flipped, deleting the old model
            // first so only one remains. Example: putting on armor flips false to true and
            // remounts the shield at 1.3 times scale.
            if (shieldHand != null && (shieldHand != _shieldFor || armor != _shieldArmor))
            {
                _shieldFor = shieldHand;
                _shieldArmor = armor;
                foreach (MeshRenderer old in shieldHand.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (old.name == ShieldModel)
                    {
                        Destroy(old.gameObject);
                    }
                }

                MountShield(shieldHand, false, armor ? WithArmor : 1f);
            }
            else if (shieldHand == null)
            {
                // Forgets the instance, so the shield is remounted when one appears again.
                _shieldFor = null;
            }

            GameObject hand = !_player.IsDead() && MkEquipment.HoldsCannon(_player) ? RightInstance(vis) : null;
            // The cannon is rebuilt when the hand instance changes (including to null, which only
            // clears it) or when the armor state changes while it is held.
            if (hand != _cannonFor || (hand != null && armor != _cannonArmor))
            {
                ClearCannon();
                _cannonFor = hand;
                _cannonArmor = armor;
                if (hand != null)
                {
                    MountCannon(hand, armor);
                }
            }
        }

        private void MountCannon(GameObject hand, bool armor)
        {
            // Hides the item's own cannon model; if several match, the last one is the renderer
            // ClearCannon restores.
            foreach (Renderer model in hand.GetComponentsInChildren<Renderer>(true))
            {
                if (model.name == "MT_ArmorMk_WeaponModel")
                {
                    _handCannon = model;
                    model.enabled = false;
                }
            }

            Animator animator = _player.GetComponentInChildren<Animator>();
            var hands = animator != null ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            // Geometry is measured on the Player prefab's bones: handAxis points from the hand
            // back toward the forearm, and the aim is the prefab's forward projected onto the
            // plane perpendicular to that axis.
            var template = PrefabManager.Instance.GetPrefab("Player");
            var templateForeArm = Find(template != null ? template.transform : null, "RightForeArm");
            var templateHand = Find(templateForeArm, "RightHand");
            if (hands == null || templateForeArm == null)
            {
                return;
            }

            Vector3 toHand = templateHand != null ? templateHand.position - templateForeArm.position : Vector3.zero;
            // Falls back to the prefab's up axis when the hand bone is missing or sits on the
            // forearm.
            Vector3 handAxis = toHand.sqrMagnitude > 1e-6f ? -toHand.normalized : template.transform.up;
            Vector3 cannonAim = Vector3.ProjectOnPlane(template.transform.forward, handAxis).normalized;
            // An aim nearly parallel to the hand axis projects to almost nothing, so no cannon is
            // built.
            if (cannonAim.sqrMagnitude < 0.1f)
            {
                return;
            }

            _cannon = new GameObject(CannonArm) { layer = _player.gameObject.layer };
            _cannon.transform.SetParent(hands, false);
            // The aim is built in template world space and then expressed relative to the
            // hand's rotation, so it follows the live hand bone.
            _cannon.transform.localRotation = Quaternion.Inverse((templateHand != null ? templateHand : templateForeArm).rotation) *
                Quaternion.LookRotation(cannonAim, handAxis);
            float scale = armor
                ? ArmorMkConfig.Size.Value * MkEquipment.Variant(_player).SizeMultiplier
                : 1f;
            // Dividing by the bone's world scale makes the cannon's world scale equal to scale.
            // Example: bone scale 0.5 and scale 1 give a local scale of 2, then times 1.3 when
            // armored.
            Vector3 parent = hands.lossyScale;
            _cannon.transform.localScale = new Vector3(
                scale / Mathf.Abs(parent.x), scale / Mathf.Abs(parent.y), scale / Mathf.Abs(parent.z));
            // The offset is rotated by the cannon's own rotation, so it is expressed in the
            // cannon's frame.
            _cannon.transform.position += _cannon.transform.rotation * CannonOffset;
            _cannon.transform.localScale *= armor ? WithArmor : 1f;
            _cannon.AddComponent<MeshFilter>().sharedMesh = MkModelAssets.Obj("mk1_canon");
            _cannon.AddComponent<MeshRenderer>().sharedMaterial =
                MkModelAssets.Material("mk1_canon", MkItemRegistration.Template);
            _player.GetComponent<MkCannonController>()?.RefreshVisual();
        }

        /// <summary>
        /// Resetting _cannonFor makes the next Update rebuild the cannon if the hand still holds
        /// it.
        /// </summary>
        private void ClearCannon()
        {
            if (_cannon != null)
            {
                Destroy(_cannon);
            }
            if (_handCannon != null)
            {
                _handCannon.enabled = true;
            }
            _cannon = null;
            _handCannon = null;
            _cannonFor = null;
        }

        /// <summary>
        /// Searches the whole hierarchy, including root and inactive children, and returns the
        /// first name match or null.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Anexa o modelo do escudo ao maior mesh do item de escudo, alinhando os eixos
        /// principais e o tamanho dos dois objetos.
        /// </summary>
        internal static bool MountShield(GameObject root, bool onlyVisible, float extra)
        {
            MeshFilter shieldMesh = null;
            // Prefers the item's "attach" child when present.
            Transform visual = root.transform.Find("attach");
            foreach (MeshFilter mf in (visual != null ? visual.gameObject : root).GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = mf.GetComponent<MeshRenderer>();
                // Ignores meshes without data or a renderer, disabled ones when onlyVisible is
                // set, and MT_ meshes so an earlier mounted model is never picked as the source.
                if (mf.sharedMesh == null || renderer == null || onlyVisible && !renderer.enabled || mf.name.StartsWith("MT_"))
                {
                    continue;
                }

                // Picks the mesh whose bounding box has the largest diagonal.
                if (shieldMesh == null || mf.sharedMesh.bounds.size.sqrMagnitude > shieldMesh.sharedMesh.bounds.size.sqrMagnitude)
                {
                    shieldMesh = mf;
                }
            }

            var ourShield = MkModelAssets.Obj("mk1_escudo2");
            if (shieldMesh == null || ourShield == null)
            {
                return false;
            }

            Axes(shieldMesh.sharedMesh, out Vector3 sourceCenter, out Vector3[] sourceAxes, out float[] sourceSize);
            Axes(ourShield, out Vector3 ourCenter, out Vector3[] ourAxes, out float[] ourSize);
            // Makes each axis set right-handed so LookRotation builds a proper rotation from it.
            if (Vector3.Dot(Vector3.Cross(ourAxes[0], ourAxes[1]), ourAxes[2]) < 0f)
            {
                ourAxes[2] = -ourAxes[2];
            }
            if (Vector3.Dot(Vector3.Cross(sourceAxes[0], sourceAxes[1]), sourceAxes[2]) < 0f)
            {
                sourceAxes[2] = -sourceAxes[2];
            }
            // Negating two axes turns our frame 180° about its first axis and keeps it
            // right-handed.
            ourAxes[1] = -ourAxes[1];
            ourAxes[2] = -ourAxes[2];
            // Maps our frame (third axis forward, first axis up) onto the source's, then adds the
            // 15° tilt.
            Quaternion rotation = Quaternion.LookRotation(sourceAxes[2], sourceAxes[0]) *
                                  Quaternion.Inverse(Quaternion.LookRotation(ourAxes[2], ourAxes[0])) *
                                  Quaternion.Euler(HandShieldRotation);
            // Scale is the ratio of the first-axis extents. Example: source 0.8 and ours 1.6 with
            // ShieldScale 1 and extra 1.3 give 0.65.
            float scale = sourceSize[0] / Mathf.Max(0.01f, ourSize[0]) * ArmorMkConfig.ShieldScale.Value * extra;
            // On a degenerate fit, uses the plain configured scale, the tilt alone and
            // bounding-box centers.
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f || float.IsNaN(rotation.x))
            {
                scale = ArmorMkConfig.ShieldScale.Value;
                rotation = Quaternion.Euler(HandShieldRotation);
                sourceCenter = shieldMesh.sharedMesh.bounds.center;
                ourCenter = ourShield.bounds.center;
            }

            GameObject model = new GameObject(ShieldModel) { layer = shieldMesh.gameObject.layer };
            model.transform.SetParent(shieldMesh.transform, false);
            model.transform.localRotation = rotation;
            model.transform.localScale = Vector3.one * scale;
            // toPalm is the sign of the thickness axis pointing from the mesh origin toward the
            // source center; the negative offset moves the model 0.09 back along it.
            Vector3 toPalm = Vector3.Dot(sourceCenter, sourceAxes[2]) < 0f ? -sourceAxes[2] : sourceAxes[2];
            // Offsets are divided by the parent's world x scale so they come out in world metres.
            float shieldParentScale = Mathf.Max(0.01f, shieldMesh.transform.lossyScale.x);
            // Places our scaled, rotated center on the source center before adding the offsets.
            model.transform.localPosition = sourceCenter - rotation * (ourCenter * scale) +
                                            toPalm * (HandShieldOffset / shieldParentScale) +
                                            sourceAxes[0] * (HandShieldHeight / shieldParentScale);
            model.AddComponent<MeshFilter>().sharedMesh = ourShield;
            model.AddComponent<MeshRenderer>().sharedMaterial =
                MkModelAssets.Material("mk1_escudo2", MkItemRegistration.Template);
            return true;
        }

        /// <summary>
        /// Centro e eixos principais do objeto, estimados dos seus vértices: eixos em que eles têm
        /// variância extrema (comprimento/largura/espessura, independentes da pose do objeto),
        /// medidos depois como extensão (max − min) ao longo de cada eixo.
        /// </summary>
        private static void Axes(Mesh mesh, out Vector3 center, out Vector3[] axes, out float[] size)
        {
            // Unreadable meshes give no vertices and use the bounds fallback; so does a fit whose
            // first extent is NaN or zero.
            Vector3[] vertices = mesh.isReadable ? mesh.vertices : new Vector3[0];
            if (vertices.Length >= 3)
            {
                Axes(vertices, out center, out axes, out size);
                if (!float.IsNaN(size[0]) && size[0] > 0f)
                {
                    return;
                }
            }

            Bounds bounds = mesh.bounds;
            center = bounds.center;
            Vector3[] directions = { Vector3.right, Vector3.up, Vector3.forward };
            float[] sizes = { bounds.size.x, bounds.size.y, bounds.size.z };
            int[] order = { 0, 1, 2 };
            // Orders the box axes from largest to smallest extent, matching the order of the
            // vertex fit.
            Array.Sort(order, (i, j) => sizes[j].CompareTo(sizes[i]));
            axes = new[] { directions[order[0]], directions[order[1]], directions[order[2]] };
            size = new[] { sizes[order[0]], sizes[order[1]], sizes[order[2]] };
        }

        private static void Axes(Vector3[] v, out Vector3 center, out Vector3[] axes, out float[] size)
        {
            center = Vector3.zero;
            for (int i = 0; i < v.Length; i++) { center += v[i]; }
            center /= Mathf.Max(1, v.Length);
            // Accumulates the unnormalized covariance of the centered vertices, which is enough
            // for finding directions.
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = v[i] - center;
                xx += p.x * p.x; xy += p.x * p.y; xz += p.x * p.z;
                yy += p.y * p.y; yz += p.y * p.z; zz += p.z * p.z;
            }

            Vector3 a = new Vector3(0.3f, 0.9f, 0.2f);
            // Power iteration: 60 multiplications by the covariance converge toward the direction
            // of largest variance, starting from an arbitrary vector.
            for (int i = 0; i < 60; i++) { a = Mul(a, xx, xy, xz, yy, yz, zz).normalized; }
            // The second start vector is made perpendicular to a, and each round removes its
            // component along a, so it converges to the largest-variance direction orthogonal to
            // a.
            Vector3 b = Vector3.Cross(a, Mathf.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
            for (int i = 0; i < 60; i++)
            {
                b = Mul(b, xx, xy, xz, yy, yz, zz);
                b = (b - Vector3.Dot(b, a) * a).normalized;
            }

            // The third axis is the cross product, so the set is orthonormal; each size is the
            // max-minus-min projection of the vertices on that axis.
            axes = new[] { a, b, Vector3.Cross(a, b).normalized };
            size = new float[3];
            for (int i = 0; i < 3; i++)
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                for (int j = 0; j < v.Length; j++)
                {
                    float value = Vector3.Dot(v[j] - center, axes[i]);
                    min = Mathf.Min(min, value);
                    max = Mathf.Max(max, value);
                }
                size[i] = max - min;
            }
        }

        /// <summary>
        /// Multiplies the vector by the symmetric covariance matrix built from the six sums.
        /// </summary>
        private static Vector3 Mul(Vector3 a, float xx, float xy, float xz, float yy, float yz, float zz)
        {
            return new Vector3(xx * a.x + xy * a.y + xz * a.z, xy * a.x + yy * a.y + yz * a.z,
                xz * a.x + yz * a.y + zz * a.z);
        }

        /// <summary>
        /// Restores the item's own cannon renderer whenever the mount stops updating.
        /// </summary>
        private void OnDisable()
        {
            ClearCannon();
        }

        private void OnDestroy()
        {
            ClearCannon();
        }
    }
}
