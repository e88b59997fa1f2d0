/*
 * Draws filled ring segments in screen pixels with immediate-mode GL for IMGUI repaint code. Calls
 * must be bracketed: Ring only after Begin has returned true, then one End, because Begin pushes
 * the matrix and opens a triangle batch that End closes. The material is built lazily once. If the
 * shader is missing, Begin returns false on every later call without retrying.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Hud.Wheel;

internal static class GLRings
{
    private static Material? _mat;
    private static bool _tried;

    public static bool Begin()
    {
        if (!EnsureMaterial()) return false;
        GL.PushMatrix();
        _mat!.SetPass(0);
        // Pixel space with the origin at the top left, so y grows downward and matches GUI
        // rectangles.
        GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
        GL.Begin(GL.TRIANGLES);
        return true;
    }

    public static void End()
    {
        GL.End();
        GL.PopMatrix();
    }

    public static void Ring(Vector2 center, float innerRadius, float outerRadius, float startAngle, float endAngle, Color col)
    {
        if (endAngle <= startAngle || col.a <= 0f) return;
        GL.Color(col);
        // About one slice per 4 degrees, with at least 2: a 0–45 arc gives 12 slices of 3.75
        // degrees.
        int samples = Mathf.Max(2, Mathf.CeilToInt((endAngle - startAngle) / 4f));
        float step = (endAngle - startAngle) / samples;
        for (int i = 0; i < samples; i++)
        {
            float a1 = (startAngle + i * step) * Mathf.Deg2Rad;
            float a2 = (startAngle + (i + 1) * step) * Mathf.Deg2Rad;
            // Angle 0 points straight up on screen and angles grow clockwise.
            var d1 = new Vector2(Mathf.Sin(a1), -Mathf.Cos(a1));
            var d2 = new Vector2(Mathf.Sin(a2), -Mathf.Cos(a2));
            Vector2 in1 = center + d1 * innerRadius, in2 = center + d2 * innerRadius;
            Vector2 out1 = center + d1 * outerRadius, out2 = center + d2 * outerRadius;
            GL.Vertex3(out1.x, out1.y, 0f); GL.Vertex3(out2.x, out2.y, 0f); GL.Vertex3(in2.x, in2.y, 0f);
            // With a zero inner radius the second triangle is unneeded, and the segment becomes a
            // pie slice.
            if (innerRadius > 0f) { GL.Vertex3(out1.x, out1.y, 0f); GL.Vertex3(in2.x, in2.y, 0f); GL.Vertex3(in1.x, in1.y, 0f); }
        }
    }

    private static bool EnsureMaterial()
    {
        if (_tried) return _mat != null;
        _tried = true;
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null) return false;
        _mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        _mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        _mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        _mat.SetInt("_Cull", 0);
        _mat.SetInt("_ZWrite", 0);
        _mat.SetInt("_ZTest", 8);
        return true;
    }
}
