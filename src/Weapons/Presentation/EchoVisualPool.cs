/*
 * Keeps a fixed ring of 36 echo strokes, built once under a given parent. Show hands out the next
 * stroke in turn and restarts the oldest even if it is still visible. Dispose destroys them all
 * and resets the cursor so Initialize can build them again.
 */
using Jotunn.Managers;
using UnityEngine;
namespace PRIRONOR.Weapons.Presentation;
internal static class EchoVisualPool
{
    private static EchoStrokeVisual[] _strokes;
    private static int _next;
    internal static void Initialize(Transform parent)
    {
        if (GUIManager.IsHeadless() || _strokes != null) return;
        _strokes = new EchoStrokeVisual[36];
        for (var i = 0; i < _strokes.Length; i++)
        {
            var go = new GameObject("MT_EchoStroke");
            go.transform.SetParent(parent, false);
            _strokes[i] = go.AddComponent<EchoStrokeVisual>();
            _strokes[i].Initialize();
            go.SetActive(false);
        }
    }
    internal static void Show(bool thrust, Vector3 start, Vector3 end, Color color, int pulse, float degrees)
    {
        // Calls made before Initialize, after Dispose or when headless do nothing.
        if (_strokes == null || !SwordPresentationConfig.SlashEffects) return;
        var stroke = _strokes[_next];
        _next = (_next + 1) % _strokes.Length;
        stroke.Show(thrust, start, end, color, pulse, degrees);
    }
    internal static void Dispose()
    {
        if (_strokes == null) return;
        for (var i = 0; i < _strokes.Length; i++)
            if (_strokes[i] != null) Object.Destroy(_strokes[i].gameObject);
        _strokes = null;
        _next = 0;
    }
}
