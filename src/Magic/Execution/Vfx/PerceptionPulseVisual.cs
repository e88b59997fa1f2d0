/*
 * Draws Perception effects. Repulsion plays a locally built pulse of six wind gusts and a flash,
 * then sends the shot sound through ElementalVfxRpc. Mark places a mint diamond rune, made of two
 * crossed line loops that share one material, above a character's head. The rune's
 * WhisperPresenceVisual removes the rune when the character dies or the rune is disabled, and
 * frees the shared material on destroy.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Perception visuals: a repulsion pulse with its sound, and a rune
    /// above whoever the Perception Seal marks.
    /// </summary>
    internal static class PerceptionPulseVisual
    {
        internal static void Repulsion(Vector3 center, float radius)
        {
            Pulse(center, radius, GravityVisuals.Purple);
            ElementalVfxRpc.Send(ElementalVisual.ShotAudio, center, default,
                16f, 1f);
        }

        private static void Pulse(Vector3 center, float radius, Color color)
        {
            for (int i = 0; i < 6; ++i)
            {
                // Six gusts at 60° steps (0° to 300°) spread evenly around the full horizontal
                // circle.
                Vector3 outward = Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward;
                WindVfx.Wind(center, outward, radius, 38f, color, false);
            }
            FireVfx.Flash(center, radius * 1.1f, .5f, .25f, color);
        }

        internal static void Mark(Character target, float seconds)
        {
            if (target == null || ElementalVfxRpc.Headless ||
                !MagicVfxSettings.CustomEffects) return;
            // Marking again replaces the rune, so a target carries only one rune under this name
            // and the timer restarts.
            Transform existing = target.transform
                .Find("MT_WhisperPresence");
            if (existing != null) Object.Destroy(existing.gameObject);
            GameObject root = new GameObject("MT_WhisperPresence");
            root.transform.SetParent(target.transform, false);
            root.transform.position = target.GetHeadPoint() + Vector3.up *
                .25f;
            Material runeMat = MagicMaterials.New(Texture2D.whiteTexture,
                Mint);
            // The depth-test override applies only when the material's shader exposes that
            // property.
            if (runeMat.HasProperty("_ZTest"))
                runeMat.SetInt("_ZTest", 4);
            Rune(root, runeMat);
            GameObject cross = new GameObject("Cross");
            cross.transform.SetParent(root.transform, false);
            // A copy turned 90° about Y keeps the diamond visible edge-on from any side.
            cross.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            Rune(cross, runeMat);
            var controller = root.AddComponent<WhisperPresenceVisual>();
            // Initialize must follow AddComponent so the death hook and the material's owner are
            // set. Target is non-null here because of the check above.
            controller.Initialize(target, runeMat);
            // Destroying the rune after the given seconds also triggers its OnDestroy cleanup.
            Object.Destroy(root, seconds);
        }

        private static void Rune(GameObject root, Material material)
        {
            LineRenderer anchor = root.AddComponent<LineRenderer>();
            // Local space keeps the diamond attached to the root as the character moves.
            anchor.useWorldSpace = false;
            anchor.loop = true;
            anchor.positionCount = 4;
            anchor.widthMultiplier = .035f;
            anchor.startColor = anchor.endColor = Mint;
            // A closed diamond 0.44 tall and 0.28 wide, centred on the root.
            anchor.SetPosition(0, Vector3.up * .22f);
            anchor.SetPosition(1, Vector3.right * .14f);
            anchor.SetPosition(2, Vector3.down * .22f);
            anchor.SetPosition(3, Vector3.left * .14f);
            anchor.sharedMaterial = material;
        }

        private static readonly Color Mint = new Color(.48f, .95f, .73f, .7f);
    }

    /// <summary>Whisper rune that ends with the affliction or the target.</summary>
    internal sealed class WhisperPresenceVisual : MonoBehaviour
    {
        private Character _target;
        private Material _material;

        internal void Initialize(Character target, Material material)
        {
            _target = target;
            _material = material;
            _target.m_onDeath += End;
        }

        private void End() => Destroy(gameObject);
        /// <summary>
        /// Disabling the rune, for example with its parent, also ends it.
        /// </summary>
        private void OnDisable() => End();
        private void OnDestroy()
        {
            // Unhooks the death event so the character keeps no reference to a destroyed
            // component. The shared rune material is freed once, here.
            if (_target != null) _target.m_onDeath -= End;
            if (_material != null) Destroy(_material);
        }
    }
}
