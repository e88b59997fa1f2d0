/*
 * Builds and updates a top-left panel of eight square hotbar cells, with two larger cells below
 * them for the items a Player holds in each hand. The constructor creates every cell once under a
 * single root. Refresh is then called repeatedly to push the items at inventory grid row 0 into
 * the hotbar cells, and the two hand items, read through Harmony field references, into the hand
 * cells. Each Cell remembers the label and stack count it last showed, so a repeated refresh
 * rewrites text only when a value changes. Destroy removes the root and every cell with it.
 */
using System;
using HarmonyLib;
using PRIRONOR.Hud.Bar;
using PRIRONOR.Hud.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Visual
{
    internal sealed class EquipmentDockView
    {
        /// <summary>
        /// Number of hotbar cells; Refresh reads inventory grid positions (0,0) through (7,0).
        /// </summary>
        private const int Slots = 8;
        /// <summary>
        /// Edge length of a hotbar cell; the constructor places cells 60 px apart, so eight cells
        /// span 7 × 60 + 54 = 474 px inside the 480 px root.
        /// </summary>
        private const float Side = 54f;
        private const float Gap = 6f;
        /// <summary>
        /// Hand cells are larger and sit at x 0 and 68, leaving 68 − 62 = 6 px between them.
        /// </summary>
        private const float HandSide = 62f;
        private static readonly Color Back = new Color(0.86f, 0.76f, 0.58f, 0.95f);
        private static readonly Color Edge = new Color(0.24f, 0.15f, 0.08f, 0.95f);
        /// <summary>
        /// Border color Show uses when the item's m_equipped flag is set; otherwise it uses Edge.
        /// </summary>
        private static readonly Color EquippedEdge = new Color(1f, 0.78f, 0.25f, 1f);
        private static readonly Color Tinta = new Color(0.18f, 0.12f, 0.06f, 1f);
        /// <summary>
        /// Reads Humanoid.m_leftItem directly; Refresh passes a Player here, so Player has to
        /// derive from Humanoid for this to compile.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        private readonly RectTransform _root;
        private readonly Cell _left;
        private readonly Cell _right;
        /// <summary>
        /// Filled in index order, so _slots[i] always shows inventory grid position (i, 0).
        /// </summary>
        private readonly Cell[] _slots = new Cell[Slots];

        public EquipmentDockView(Transform parent)
        {
            _root = new GameObject("MT_EquipmentDock", typeof(RectTransform)).transform as RectTransform;
            _root.SetParent(parent, false);
            // Top-left anchor and pivot make anchoredPosition (20, -20) sit 20 px right of and 20
            // px down from the parent's top-left corner.
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0f, 1f);
            _root.anchoredPosition = new Vector2(20f, -20f);
            _root.sizeDelta = new Vector2(480f, 142f);

            // Hotbar row at y 0; the hand cells go at y -74, which is 20 px below the bottom of
            // the 54 px cells.
            for (var i = 0; i < Slots; i++)
                _slots[i] = CreateCell(new Vector2(i * 60f, 0f), Side);
            _left = CreateCell(new Vector2(0f, -74f), HandSide);
            _right = CreateCell(new Vector2(68f, -74f), HandSide);
            // Hand labels are set once here; Refresh only relabels the hotbar cells.
            SetKey(_left, Tr.LeftHand);
            SetKey(_right, Tr.RightHand);
        }

        public void SetVisible(bool visible)
        {
            // Skips SetActive when the state already matches, so calling this every frame costs
            // only a comparison.
            if (_root.gameObject.activeSelf != visible)
                _root.gameObject.SetActive(visible);
        }

        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        /// <summary>
        /// Dereferences player directly; a null inventory from it leaves every hotbar cell shown as
        /// empty.
        /// </summary>
        public void Refresh(Player player, bool skillsWithAlt)
        {
            var inventory = player.GetInventory();
            for (var i = 0; i < Slots; i++)
            {
                // Labels are recomputed on each refresh because they depend on skillsWithAlt;
                // SetKey skips the text write when the same string instance comes back.
                SetKey(_slots[i], HotbarInputRules.ItemLabel(i, skillsWithAlt));
                Show(_slots[i], inventory?.GetItemAt(i, 0));
            }
            // Hand items come from the Humanoid fields rather than the inventory grid, so one item
            // can appear in both a hotbar cell and a hand cell.
            Show(_left, LeftItem(player));
            Show(_right, RightItem(player));
        }

        /// <summary>
        /// Shows item in cell, or clears the cell when item is null; sprite, enabled state, count
        /// text and durability visibility are written only when they differ from what is shown.
        /// </summary>
        private static void Show(Cell cell, ItemDrop.ItemData item)
        {
            var present = item != null;
            var icon = present ? item.GetIcon() : null;
            if (cell.Icon.sprite != icon) cell.Icon.sprite = icon;
            if (cell.Icon.enabled != present) cell.Icon.enabled = present;
            // The && short-circuit keeps a null item from being dereferenced, so an empty cell
            // keeps the plain Edge border.
            cell.Border.color = present && item.m_equipped ? EquippedEdge : Edge;

            // Only items whose max stack is above 1 show a count; for example, max stack 100 with
            // m_stack 15 shows "15", while a single-stack item gives 0 and an empty label.
            var amount = present && item.m_shared.m_maxStackSize > 1 ? item.m_stack : 0;
            // ShownAmount starts at -1, so the first call always writes the text, even when amount
            // is 0.
            if (amount != cell.ShownAmount)
            {
                cell.ShownAmount = amount;
                cell.Amount.text = amount > 0
                    ? amount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty;
            }

            // The strip appears only for items whose shared data enables durability, and it is
            // hidden for empty cells.
            var degradable = present && item.m_shared.m_useDurability;
            if (cell.DurabilityRoot.activeSelf != degradable)
                cell.DurabilityRoot.SetActive(degradable);
            if (degradable)
            {
                // Clamped to 0..1 because fillAmount is a fraction; below 0.25 the bar turns red,
                // so 0.2 shows red and 0.25 shows off-white.
                var pct = Mathf.Clamp01(item.GetDurabilityPercentage());
                cell.Durability.fillAmount = pct;
                cell.Durability.color = pct < 0.25f
                    ? new Color(0.9f, 0.25f, 0.2f) : new Color(0.95f, 0.95f, 0.9f);
            }
        }

        /// <summary>
        /// Compares by reference, not by value: an equal string built anew on each call still
        /// causes a text write, while a cached or constant string avoids it.
        /// </summary>
        private static void SetKey(Cell cell, string key)
        {
            if (ReferenceEquals(cell.ShownKey, key)) return;
            cell.ShownKey = key;
            cell.Key.text = key;
        }

        /// <summary>
        /// Children are created in draw order (border image, background, icon, durability strip,
        /// then the two labels), so each later child renders over the earlier ones.
        /// </summary>
        private Cell CreateCell(Vector2 position, float side)
        {
            var cell = new Cell();
            var rect = new GameObject("Slot", typeof(RectTransform), typeof(Image)).transform as RectTransform;
            rect.SetParent(_root, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(side, side);
            rect.anchoredPosition = position;

            cell.Border = rect.GetComponent<Image>();
            cell.Border.sprite = HudSprites.White;
            cell.Border.color = Edge;
            cell.Border.raycastTarget = false;

            // The background is inset 2 px, which leaves a 2 px frame of the border color visible;
            // the icon sits 6 px in.
            var back = Child(rect, "Back", 2f, Back);
            cell.Icon = Child(rect, "Icon", 6f, Color.white);
            cell.Icon.preserveAspect = true;
            cell.Icon.enabled = false;

            // Stretched along the bottom edge: the offsets place it from x 5 to side − 5 and y 4
            // to 7, a strip 3 px high and 44 px wide in a 54 px cell.
            var durability = new GameObject("Durability", typeof(RectTransform), typeof(Image)).transform as RectTransform;
            durability.SetParent(rect, false);
            durability.anchorMin = new Vector2(0f, 0f);
            durability.anchorMax = new Vector2(1f, 0f);
            durability.pivot = new Vector2(0.5f, 0f);
            durability.offsetMin = new Vector2(5f, 4f);
            durability.offsetMax = new Vector2(-5f, 7f);
            durability.GetComponent<Image>().sprite = HudSprites.White;
            durability.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            cell.DurabilityRoot = durability.gameObject;
            cell.Durability = Child(durability, "Fill", 0f, Color.white);
            // A horizontal filled image lets Show shrink the bar just by setting fillAmount.
            cell.Durability.type = Image.Type.Filled;
            cell.Durability.fillMethod = Image.FillMethod.Horizontal;
            // Hidden until Show finds an item that uses durability.
            cell.DurabilityRoot.SetActive(false);

            // Both labels cover the whole cell and are shifted by their offset. The key label
            // aligns top-left; the count aligns bottom-right and moves 4 px left and 8 px up,
            // above the durability strip.
            cell.Key = Label(rect, "Key", 11, TextAnchor.UpperLeft, Tinta,
                new Vector2(4f, -2f));
            cell.Amount = Label(rect, "Amount", 12, TextAnchor.LowerRight, Tinta,
                new Vector2(-4f, 8f));
            back.raycastTarget = false;
            return cell;
        }

        /// <summary>
        /// Makes a full-stretch image child inset equally on every side; an inset of 6 in a 54 px
        /// cell gives a 42 px square, and an inset of 0 fills the parent.
        /// </summary>
        private static Image Child(RectTransform parent, string name, float inset, Color color)
        {
            var rect = new GameObject(name, typeof(RectTransform), typeof(Image)).transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
            var image = rect.GetComponent<Image>();
            image.sprite = HudSprites.White;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// The same vector goes to offsetMin and offsetMax, so the label keeps the parent's size
        /// and is only shifted; the overflow modes stop short labels from wrapping or being
        /// clipped.
        /// </summary>
        private static Text Label(RectTransform parent, string name, int size,
            TextAnchor anchor, Color color, Vector2 offset)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offset;
            rect.offsetMax = offset;
            var text = rect.gameObject.AddComponent<Text>();
            text.font = HudFont.Get();
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.alignment = anchor;
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            var outline = rect.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 0.95f, 0.85f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        /// <summary>
        /// Holds per-cell references so Show and SetKey can update without searching the hierarchy;
        /// ShownKey and ShownAmount record the last displayed values.
        /// </summary>
        private sealed class Cell
        {
            public Image Border;
            public Image Icon;
            public Image Durability;
            public GameObject DurabilityRoot;
            public Text Key;
            public Text Amount;
            public string ShownKey;
            public int ShownAmount = -1;
        }
    }
}
