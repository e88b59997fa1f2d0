/*
 * Shows up to three food entries from a Player as icon-and-countdown widgets in a row. The
 * constructor builds all three widgets hidden. Refresh, called repeatedly, shows one widget per
 * food list index and updates its icon. It rewrites the timer text only when the value it would
 * display changes, which it tracks in _shownMinutes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Visual
{
    internal sealed class FoodColumnView
    {
        private const int Slots = 3;
        private const float Side = 44f;
        /// <summary>
        /// Each widget is 98 px wide, so a step of 104 leaves 6 px between widgets.
        /// </summary>
        private const float Step = 104f;
        private readonly GameObject[] _slots = new GameObject[Slots];
        private readonly Image[] _icons = new Image[Slots];
        private readonly Text[] _timers = new Text[Slots];
        /// <summary>
        /// -1 means nothing is shown yet, which forces the first Refresh of a visible slot to write
        /// its text.
        /// </summary>
        private readonly int[] _shownMinutes = { -1, -1, -1 };

        public FoodColumnView(RectTransform parent, Vector2 position)
        {
            for (var i = 0; i < Slots; i++)
            {
                var rect = new GameObject("Food_" + i, typeof(RectTransform))
                    .transform as RectTransform;
                rect.SetParent(parent, false);
                // Anchored and pivoted at the parent's bottom-left, so position is measured from
                // that corner.
                rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
                rect.sizeDelta = new Vector2(98f, Side);
                rect.anchoredPosition = position + new Vector2(i * Step, 0f);
                _slots[i] = rect.gameObject;

                var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image))
                    .transform as RectTransform;
                icon.SetParent(rect, false);
                icon.anchorMin = icon.anchorMax = icon.pivot = Vector2.zero;
                icon.sizeDelta = new Vector2(Side, Side);
                _icons[i] = icon.GetComponent<Image>();
                _icons[i].preserveAspect = true;
                _icons[i].raycastTarget = false;
                var shadow = icon.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.6f);
                shadow.effectDistance = new Vector2(1.5f, -1.5f);

                var time = new GameObject("Time", typeof(RectTransform)).transform as RectTransform;
                time.SetParent(rect, false);
                time.anchorMin = time.anchorMax = time.pivot = Vector2.zero;
                time.sizeDelta = new Vector2(52f, Side);
                // The timer area starts 4 px to the right of the 44 px icon.
                time.anchoredPosition = new Vector2(48f, 0f);
                var text = time.gameObject.AddComponent<Text>();
                text.font = HudFont.Get();
                text.fontSize = 16;
                text.fontStyle = FontStyle.Bold;
                text.alignment = TextAnchor.MiddleLeft;
                text.color = Color.white;
                text.raycastTarget = false;
                var outline = time.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
                outline.effectDistance = new Vector2(1.4f, -1.4f);
                _timers[i] = text;

                // Starts hidden; Refresh activates it when a food occupies this index.
                _slots[i].SetActive(false);
            }
        }

        public void Refresh(Player player)
        {
            // A null player, or a null food list, hides every slot.
            var foods = player != null ? player.GetFoods() : null;
            for (var i = 0; i < Slots; i++)
            {
                // Slots map directly to list indices, so a null entry or a missing item hides that
                // slot without shifting later foods left.
                var present = foods != null && i < foods.Count
                    && foods[i] != null && foods[i].m_item != null;
                if (_slots[i].activeSelf != present) _slots[i].SetActive(present);
                if (!present)
                {
                    // Reset so that a food reappearing here rewrites its timer, even if the value
                    // matches the last one shown.
                    _shownMinutes[i] = -1;
                    continue;
                }
                var food = foods[i];
                var icon = food.m_item.GetIcon();
                if (_icons[i].sprite != icon) _icons[i].sprite = icon;
                var seconds = Mathf.CeilToInt(food.m_time);
                // Keeps the two display modes apart: up to 60 s the bucket is the second count
                // itself, and above that it is 1000 plus the minutes rounded up. For example, 45 s
                // gives 45 ("45s"), while 61 s and 120 s both give 1002 ("2m"), so the text is not
                // rewritten between them.
                var bucket = seconds <= 60 ? seconds : 1000 + Mathf.CeilToInt(seconds / 60f);
                if (bucket == _shownMinutes[i]) continue;
                _shownMinutes[i] = bucket;
                _timers[i].text = seconds <= 60
                    ? seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "s"
                    : Mathf.CeilToInt(seconds / 60f).ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + "m";
            }
        }
    }
}
