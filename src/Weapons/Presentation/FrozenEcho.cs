using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// A tinted copy of a body, cloned from its game object, that fades out
    /// over a set time and then removes itself.
    /// </summary>
    internal sealed class FrozenEcho : MonoBehaviour
    {
        private Material _material;
        private Color _color;
        private float _fade;
        private float _age;

        internal static void Keep(GameObject source, Color color, float fade)
        {
            if (source == null || color.a <= 0f) return;
            GameObject echo = Instantiate(source, source.transform.position, source.transform.rotation);
            echo.name = "MT_FrozenEcho";
            FrozenEcho component = echo.AddComponent<FrozenEcho>();
            Renderer[] renderers = echo.GetComponentsInChildren<Renderer>(true);
            Material template = renderers.Length > 0 ? renderers[0].sharedMaterial : null;
            if (template == null) { Destroy(echo); return; }
            // One new material is shared by every renderer of the copy, so a single tint update
            // fades the whole body.
            component._material = SwordVisualResources.Counted(new Material(template));
            for (int r = 0; r < renderers.Length; r++)
            {
                // the clone shares its source's renderer materials by
                // reference; tinting them directly would repaint the source
                // as well
                Material[] owned = renderers[r].sharedMaterials;
                for (int s = 0; s < owned.Length; s++) owned[s] = component._material;
                renderers[r].sharedMaterials = owned;
            }
            component._color = color;
            // The fade time has a 0.1 s floor, so a zero or negative value cannot divide by zero
            // in Update.
            component._fade = Mathf.Max(0.1f, fade);
            GhostSilhouette.SetTint(component._material, color);
            echo.SetActive(true);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_age >= _fade) { Destroy(gameObject); return; }
            Color c = _color; c.a *= 1f - _age / _fade; GhostSilhouette.SetTint(_material, c);
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
