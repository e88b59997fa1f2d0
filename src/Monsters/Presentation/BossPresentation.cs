/*
 * Builds the visuals for monster powers: a pool of hidden line renderers for attack cues, two
 * components that ensure a character's body shader view, and a fan- or disc-shaped ground mesh
 * tinted per instance. The pool needs Initialize with a parent transform before use. Without a
 * graphics device or the Sprites/Default shader, its material stays null and Rent returns null.
 * TelegraphArea looks up its material template once, on first use. Each instance is reshaped with
 * Shape, then shown or hidden, and finally released with Dispose.
 */
using System.Collections.Generic;
using PRIRONOR.Visuals;
using UnityEngine;

namespace PRIRONOR.Monsters.Presentation
{
    internal static class PowerTelegraphPool
    {
        /// <summary>
        /// Initialize pre-creates this many renderers, and Return keeps at most this many idle
        /// while destroying any extras.
        /// </summary>
        private const int IdleLimit = 32;
        private static readonly Stack<LineRenderer> Idle = new Stack<LineRenderer>(IdleLimit);
        private static Material _material;
        private static Transform _root;

        internal static Material SharedMaterial => _material;

        internal static void Initialize(Transform root)
        {
            _root = root;
            // A headless run leaves the material null, so every later Rent returns null.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
                return;
            _material = new Material(shader);
            for (int i = 0; i < IdleLimit; ++i) Idle.Push(Create());
        }

        private static LineRenderer Create()
        {
            var host = new GameObject("PRIRONOR monster attack cue");
            host.transform.SetParent(_root, false);
            var renderer = host.AddComponent<LineRenderer>();
            renderer.sharedMaterial = _material;
            renderer.useWorldSpace = true;
            // Each renderer is handed out with 51 world-space points and disabled; the caller
            // enables it.
            renderer.positionCount = 51;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            return renderer;
        }

        internal static LineRenderer Rent()
        {
            if (_material == null) return null;
            // An empty stack creates a new renderer, so the number alive can exceed IdleLimit
            // while many are rented.
            return Idle.Count > 0 ? Idle.Pop() : Create();
        }

        internal static void Return(LineRenderer line)
        {
            if (line == null) return;
            line.enabled = false;
            // After Shutdown the material is null, so renderers returned late are destroyed
            // instead of pooled.
            if (_material != null && Idle.Count < IdleLimit) Idle.Push(line);
            else UnityEngine.Object.Destroy(line.gameObject);
        }

        internal static void Shutdown()
        {
            // Only idle renderers are destroyed here; rented ones survive until Return destroys
            // them.
            while (Idle.Count > 0)
            {
                var line = Idle.Pop();
                if (line != null) UnityEngine.Object.Destroy(line.gameObject);
            }
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _material = null;
            _root = null;
        }
    }

    internal sealed class ShamanPowerView : MonoBehaviour
    {
        private void OnEnable()
        {
            Character character = GetComponent<Character>();
            // Runs on every enable; if no Character sits on the same GameObject, nothing happens.
            if (character != null) MonsterBodyShaderView.Ensure(character);
        }
    }

    internal sealed class ShamanWardView : MonoBehaviour
    {
        internal static void Refresh(Character body)
        {
            // Unlike the OnEnable path, this skips the shader view on headless runs.
            if (body == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            MonsterBodyShaderView.Ensure(body);
        }
    }

    internal sealed class TelegraphArea
    {
        /// <summary>
        /// The grid has (10+1) rings by (48+1) columns, giving 539 vertices and 48*10*2 = 960
        /// triangles.
        /// </summary>
        private const int Sectors = 48;
        private const int Rings = 10;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int ImpactId = Shader.PropertyToID("_Impact");
        private static readonly int ClosedId = Shader.PropertyToID("_Closed");
        private static Material _template;
        /// <summary>
        /// The lookup is attempted once. A failed lookup is never retried, so Available stays false
        /// for the session.
        /// </summary>
        private static bool _tried;

        internal static bool Available
        {
            get
            {
                if (!_tried)
                {
                    _tried = true;
                    _template = Visuals.Materials.Material("MT_GroundTelegraph", "mt_ghost");
                }
                return _template != null;
            }
        }

        internal static TelegraphArea Create()
        {
            return Available && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null
                ? new TelegraphArea()
                : null;
        }

        private readonly GameObject _root;
        private readonly Mesh _mesh;
        private readonly MeshRenderer _renderer;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        /// <summary>
        /// Vertices are stored ring-major: index = ring * 49 + sector, with ring 0 at the centre
        /// and ring 10 on the rim.
        /// </summary>
        private readonly Vector3[] _vertices = new Vector3[(Rings + 1) * (Sectors + 1)];

        private TelegraphArea()
        {
            _root = new GameObject("PRIRONOR monster power area");
            _mesh = new Mesh { name = "MT_TelegraphArea" };
            _mesh.MarkDynamic();
            Vector2[] uv = new Vector2[_vertices.Length];
            int[] triangles = new int[Sectors * Rings * 6];
            for (int ring = 0; ring <= Rings; ++ring)
                for (int sector = 0; sector <= Sectors; ++sector)
                    uv[ring * (Sectors + 1) + sector] = new Vector2(sector / (float)Sectors, ring / (float)Rings);
            int index = 0;
            for (int ring = 0; ring < Rings; ++ring)
                for (int sector = 0; sector < Sectors; ++sector)
                {
                    int a = ring * (Sectors + 1) + sector;
                    // b is the same sector one ring further out; the two triangles below form the
                    // quad between sectors a and a+1.
                    int b = a + Sectors + 1;
                    triangles[index++] = a; triangles[index++] = b; triangles[index++] = a + 1;
                    triangles[index++] = a + 1; triangles[index++] = b; triangles[index++] = b + 1;
                }
            // All vertices sit at zero until Shape fills them, and the renderer stays disabled
            // until Show.
            _mesh.vertices = _vertices;
            _mesh.uv = uv;
            _mesh.triangles = triangles;
            _root.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _root.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _template;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.enabled = false;
        }

        internal void Shape(Vector3 origin, Vector3 forward, float radius, float halfAngle, float[] edgeHeights)
        {
            forward.y = 0f;
            // Only the horizontal heading counts; a near-vertical or zero forward falls back to
            // world forward rather than normalizing a zero vector.
            if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward;
            forward.Normalize();
            // Capping at 180 makes the widest case a full disc instead of letting the fan wrap
            // past its back.
            float safeHalfAngle = Mathf.Min(180f, halfAngle);
            for (int sector = 0; sector <= Sectors; ++sector)
            {
                Vector3 direction = Quaternion.AngleAxis(Mathf.Lerp(-safeHalfAngle, safeHalfAngle, sector / (float)Sectors), Vector3.up) * forward;
                // Each column takes the nearest rim height sample. For example, with 5 samples,
                // sector 24 maps to round(0.5*4) = index 2 and sector 48 maps to index 4.
                int edge = edgeHeights != null
                    ? Mathf.Clamp(Mathf.RoundToInt(sector / (float)Sectors * (edgeHeights.Length - 1)), 0, edgeHeights.Length - 1)
                    : 0;
                // A null array keeps the rim at the origin's height, which gives a flat shape.
                float edgeHeight = edgeHeights != null ? edgeHeights[edge] : origin.y;
                for (int ring = 0; ring <= Rings; ++ring)
                {
                    float t = ring / (float)Rings;
                    Vector3 position = origin + direction * (radius * t);
                    // Height blends from the centre to the rim sample along each spoke and is
                    // raised 0.06 so the surface sits just above those heights.
                    position.y = Mathf.Lerp(origin.y, edgeHeight, t) + 0.06f;
                    _vertices[ring * (Sectors + 1) + sector] = position;
                }
            }
            _mesh.vertices = _vertices;
            _mesh.RecalculateBounds();
            // Half angles of 179 or more count as closed. The flag only reaches the renderer on
            // the next Show, which applies the block.
            _block.SetFloat(ClosedId, safeHalfAngle >= 179f ? 1f : 0f);
        }

        internal void Show(Color color, float progress, bool impact)
        {
            _block.SetColor(ColorId, color);
            // Progress outside 0 to 1 is clamped.
            _block.SetFloat(ProgressId, Mathf.Clamp01(progress));
            _block.SetFloat(ImpactId, impact ? 1f : 0f);
            _renderer.SetPropertyBlock(_block);
            _renderer.enabled = true;
        }

        internal void Hide()
        {
            if (_renderer != null) _renderer.enabled = false;
        }

        internal void Dispose()
        {
            // The mesh is created in code and assigned as a shared mesh, so destroying the
            // GameObject does not free it; it is destroyed separately.
            if (_root != null) Object.Destroy(_root);
            if (_mesh != null) Object.Destroy(_mesh);
        }
    }
}
