/*
 * Draws a small row of status-effect icons above a character's nameplate label, as a component on
 * the label's own GameObject. Bind adds the component, and Initialize builds three icon slots, a
 * "+N" overflow text and a one-line message. Each slot has a radial timer overlay and a number
 * counter. Update calls Refresh ten times per second of unscaled time. Refresh asks
 * ActorEffectRegistry which effects are active on the actor, fills the slots, and sets a target
 * alpha that Update eases the row toward. The static Views and ByActor collections track live
 * instances, so Clear can tear them down and HasVisibleRow can answer per actor.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Foundation.Presentation
{
    internal sealed class ActorEffectBadgeView : MonoBehaviour
    {
        /// <summary>
        /// Number of icon slots; every per-slot array is sized by this, and further active effect
        /// families only raise the overflow count.
        /// </summary>
        private const int VisibleLimit = 3;
        private const float IconSize = 32f;
        /// <summary>
        /// Horizontal distance between slot centres; Refresh adds 22 when any counter is showing,
        /// so 36 becomes 58 to make room for the digits drawn beside each icon.
        /// </summary>
        private const float IconSpacing = 36f;
        private static readonly List<ActorEffectBadgeView> Views = new List<ActorEffectBadgeView>();
        private static readonly Dictionary<Character, ActorEffectBadgeView> ByActor = new Dictionary<Character, ActorEffectBadgeView>();
        /// <summary>
        /// Display strings indexed by counter value; Refresh clamps values to 0..10 so the index
        /// stays in range, and a value of 0 disables the counter instead.
        /// </summary>
        private static readonly string[] CounterDigits =
        {
            "", "1", "2", "3", "4", "5",
            "6", "7", "8", "9", "10"
        };

        private Character _actor;
        private ZNetView _view;
        private TMP_Text _label;
        private TMP_Text _overflow;
        private TMP_Text _message;
        private string _messageId;
        private string _language;
        private RectTransform _row;
        private Image[] _icons;
        private Image[] _timers;
        private TMP_Text[] _counters;
        /// <summary>
        /// Last value written to each counter slot, so text and colour are only rewritten when the
        /// number changes.
        /// </summary>
        private readonly int[] _counterValues = new int[VisibleLimit];
        private CanvasGroup _fade;
        /// <summary>
        /// Effect families already placed during the current Refresh; an effect whose Family is
        /// listed is skipped, so one family takes at most one slot.
        /// </summary>
        private readonly List<string> _seenIcons = new List<string>();
        /// <summary>
        /// Prebuilt "+N" strings from Reserve, indexed by how many families did not fit.
        /// </summary>
        private string[] _overflowText = System.Array.Empty<string>();
        /// <summary>
        /// Unscaled time of the next Refresh; setting it to 0 forces a refresh on the next Update.
        /// </summary>
        private float _next;
        /// <summary>
        /// Alpha the row fades toward: 1 when any effect is shown, 0 when hidden.
        /// </summary>
        private float _target;

        internal static bool HasVisibleRow(Character actor)
        {
            // A row that is fading out is still active in the hierarchy, so the _target check
            // makes it count as hidden as soon as Refresh decides to hide it.
            return ByActor.TryGetValue(actor, out var view) && view != null &&
                   view._row != null && view._row.gameObject.activeInHierarchy &&
                   view._target > 0f;
        }

        /// <summary>
        /// Nameplate callback that attaches a view unless an enabled one is already on the label.
        /// Clear disables views before their deferred Destroy, so a label whose old view is about
        /// to go gets a fresh one instead of being skipped.
        /// </summary>
        internal static void Bind(Character actor, TMP_Text label)
        {
            if (actor == null || label == null) return;
            var existing = label.GetComponent<ActorEffectBadgeView>();
            if (existing != null && existing.enabled) return;
            label.gameObject.AddComponent<ActorEffectBadgeView>().Initialize(actor, label);
        }

        private void Initialize(Character actor, TMP_Text label)
        {
            // ByActor keeps only the newest view for an actor; OnDestroy removes the entry only if
            // it still points at this view.
            Views.Add(this);
            _actor = actor;
            _label = label;
            _view = actor.GetComponent<ZNetView>();
            ByActor[actor] = this;
            ActorEffectRegistry.Changed += RegistryChanged;
            // Reserve must run before the first Refresh so the overflow strings and the
            // seen-family list match the registry size.
            Reserve();
            var row = new GameObject(
                "MT_ActorEffects",
                typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            _row = (RectTransform)row.transform;
            _row.SetParent(label.transform, false);
            // Keep the original label at its bottom edge. The effect row grows
            // upward over the else-empty nameplate space instead of changing
            // the baseline other mods may position names against.
            _row.anchorMin = _row.anchorMax = new Vector2(.5f, 1f);
            _row.pivot = new Vector2(.5f, 0f);
            // The row sits 6 units above the label's top edge, and with the bottom pivot its
            // 64-unit height extends upward.
            _row.anchoredPosition = new Vector2(0f, 6f);
            _row.sizeDelta = new Vector2(310f, 64f);
            var background = row.GetComponent<Image>();
            background.color = Color.clear;
            background.raycastTarget = false;
            _fade = row.GetComponent<CanvasGroup>();
            // The CanvasGroup alpha is what Update fades, and it blocks no raycasts, so the row
            // never intercepts input.
            _fade.alpha = 0f;
            _fade.blocksRaycasts = false;
            _fade.interactable = false;
            _icons = new Image[VisibleLimit];
            _timers = new Image[VisibleLimit];
            _counters = new TMP_Text[VisibleLimit];
            for (var i = 0; i < VisibleLimit; i++)
            {
                var icon = new GameObject("Effect", typeof(RectTransform), typeof(Image), typeof(Outline));
                icon.transform.SetParent(_row, false);
                var image = icon.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;
                image.enabled = false;
                // Icons anchor to the row's bottom centre; Refresh sets each x offset so the
                // visible slots stay centred.
                image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(.5f, 0f);
                image.rectTransform.sizeDelta = new Vector2(IconSize, IconSize);
                var outline = icon.GetComponent<Outline>();
                outline.effectColor = new Color(.12f, .08f, .04f, 1f);
                outline.effectDistance = new Vector2(1f, -1f);
                _icons[i] = image;

                // The timer overlay stretches over the whole icon, reuses the icon's sprite and
                // fills clockwise from the top as a dark translucent cover. Refresh sets
                // fillAmount to 1 minus the remaining value, so 0.25 remaining covers three
                // quarters of the icon.
                var timerObject = new GameObject("Timer", typeof(RectTransform), typeof(Image));
                timerObject.transform.SetParent(icon.transform, false);
                var timer = timerObject.GetComponent<Image>();
                timer.raycastTarget = false;
                timer.enabled = false;
                timer.type = Image.Type.Filled;
                timer.fillMethod = Image.FillMethod.Radial360;
                timer.fillOrigin = (int)Image.Origin360.Top;
                timer.fillClockwise = true;
                timer.preserveAspect = true;
                timer.color = new Color(0f, 0f, 0f, .62f);
                var timerRect = timer.rectTransform;
                timerRect.anchorMin = Vector2.zero;
                timerRect.anchorMax = Vector2.one;
                timerRect.offsetMax = timerRect.offsetMin = Vector2.zero;
                _timers[i] = timer;
                // The object is created inactive so the TextMeshProUGUI component's Awake is
                // deferred until its font and style are set. It is then activated with the text
                // disabled until a counter is non-zero.
                var counterObject = new GameObject("Counter", typeof(RectTransform));
                counterObject.SetActive(false);
                counterObject.transform.SetParent(icon.transform, false);
                var text = counterObject.AddComponent<TextMeshProUGUI>();
                text.font = label.font;
                text.fontSharedMaterial = label.fontSharedMaterial;
                text.fontSize = 20f;
                text.fontStyle = FontStyles.Bold;
                text.alignment = TextAlignmentOptions.Left;
                text.raycastTarget = false;
                text.outlineColor = new Color(.08f, .04f, .03f);
                text.outlineWidth = .25f;
                text.rectTransform.sizeDelta = new Vector2(28f, IconSize);
                text.rectTransform.anchoredPosition = new Vector2(28f, 0f);
                _counters[i] = text;
                counterObject.SetActive(true);
                text.enabled = false;
            }

            var overflow = new GameObject("Overflow", typeof(RectTransform));
            overflow.SetActive(false);
            overflow.transform.SetParent(_row, false);
            _overflow = overflow.AddComponent<TextMeshProUGUI>();
            // Prefers the shared font from MtFonts and falls back to the nameplate label's font
            // when that returns null.
            var tmp = MtFonts.Tmp();
            _overflow.font = tmp != null ? tmp : label.font;
            _overflow.fontSharedMaterial = tmp != null ? tmp.material : label.fontSharedMaterial;
            overflow.SetActive(true);
            _overflow.fontSize = 14f;
            _overflow.alignment = TextAlignmentOptions.Center;
            _overflow.color = new Color(1f, .95f, .8f);
            _overflow.raycastTarget = false;
            _overflow.outlineColor = new Color(.08f, .06f, .03f, 1f);
            _overflow.outlineWidth = .25f;
            _overflow.rectTransform.sizeDelta = new Vector2(IconSize, IconSize);
            _overflow.rectTransform.anchorMin = _overflow.rectTransform.anchorMax = new Vector2(.5f, 0f);

            var message = new GameObject("StateMessage", typeof(RectTransform));
            message.SetActive(false);
            message.transform.SetParent(_row, false);
            _message = message.AddComponent<TextMeshProUGUI>();
            _message.font = _overflow.font;
            _message.fontSharedMaterial = _overflow.fontSharedMaterial;
            _message.fontSize = 12f;
            _message.alignment = TextAlignmentOptions.Center;
            _message.color = _overflow.color;
            _message.raycastTarget = false;
            _message.outlineColor = _overflow.outlineColor;
            _message.outlineWidth = .25f;
            _message.rectTransform.sizeDelta = new Vector2(310f, 20f);
            _message.rectTransform.anchorMin = _message.rectTransform.anchorMax = new Vector2(.5f, 0f);
            // The message centre sits at y 48, above the icons, whose 32-unit height is centred at
            // y 16, so the two do not overlap.
            _message.rectTransform.anchoredPosition = new Vector2(0f, 48f);
            message.SetActive(true);
            _row.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (_actor == null || _label == null) return;
            // Throttled to every 0.1 s of unscaled time, so pausing or slowing game time does not
            // stop updates.
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + .1f;
                Refresh();
            }

            if (_fade != null && _fade.alpha != _target)
            {
                // Moves at 10 alpha units per second, so a full fade takes 0.1 s; at 0 the row is
                // deactivated.
                _fade.alpha = Mathf.MoveTowards(_fade.alpha, _target, Time.unscaledDeltaTime * 10f);
                if (_fade.alpha == 0f) _row.gameObject.SetActive(false);
            }
        }

        private void Refresh()
        {
            if (_actor == null || _label == null || _icons == null) return;
            var local = Player.m_localPlayer;
            // Another player is relevant only when both it and the local player have PvP on. Any
            // other character is relevant only when BaseAI.IsEnemy reports it hostile to the local
            // player.
            var relevant = local != null &&
                           (_actor is Player player
                               ? local.IsPVPEnabled() && player.IsPVPEnabled()
                               : BaseAI.IsEnemy(local, _actor));
            // 625 is 25 squared, so characters farther than 25 units away are hidden. Hiding only
            // lowers _target; the icons keep their old state while Update fades the row out.
            if (_actor.IsDead() || _actor == (Character)local || !relevant ||
                local == null || (_actor.transform.position -
                                  local.transform.position).sqrMagnitude > 625f)
            {
                _target = 0f;
                return;
            }

            // zdo is null when the network view is missing or invalid, and that null is passed on
            // to the registry calls and the variant check below.
            var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            int count = 0, shown = 0;
            bool anyCounter = false;
            string message = null;
            _seenIcons.Clear();
            // Snapshots are visited in registry order; count tallies distinct active families, and
            // shown counts those that got a slot, up to VisibleLimit.
            for (var level = 0; level < ActorEffectRegistry.All.Count; level++)
            {
                var snapshot = ActorEffectRegistry.All[level];
                if (snapshot.Sprite == null || !ActorEffectRegistry.Active(_actor, zdo, snapshot)) continue;
                // The message comes from the first active snapshot and is taken before the family
                // check, so a duplicate-family effect can still supply it.
                if (message == null) message = snapshot.Definition.Id;
                                if (_seenIcons.Contains(snapshot.Family)) continue;
                _seenIcons.Add(snapshot.Family);
                count++;
                if (shown < VisibleLimit)
                {
                    // The variant sprite is used only when the snapshot has one, the ZDO exists,
                    // and the integer stored under VariantKey reaches the definition's
                    // VariantMinimum.
                    var sprite = snapshot.VariantSprite != null && zdo != null &&
                                 zdo.GetInt(snapshot.VariantKey, 0) >=
                                 snapshot.Definition.VariantMinimum
                        ? snapshot.VariantSprite : snapshot.Sprite;
                    if (_icons[shown].sprite != sprite) _icons[shown].sprite = sprite;
                    // Counts above 10 show as 10, and negative counts as 0.
                    var amount = Mathf.Clamp(
                        ActorEffectRegistry.Counter(zdo, snapshot, local),
                        0, CounterDigits.Length - 1);
                    var counter = _counters[shown];
                    counter.enabled = amount > 0;
                    anyCounter |= amount > 0;
                    if (_counterValues[shown] != amount)
                    {
                        _counterValues[shown] = amount;
                        counter.text = CounterDigits[amount];
                        // Counters at or above the definition's CounterAlertFrom are drawn red,
                        // and lower ones white.
                        counter.color = amount >= snapshot.Definition.CounterAlertFrom
                            ? new Color(1f, .18f, .15f) : Color.white;
                    }
                    var remaining = ActorEffectRegistry.Remaining(zdo, snapshot);
                    var timer = _timers[shown];
                    // A negative remaining value hides the timer overlay for this slot.
                    timer.enabled = remaining >= 0f;
                    if (remaining >= 0f)
                    {
                        if (timer.sprite != sprite) timer.sprite = sprite;
                        timer.fillAmount = 1f - remaining;
                    }
                    shown++;
                }
            }

            var language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
            // Re-localizes only when the leading effect id or the selected language changes; with
            // no active effect the message is cleared.
            if (message != _messageId || language != _language)
            {
                _messageId = message;
                _language = language;
                _message.text = message != null ? ActorEffectText.Message(message) : string.Empty;
            }

            // tiers counts the positions to lay out, including the "+N" slot when some families
            // did not fit.
            var tiers = shown + (count > shown ? 1 : 0);
            var spacing = IconSpacing + (anyCounter ? 22f : 0f);
            for (var i = 0; i < VisibleLimit; i++)
            {
                _icons[i].enabled = i < shown;
                if (i >= shown) _counters[i].enabled = false;
                if (i >= shown) _timers[i].enabled = false;
                if (i < shown)
                {
                    // Centres the tiers around x 0. For example, 3 shown of 5 families with no
                    // counters gives tiers 4 and x positions -54, -18 and 18, with the overflow at
                    // 54.
                    var slot = new Vector2((i - (tiers - 1) * .5f) * spacing, 16f);
                    if (_icons[i].rectTransform.anchoredPosition != slot)
                        _icons[i].rectTransform.anchoredPosition = slot;
                }
            }

            _overflow.enabled = count > shown;
            if (_overflow.enabled)
            {
                // In the example above, count minus shown gives index 2, so the text is "+2"; the
                // Min keeps the index inside the array.
                _overflow.text = _overflowText[Mathf.Min(count - shown, _overflowText.Length - 1)];
                _overflow.rectTransform.anchoredPosition = new Vector2(
                    (shown - (tiers - 1) * .5f) * spacing, 16f);
            }

            _target = count > 0 ? 1f : 0f;
            // The row is activated here, but only Update deactivates it, once the fade reaches 0.
            if (_target > 0f) _row.gameObject.SetActive(true);
        }

        private void OnDisable()
        {
            // Hides the row at once rather than fading, since Update does not run while the
            // component is disabled.
            if (_row != null) _row.gameObject.SetActive(false);
            if (_fade != null) _fade.alpha = 0f;
        }

        /// <summary>
        /// Forces a refresh on the first Update after re-enabling.
        /// </summary>
        private void OnEnable() => _next = 0f;

        /// <summary>
        /// Only ever grows the buffers. _overflowText ends up with one more entry than there are
        /// registered effects, so a "+N" string exists for every possible overflow count; with 7
        /// effects it holds "+0" to "+7".
        /// </summary>
        private void Reserve()
        {
            if (_seenIcons.Capacity < ActorEffectRegistry.All.Count)
                _seenIcons.Capacity = ActorEffectRegistry.All.Count;
            if (_overflowText.Length <= ActorEffectRegistry.All.Count)
            {
                _overflowText = new string[ActorEffectRegistry.All.Count + 1];
                for (var i = 0; i < _overflowText.Length; i++) _overflowText[i] = "+" + i;
            }
        }

        /// <summary>
        /// Handler for ActorEffectRegistry.Changed; it resizes the buffers and refreshes
        /// immediately instead of waiting for the next 0.1 s tick.
        /// </summary>
        private void RegistryChanged()
        {
            Reserve();
            _next = 0f;
            Refresh();
        }

        private void OnDestroy()
        {
            ActorEffectRegistry.Changed -= RegistryChanged;
            Views.Remove(this);
            // ReferenceEquals bypasses Unity's overloaded null test, so the entry is still removed
            // when the Character has already been destroyed.
            if (!ReferenceEquals(_actor, null) && ByActor.TryGetValue(_actor, out var current) && ReferenceEquals(current, this)) ByActor.Remove(_actor);
            // The row is a child of the label's GameObject, which outlives this component, so it
            // is destroyed explicitly.
            if (_row != null) Object.Destroy(_row.gameObject);
        }

        internal static void Clear()
        {
            // Each view is disabled before Destroy because Destroy takes effect later in the
            // frame; disabling hides its row at once and lets Bind replace it. Both collections
            // are then emptied outright, so the later OnDestroy removals find nothing to remove.
            for (var i = Views.Count - 1; i >= 0; i--)
            {
                if (Views[i] != null)
                {
                    Views[i].enabled = false;
                    Object.Destroy(Views[i]);
                }
            }
            Views.Clear();
            ByActor.Clear();
        }
    }
}
