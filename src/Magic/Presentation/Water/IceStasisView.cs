/*
 * Shows a translucent ice shell around a character. Create attaches the component and builds a
 * hidden shell object from one static faceted mesh, centred on the character and sized to its
 * radius and height. Show activates the shell, and Render, given the seconds remaining, shrinks
 * and fades it over the final two seconds. Destroying the component destroys the shell.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magic.Presentation.Water;
internal sealed class IceStasisView : MonoBehaviour
{
    /// <summary>
    /// Built once and shared by every shell. HideAndDontSave keeps the mesh out of the hierarchy
    /// and out of scene saves.
    /// </summary>
    private static Mesh _mesh;
    private GameObject _block;
    private MeshRenderer _renderer;
    private readonly MaterialPropertyBlock _tint = new();
    private Vector3 _size;

    internal static IceStasisView Create(Character target)
    {
        var view = target.gameObject.AddComponent<IceStasisView>();
        view.Build(target);
        return view;
    }

    private void Build(Character target)
    {
        if (_mesh == null) _mesh = BuildMesh();
        _block = new GameObject("IceStasisShell", typeof(MeshFilter), typeof(MeshRenderer));
        _block.transform.SetParent(transform, false);
        // Position is set once, from the center point at build time; after that the shell moves
        // only with its parent.
        _block.transform.position = target.GetCenterPoint();
        // Width and depth are 1.45× the radius, never below 0.65. Height is 0.6× the character
        // height, applied to a unit mesh that spans −1 to 1.25 in y.
        _size = new Vector3(Mathf.Max(.65f, target.GetRadius() * 1.45f), target.GetHeight() * .6f,
            Mathf.Max(.65f, target.GetRadius() * 1.45f));
        _block.GetComponent<MeshFilter>().sharedMesh = _mesh;
        _renderer = _block.GetComponent<MeshRenderer>();
        _renderer.sharedMaterial = MagicMaterials.Particles(false, Texture2D.whiteTexture);
        _renderer.shadowCastingMode = ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        Hide();
    }

    internal void Show()
    {
        _block.SetActive(true);
        // Thirty seconds is well past the two-second fade, so the shell starts at full size with
        // alpha 0.48.
        Render(30f);
    }

    internal void Render(float remaining)
    {
        if (_block == null) return;
        // Over the last two seconds, height drops to 80% and alpha to 0. With 1 s left, activeness
        // is 0.5, height scale 0.9 and alpha 0.24. The tint is written to both _Color and
        // _TintColor, so it applies whichever of the two the material reads.
        float activeness = Mathf.Clamp01(remaining / 2f);
        _block.transform.localScale = new Vector3(_size.x, _size.y * (.8f + .2f * activeness), _size.z);
        Color color = new(.35f, .78f, 1f, .48f * activeness);
        _tint.SetColor("_Color", color);
        _tint.SetColor("_TintColor", color);
        _renderer.SetPropertyBlock(_tint);
    }

    internal void Hide()
    {
        if (_block != null) _block.SetActive(false);
    }

    private static Mesh BuildMesh()
    {
        List<Vector3> vertices = new(96);
        List<Color> colors = new(96);
        List<int> triangles = new(96);
        Vector3[] bottom = new Vector3[8], top = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI * .25f;
            bottom[i] = new Vector3(Mathf.Cos(angle), -1f, Mathf.Sin(angle));
            // The top ring is narrower, and its height steps through 0.8, 0.93 and 1.06 by i % 3,
            // which gives a jagged rim.
            top[i] = new Vector3(Mathf.Cos(angle) * .8f, .8f + (i % 3) * .13f, Mathf.Sin(angle) * .8f);
        }

        for (int i = 0; i < 8; i++)
        {
            // Each of the 8 sides adds two wall triangles, a roof triangle to the slightly
            // off-centre apex and a floor triangle to (0, −1, 0). That makes 32 triangles from 96
            // vertices, with colours alternating white and pale blue per side.
            int next = (i + 1) % 8;
            Color color = i % 2 == 0 ? Color.white : new Color(.65f, .85f, 1f);
            Triangle(vertices, colors, triangles, bottom[i], top[i], top[next], color);
            Triangle(vertices, colors, triangles, bottom[i], top[next], bottom[next], color);
            // Crystal roofs keep the round prison visibly fractured but non-blocking.
            Triangle(vertices, colors, triangles, top[i], new Vector3(.05f, 1.25f, 0f), top[next], color);
            Triangle(vertices, colors, triangles, bottom[next], Vector3.down, bottom[i], color);
        }

        // Unity unlit particles expect authored-style vertex colors. Without them the
        // shell samples black and the gameplay-correct prison is practically invisible.
        Mesh mesh = new() { name = "IceStasisSharedMesh", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(vertices);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Triangle(List<Vector3> vertices, List<Color> colors, List<int> triangles,
        Vector3 a, Vector3 b, Vector3 c, Color color)
    {
        // Vertices are never shared, so RecalculateNormals gives every face its own flat normal.
        int offset = vertices.Count;
        vertices.Add(a); vertices.Add(b); vertices.Add(c);
        colors.Add(color); colors.Add(color); colors.Add(color);
        triangles.Add(offset); triangles.Add(offset + 1); triangles.Add(offset + 2);
    }

    private void OnDestroy()
    {
        if (_block != null) Destroy(_block);
    }
}
