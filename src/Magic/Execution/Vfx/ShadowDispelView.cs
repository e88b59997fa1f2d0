/*
 * Scales the alpha of a character's mesh renderers by an opacity computed from the current ZNet
 * time and an end time. Show attaches the component and captures every material slot that has a
 * _Color. Opaque or cutout Standard-mode materials are replaced on the renderer by transparent
 * copies, and each slot remembers its original property block and base colour. Every frame Apply
 * writes the scaled colour through per-slot property blocks. Disabling or destroying restores the
 * blocks and materials and frees the copies, enabling captures again, and EquipmentChanged
 * rebuilds everything after the renderers change.
 */
using System.Collections.Generic;
using PRIRONOR.Creatures;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// El alma del caído: se desvanece y se transparenta HACIA DENTRO. Las armaduras visten su
    /// propio render queue y taparían un desvanecimiento por partícula, así que el material de cada
    /// renderer se reexpresa en modo transparente y se funde componente a componente.
    /// </summary>
    internal sealed class ShadowDispelView : MonoBehaviour
    {
        private readonly List<Slot> _slots = new List<Slot>();
        private readonly List<Part> _parts = new List<Part>();
        /// <summary>
        /// Transparent copies created in Capture and destroyed in Cleanup.
        /// </summary>
        private readonly List<Material> _owned = new List<Material>();
        /// <summary>
        /// End time in seconds; it stays 0 until Show sets it, which tells OnEnable whether to
        /// capture.
        /// </summary>
        private double _ends;

        internal static void Show(Character actor, long ends)
        {
            ShadowDispelView view = actor.gameObject.AddComponent<ShadowDispelView>();
            // The value is divided by 1000 to put it in the unit of ZNet GetTimeSeconds, which
            // Apply compares it against.
            view._ends = ends / 1000.0;
            // AddComponent already ran OnEnable while _ends was still 0, so that call skipped
            // capturing and this explicit call captures once.
            view.Capture();
        }

        private void OnEnable()
        {
            // Re-enabling after OnDisable's cleanup captures again; the guard blocks a capture
            // during AddComponent, before Show has set the end time.
            if (_ends > 0)
                Capture();
        }

        internal void EquipmentChanged()
        {
            // While the component is disabled nothing is captured, because OnDisable already
            // cleaned up and OnEnable will capture afresh.
            if (!isActiveAndEnabled)
                return;
            // Restoring before capturing keeps the copies from being taken as originals, and it
            // lets renderers added by new equipment be picked up.
            Cleanup();
            Capture();
        }

        private void Capture()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned-mesh renderers are touched; particle, line and other
                // renderers keep their look.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                    continue;
                Material[] materials = renderer.sharedMaterials;
                Material[] opaque = null;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null || !material.HasProperty(ColorId))
                        continue;
                    // A _Mode below 2 is the Standard shader's opaque or cutout setting. Such
                    // materials are copied and switched to premultiplied transparency (One,
                    // OneMinusSrcAlpha, no depth write, queue 3000) so that alpha changes show.
                    if (material.HasProperty("_Mode") && material.GetFloat("_Mode") < 2f
                        && material.HasProperty("_SrcBlend") && material.HasProperty("_DstBlend") && material.HasProperty("_ZWrite"))
                    {
                        // The array is cloned lazily, only when the first slot on this renderer
                        // needs a copy.
                        if (opaque == null)
                            opaque = (Material[])materials.Clone();
                        Material copy = MagicMaterials.Counted(new Material(material));
                        opaque[i] = copy;
                        copy.SetFloat("_Mode", 3f);
                        copy.SetInt("_SrcBlend", (int)BlendMode.One);
                        copy.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                        copy.SetInt("_ZWrite", 0);
                        copy.DisableKeyword("_ALPHATEST_ON");
                        copy.DisableKeyword("_ALPHABLEND_ON");
                        copy.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                        copy.SetOverrideTag("RenderType", "Transparent");
                        copy.renderQueue = 3000;
                        _owned.Add(copy);
                    }
                    // Every slot with _Color gets a Slot whether it was converted or not, so
                    // materials that are already transparent fade too.
                    Slot slot = new Slot
                    {
                        Renderer = renderer, Index = i,
                        Original = new MaterialPropertyBlock(), Working = new MaterialPropertyBlock()
                    };
                    // The renderer's current per-slot block is kept so Cleanup can restore it
                    // exactly.
                    renderer.GetPropertyBlock(slot.Original, i);
                    // The base colour comes from the block when the block overrides _Color, and
                    // otherwise from the material.
                    slot.Color = slot.Original.HasColor(ColorId) ? slot.Original.GetColor(ColorId) : material.GetColor(ColorId);
                    _slots.Add(slot);
                }
                if (opaque != null)
                {
                    renderer.sharedMaterials = opaque;
                    Part part = new Part();
                    part.Renderer = renderer;
                    part.Originals = materials;
                    part.Copies = opaque;
                    _parts.Add(part);
                }
            }
            // Applying at once means the first rendered frame already has the current opacity.
            Apply();
        }

        private void Update()
        {
            Apply();
        }

        private void Apply()
        {
            // Without a ZNet instance there is no network time, so the colours are left unchanged.
            if (ZNet.instance == null) return;
            float t = KnifeVeilRules.Opacity(ZNet.instance.GetTimeSeconds(), _ends);
            for (int i = 0; i < _slots.Count; i++)
            {
                Slot slot = _slots[i];
                if (slot.Renderer == null) continue;
                Color c = slot.Color;
                c.a *= t;
                // Reading the renderer's block first keeps its other per-slot properties; only
                // _Color is replaced.
                slot.Renderer.GetPropertyBlock(slot.Working, slot.Index);
                slot.Working.SetColor(ColorId, c);
                slot.Renderer.SetPropertyBlock(slot.Working, slot.Index);
            }
        }

        private void OnDisable() { Cleanup(); }
        private void OnDestroy() { Cleanup(); }

        private void Cleanup()
        {
            // Blocks are restored before materials are swapped back, and each loop skips renderers
            // that were destroyed in the meantime.
            for (int i = 0; i < _slots.Count; i++)
            {
                Slot slot = _slots[i];
                if (slot.Renderer != null)
                    slot.Renderer.SetPropertyBlock(slot.Original, slot.Index);
            }
            for (int i = 0; i < _parts.Count; i++)
            {
                Part part = _parts[i];
                if (part.Renderer == null)
                    continue;
                Material[] current = part.Renderer.sharedMaterials;
                // Only entries that still hold the copy are reverted, so a material that other
                // code swapped in after Capture is left alone.
                for (int j = 0; j < current.Length && j < part.Copies.Length; j++)
                    if (current[j] == part.Copies[j]) current[j] = part.Originals[j];
                part.Renderer.sharedMaterials = current;
            }
            for (int i = 0; i < _owned.Count; i++)
                if (_owned[i] != null) Destroy(_owned[i]);
            // The lists are cleared so a second call, as when OnDisable is followed by OnDestroy,
            // does nothing.
            _parts.Clear();
            _slots.Clear();
            _owned.Clear();
        }

        /// <summary>
        /// One renderer whose material array was replaced. Originals is the array from before;
        /// Copies is the array that was assigned, holding copies at converted indices and the
        /// original materials elsewhere.
        /// </summary>
        private sealed class Part
        {
            internal Renderer Renderer;
            internal Material[] Originals;
            internal Material[] Copies;
        }

        /// <summary>
        /// One material index on one renderer, with the base colour to scale and the block to
        /// restore.
        /// </summary>
        private sealed class Slot
        {
            internal Renderer Renderer;
            internal int Index;
            internal Color Color;
            internal MaterialPropertyBlock Original;
            internal MaterialPropertyBlock Working;
        }

        private static readonly int ColorId = Shader.PropertyToID("_Color");
    }
}
