/*
 * Converts the comma-separated gift string to and from two parallel lists, prefab names and
 * qualities, kept at matching indexes. ReadInto parses the string and stops at MaxGifted entries;
 * Write turns the lists back into text. Replace swaps out the newest entry whose slot kind
 * matches, using the key SlotKind computes and the caller's slotKindOf callback. Replace relies on
 * both lists having the same length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRIRONOR.Companions.Backpack
{
    // 役目: Gifted = "prefab@quality,prefab@quality,..." の並びを 列に読み、列から並びに戻す。
    //       そして Give の末尾にある「同じ携行欄なら差し替え」を、列の上の操作として持つ。
    // 境界: ZDO と MonoBehaviour には触れない。
    internal static class GiftRules
    {
        /// <summary>
        /// ReadInto applies this cap when reading. Replace does not check it, so it can grow the
        /// lists past eight; UpgradeRules.SetQuality trims back to it.
        /// </summary>
        internal const int MaxGifted = 8;

        // 役目: data の並びから prefabs/qualities の 2 つの列を作り変える。
        // 退避: data が空なら列は空。
        internal static void ReadInto(string data, List<string> prefabs, List<int> qualities)
        {
            // Both lists are cleared first, so no stale entries survive a re-read, even when data
            // is empty.
            prefabs.Clear();
            qualities.Clear();
            if (string.IsNullOrEmpty(data)) return;
            string[] pairs = data.Split(Comma, StringSplitOptions.RemoveEmptyEntries);
            // Stops once eight names are kept; empty names that are skipped do not count toward
            // the cap.
            for (int i = 0; i < pairs.Length && prefabs.Count < MaxGifted; i++)
            {
                string pair = pairs[i].Trim();
                int at = pair.IndexOf('@');
                int quality = 1;
                if (at >= 0)
                {
                    // Text after the first '@' must be a plain integer. If parsing fails, quality
                    // falls back to 1, so "Sword@x" reads as Sword with quality 1.
                    if (!int.TryParse(pair.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out quality))
                        quality = 1;
                    pair = pair.Substring(0, at);
                }
                // An entry such as "@3" leaves an empty name and is dropped together with its
                // quality.
                if (pair.Length == 0) continue;
                prefabs.Add(pair);
                // Clamped to 1..10, so "Axe@0" stores 1 and "Axe@15" stores 10.
                qualities.Add(Math.Max(1, Math.Min(10, quality)));
            }
        }

        internal static string Write(List<string> prefabs, List<int> qualities)
        {
            // Null or empty lists give an empty string, which ReadInto reads back as no entries.
            if (prefabs == null || prefabs.Count == 0) return string.Empty;
            string[] pairs = new string[prefabs.Count];
            for (int i = 0; i < prefabs.Count; i++)
            {
                // A missing quality entry is treated as 1 and is written as the bare name.
                int quality = (qualities != null && i < qualities.Count) ? qualities[i] : 1;
                // 質 1 は書かない。
                pairs[i] = quality > 1 ? prefabs[i] + "@" + quality.ToString(CultureInfo.InvariantCulture) : prefabs[i];
            }
            return string.Join(",", pairs);
        }

        // 同じ欄の種類の最後の品を外して、新しい品を足す。外した位置を返し、無ければ -1。
        internal static int Replace(List<string> prefabs, List<int> qualities, string prefab, int quality, int slotKind, Func<string, int> slotKindOf, out string removedPrefab, out int removedQuality)
        {
            // Scans from the end, so the most recently added item of that slot kind is removed.
            // Example: in [BowA, Cape, BowB] with both bows of the same kind, BowB at index 2 is
            // removed, the new item is appended, and 2 is returned.
            removedPrefab = null;
            removedQuality = 1;
            int removedIndex = -1;
            for (int i = prefabs.Count - 1; i >= 0; i--)
            {
                if (slotKindOf(prefabs[i]) != slotKind) continue;
                removedPrefab = prefabs[i];
                removedQuality = qualities[i];
                prefabs.RemoveAt(i);
                qualities.RemoveAt(i);
                removedIndex = i;
                break;
            }
            // The new item is appended whether or not anything was removed. Its quality is raised
            // to at least 1 but, unlike ReadInto, not capped at 10.
            prefabs.Add(prefab);
            qualities.Add(Math.Max(1, quality));
            return removedIndex;
        }

        // 手に持つ武器は一つの欄にまとめ、ほかは品の種類がそのまま欄になる。
        internal static int SlotKind(int itemType, bool handWeapon)
        {
            // 1000 is the single key shared by every hand weapon. It must differ from every
            // itemType the caller passes; otherwise a weapon and that item type would replace each
            // other.
            return handWeapon ? 1000 : itemType;
        }

        private static readonly char[] Comma = new[] { ',' };
    }
}
