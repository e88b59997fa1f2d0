/*
 * Keeps a ring of 64 text objects cloned from the owner's world-text template and animates them on
 * screen. Initialize must run first. It fills the slots, registers the instance as the static
 * Current read by the patch, and stores the native max text distance before widening it. Show
 * claims the next slot in the ring, overwriting the oldest. Each LateUpdate projects every active
 * slot's world origin to the screen and derives drift, rise, pop scale, tilt and fade from its
 * age. OnDisable hides all numbers. OnDestroy unregisters the instance and destroys the clones.
 */
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Hud.Kernel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Visual;

/// Presentation-only HUD copies; the vanilla DamageText pool remains the single event source.
internal sealed class ImpactNumberPool : MonoBehaviour
{
    /// <summary>
    /// With more than 64 live numbers, Show reuses the oldest slot and cuts its animation short.
    /// </summary>
    private const int Capacity = 64;
    /// <summary>
    /// Indexed like the motion profiles by kind minus 1000, clamped into range.
    /// </summary>
    private static readonly Color[] Colors =
    {
        Color.white, new(1f, .18f, .15f), new(1f, .18f, .15f), new(1f, .18f, .15f),
        new(.45f, .95f, .25f), new(1f, .55f, .15f), new(.55f, .9f, 1f),
    };
    private readonly Slot[] _slots = new Slot[Capacity];
    private int _next;
    internal static ImpactNumberPool Current { get; private set; }
    internal DamageText Owner { get; private set; }
    internal float NativeRange { get; private set; }

    internal void Initialize(DamageText owner)
    {
        Owner = owner;
        Current = this;
        NativeRange = owner.m_maxTextDistance;
        // For example, a native 30 with a configured range of 50 becomes 82.
        owner.m_maxTextDistance = Mathf.Max(NativeRange, MTHudPlugin.DamageNumberRange.Value + 32f);
        for (int i = 0; i < _slots.Length; i++)
        {
            GameObject go = Instantiate(owner.m_worldTextBase, owner.transform);
            // raycastTarget false keeps the numbers out of UI pointer raycasts.
            TMP_Text text = go.GetComponent<TMP_Text>(); text.raycastTarget = false; text.fontStyle |= FontStyles.Bold | FontStyles.Italic;
            _slots[i] = new Slot { Object = go, Transform = go.transform, Text = text }; go.SetActive(false);
        }
    }

    internal void Show(Vector3 point, string text, CombatNumberKind kind, float distance)
    {
        // The index wraps from 63 back to 0.
        Slot slot = _slots[_next]; _next = (_next + 1) % Capacity; slot.Origin = point; slot.Age = 0f;
        // Side picks left or right for both drift and tilt.
        slot.Side = UnityEngine.Random.value < .5f ? -1f : 1f; slot.Motion = ImpactMotionRules.For(kind);
        int i = Mathf.Clamp((int)kind - 1000, 0, Colors.Length - 1); slot.Color = Colors[i];
        // Font size shrinks with distance: 1x at 0, 0.9x at 12.5, and 0.8x at 25 or more.
        slot.Text.text = text; slot.Text.color = slot.Color; slot.Text.fontSize = Owner.m_largeFontSize * slot.Motion.Size * Mathf.Lerp(1f, .8f, Mathf.Clamp01(distance / 25f));
        // The object stays inactive here; LateUpdate activates it only when its origin projects
        // onto the screen.
        slot.Active = true; slot.Object.SetActive(false);
    }

    private void LateUpdate()
    {
        Camera camera = Utils.GetMainCamera(); Player player = Player.m_localPlayer;
        // The widened distance is reapplied every frame, so changes to the configured range take
        // effect.
        if (camera == null || player == null) { Hide(); return; } float budget=MTHudPlugin.DamageNumberRange.Value,cap=Mathf.Max(NativeRange,budget+32f); if(Owner.m_maxTextDistance!=cap)Owner.m_maxTextDistance=cap;
        // Offsets scale with screen height relative to 1080 pixels.
        float scale = Screen.height / 1080f;
        for (int i = 0; i < _slots.Length; i++)
        {
            Slot s = _slots[i]; if (s == null || !s.Active) continue; s.Age += Time.deltaTime; float p = s.Age / s.Motion.Duration;
            // A slot retires when its animation ends, when the HUD is hidden, or when the player
            // is farther than the range from the number's origin.
            if (p >= 1f || global::Hud.IsUserHidden() || (player.transform.position - s.Origin).sqrMagnitude > budget * budget) { s.Active = false; s.Object.SetActive(false); continue; }
            Vector3 screen = Utils.WorldToScreenPointScaled(camera, s.Origin);
            // z above zero means the point lies in front of the camera.
            bool visible = screen.z > 0f && screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
            s.Object.SetActive(visible);
            if (!visible) continue; screen.x += s.Side * s.Motion.Drift * p * scale;
            screen.y += s.Motion.Vertical(p) * scale; s.Transform.position = screen;
            // Scale rises from 0.6 to 1.25 by p 0.12 (0.925 at p 0.06), then eases back to 1 by p
            // 0.37.
            float pop=p<.12f?Mathf.Lerp(.6f,1.25f,p/.12f):Mathf.Lerp(1.25f,1f,Mathf.Clamp01((p-.12f)/.25f));s.Transform.localScale=new Vector3(pop,pop,1f);
            s.Transform.localRotation=Quaternion.Euler(0f,0f,s.Side*5f*(1f-p));
            Color color = s.Color;
            // Fades in over the first 6% and out over the last 28%; at p 0.86 alpha is 0.5.
            color.a = Mathf.Min(Mathf.Clamp01(p / .06f), Mathf.Clamp01((1f - p) / .28f));
            s.Text.color = color;
        }
    }
    private void Hide()
    {
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i] != null && _slots[i].Active) { _slots[i].Active = false; _slots[i].Object.SetActive(false); }
    }

    private void OnDisable() => Hide();
    /// <summary>
    /// Current is cleared only if it still points here, so a newer pool stays registered.
    /// </summary>
    private void OnDestroy() { if (Current == this) Current = null; for (int i = 0; i < _slots.Length; i++) if (_slots[i] != null && _slots[i].Object != null) Destroy(_slots[i].Object); }

    /// <summary>
    /// Per-number state is mutated in place and reused across Show calls.
    /// </summary>
    private sealed class Slot
    {
        internal GameObject Object; internal Transform Transform; internal TMP_Text Text;
        internal Vector3 Origin; internal ImpactMotion Motion; internal Color Color;
        internal float Age, Side; internal bool Active;
    }
}
