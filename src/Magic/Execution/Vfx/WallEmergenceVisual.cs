/*
 * Makes a temporary wall rise into place. On a peer that is not playing, Begin only sends an RPC
 * carrying the wall's ZDO id. On the client it adds this component once per wall, measures the
 * wall's height and places a copy that far below. It then hides the enabled originals with
 * forceRenderingOff. Update raises the copy with an ease-out. When the rise ends or the copy is
 * lost, the component destroys itself, and OnDisable shows the originals again and removes the
 * copy.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace PRIRONOR.Magic.Execution.Vfx;

/// <summary>
/// Local rise for a temporary wall. A copy rises from below while the real
/// renderers are hidden; once it arrives the copy is destroyed and the
/// originals are shown again. Dedicated servers do not instantiate the presentation.
/// </summary>
internal sealed class WallEmergenceVisual : MonoBehaviour
{
    private Renderer[] _originals;
    private GameObject _copy;
    private Vector3 _destination;
    private float _depth = 2.2f;
    private float _seconds = .5f;
    private float _age;

    internal static void Begin(GameObject wall)
    {
        if (wall == null) return;
        if (!ElementalVfxRpc.IsPlaying)
        {
            var nv = wall.GetComponent<ZNetView>();
            ElementalVfxRpc.Send(ElementalVisual.WallRise, wall.transform.position, Vector3.zero, 0f, 0f, 0f, 0f, default, default, "",
                nv != null && nv.IsValid() ? nv.GetZDO().m_uid : default);
            return;
        }
        if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects || wall.GetComponent<WallEmergenceVisual>() != null) return;
        var view = wall.AddComponent<WallEmergenceVisual>();
        view._destination = wall.transform.position;
        view._originals = wall.GetComponentsInChildren<Renderer>(true);
        float height = 0f;
        for (int i = 0; i < view._originals.Length; i++)
            if (view._originals[i] != null) height = Mathf.Max(height, view._originals[i].bounds.max.y - view._destination.y);
        // Depth scales with height so the rise speed stays near 4.4 m/s. For example, a top 3 m
        // above the pivot gives depth 3.2 and about 0.73 s.
        view._depth = Mathf.Max(2.2f, height + .20f);
        view._seconds = .5f * view._depth / 2.2f;
        view._copy = MagicFx.LocalCopy(wall, view._destination - Vector3.up * view._depth, wall.transform.rotation);
        // This bail-out happens before any original is hidden, so nothing needs restoring.
        if (view._copy == null) { Destroy(view); return; }
        view._copy.transform.localScale = wall.transform.lossyScale;
        for (int i = 0; i < view._originals.Length; i++)
            if (view._originals[i] != null && view._originals[i].enabled) view._originals[i].forceRenderingOff = true;
    }

    private void Update()
    {
        if (_copy == null) { Destroy(this); return; }
        _age += Time.deltaTime;
        float p = Mathf.Clamp01(_age / _seconds);
        // Quadratic ease-out, so p=0.5 gives 0.75 of the rise.
        float eased = 1f - (1f - p) * (1f - p);
        _copy.transform.position = _destination - Vector3.up * _depth * (1f - eased)
            + (p < 1f ? Random.insideUnitSphere * .04f : Vector3.zero);
        if (p >= 1f) Destroy(this);
    }

    /// <summary>
    /// Destroy(this) runs this method, which shows every original renderer again.
    /// </summary>
    private void OnDisable()
    {
        if (_originals != null)
            for (int i = 0; i < _originals.Length; i++) if (_originals[i] != null) _originals[i].forceRenderingOff = false;
        if (_copy != null) Destroy(_copy);
        _copy = null;
    }
}
