using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// The model's extra arms, on bones the armature never had.
    ///
    /// Each one carries the name of the MAIN bone it hangs from. After the body has been animated,
    /// in LateUpdate, each arm is given the rotation its main bone has taken relative to its bind pose.
    /// Only rotation is written.
    /// </summary>
    internal sealed class BadigadiExtraArms : MonoBehaviour
    {
        [SerializeField] private Transform[] _extra = new Transform[0];
        [SerializeField] private Transform[] _main = new Transform[0];
        [SerializeField] private Matrix4x4[] _extraBind = new Matrix4x4[0];
        [SerializeField] private Matrix4x4[] _mainBind = new Matrix4x4[0];
        [SerializeField] private Transform _root;

        /// <summary>
        /// Pairs every extra arm with the main bone it hangs from. If a name does not resolve to a
        /// real main bone the arm is left out.
        /// </summary>
        internal static void Bind(GameObject prefab, SkinnedMeshRenderer body, PowerRigSkin.Rig rig)
        {
            // If the rig has no extra bones, no BadigadiExtraArms component is added at all.
            if (prefab == null || body == null || rig == null || rig.ExtraBones == null || rig.ExtraBones.Length == 0) return;

            Dictionary<string, int> main = new Dictionary<string, int>();
            for (int i = 0; i < body.bones.Length; i++)
                if (body.bones[i] != null) main[PowerRigSkin.CleanBoneName(body.bones[i].name)] = i;

            // The bind poses are indexed in the same order as body.bones, so index m picks the
            // pose of the matching bone.
            Matrix4x4[] poses = body.sharedMesh.bindposes;
            List<Transform> extra = new List<Transform>();
            List<Transform> main2 = new List<Transform>();
            List<Matrix4x4> extraBind = new List<Matrix4x4>();
            List<Matrix4x4> mainBind = new List<Matrix4x4>();

            for (int i = 0; i < rig.ExtraBones.Length; i++)
            {
                int m;
                // The lookup uses rig.ExtraNames[i], so ExtraNames and ExtraBind must line up with
                // ExtraBones index for index.
                if (!main.TryGetValue(MainOf(rig.ExtraNames[i]), out m)) continue;
                extra.Add(rig.ExtraBones[i]);
                extraBind.Add(rig.ExtraBind[i]);
                main2.Add(body.bones[m]);
                mainBind.Add(poses[m]);
            }

            BadigadiExtraArms arms = prefab.GetComponent<BadigadiExtraArms>() ?? prefab.AddComponent<BadigadiExtraArms>();
            arms._root = body.transform;
            arms._extra = extra.ToArray();
            arms._main = main2.ToArray();
            arms._extraBind = extraBind.ToArray();
            arms._mainBind = mainBind.ToArray();
        }

        /// <summary>
        /// Which main bone an extra arm hangs from: its own name without the "MTX_" prefix and
        /// without trailing digits.
        /// </summary>
        internal static string MainOf(string extra)
        {
            string main = extra.StartsWith("MTX_") ? extra.Substring(4) : extra;
            // Only trailing digits are trimmed. For example, "MTX_Arm12" becomes "Arm" and
            // "MTX_Arm2L" stays "Arm2L".
            return main.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        }

        /// <summary>
        /// This runs in LateUpdate so it reads the main bones after the Animator has written them
        /// this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_root == null) return;
            Quaternion rootRotation = _root.rotation;

            for (int i = 0; i < _extra.Length; i++)
            {
                Transform arm = _extra[i];
                Transform main = _main[i];
                if (arm == null || main == null) continue;

                // The main bone's current pose in the skin's frame, relative to its bind pose.
                Matrix4x4 delta = _root.worldToLocalMatrix * main.localToWorldMatrix * _mainBind[i];

                // Undoes the arm's own bind rotation, so an arm still in its bind pose copies its
                // main bone's rotation exactly.
                Quaternion offset = _extraBind[i].inverse.rotation;
                arm.rotation = rootRotation * delta.rotation * offset;
            }
        }
    }
}
