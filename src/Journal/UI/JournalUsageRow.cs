/*
 * Builds and draws a wrapping row of icon-plus-text pills that describe how an action is used.
 * Prepare turns an ActionUsage into localized facts and caches them per action id. MeasureHeight
 * and Draw only read that cache, so Prepare must run first for an action. Both use the same pill
 * width and wrap rule, so the measured height matches the rows Draw fills. Release drops the cache
 * and the style.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Journal.Localization;

namespace PRIRONOR.Journal.UI
{
    internal static class JournalUsageRow
    {
        /// <summary>
        /// Each entry keeps the usage it was built from, so Prepare can tell whether the facts are
        /// stale.
        /// </summary>
        private static readonly Dictionary<string, CachedFacts> Cache = new Dictionary<string, CachedFacts>();
        private static GUIStyle _style;
        private static string _language;

        internal static void Release() { Cache.Clear(); _style = null; }

        internal static void Prepare(string actionId, ActionUsage usage)
        {
            if (usage == null || usage.IsEmpty || string.IsNullOrEmpty(actionId)) return;
            string language = global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : null;
            // Fact texts are localized, so a change of selected language discards every cached
            // entry.
            if (language != _language) { _language = language; Cache.Clear(); }
            CachedFacts cached;
            // Matches compares each field the facts are built from, so an equal usage reuses the
            // cached facts even when it is a different object.
            if (Cache.TryGetValue(actionId, out cached) && cached.Matches(usage)) return;
            List<Fact> facts = new List<Fact>();
            string kind = Kind(usage);
            if (kind.Length != 0)
                facts.Add(new Fact(CastModeIcons.GetModeIconId(actionId, usage.CastKind), kind));
            if (!string.IsNullOrEmpty(usage.ResourceIconId))
                facts.Add(new Fact(usage.ResourceIconId, Format("journal_usage_cost", usage.ResourceCost, false)));
            // The cooldown fact is added even when CooldownSeconds is zero, unlike the duration
            // and tick facts.
            facts.Add(new Fact("cooldown", Format("journal_usage_cooldown", usage.CooldownSeconds, true)));
            if (usage.DurationSeconds > 0f) facts.Add(new Fact("cooldown", Format("journal_usage_duration", usage.DurationSeconds, true)));
            if (usage.TickIntervalSeconds > 0f) facts.Add(new Fact("cooldown", Format("journal_usage_tick_interval", usage.TickIntervalSeconds, true)));
            if (usage.Attacks > 0) facts.Add(new Fact("usage_attacks", string.Format(Tr.Get(usage.Attacks == 1 ? "journal_usage_attack_one" : "journal_usage_attacks"), usage.Attacks.ToString(CultureInfo.InvariantCulture))));
            if (usage.Blocks > 0) facts.Add(new Fact("equipped_skills", string.Format(Tr.Get(usage.Blocks == 1 ? "journal_usage_block_one" : "journal_usage_blocks"), usage.Blocks.ToString(CultureInfo.InvariantCulture))));
            // Preparation time is shown unless there is exactly one attack. A PreparedAttack with
            // no attacks and no preparation time shows the until-attack text instead.
            if (usage.PreparationSeconds > 0f && usage.Attacks != 1)
                facts.Add(new Fact("usage_equipped", Format("journal_usage_equipped", usage.PreparationSeconds, true)));
            else if (usage.CastKind == ActionCastKind.PreparedAttack && usage.Attacks == 0)
                facts.Add(new Fact("usage_equipped", Tr.Get("journal_usage_until_attack")));
            if (usage.CastSeconds > 0f) facts.Add(new Fact("practice", Format("journal_usage_preparation", usage.CastSeconds, true)));
            Cache[actionId] = new CachedFacts(usage, facts.ToArray());
        }

        internal static float MeasureHeight(string actionId, float width, float scale)
        {
            CachedFacts cached;
            if (!Cache.TryGetValue(actionId, out cached) || cached.Facts.Length == 0) return 0f;
            EnsureStyle(scale);
            // Height starts at one row, and each wrap adds step. With width 200, scale 1 and three
            // 90-wide pills, x reaches 90 and 180, the third wraps, and the height is 48.
            float x = 0f, step = 24f * scale, height = step, icon = 18f * scale;
            for (int index = 0; index < cached.Facts.Length; index++)
            {
                // A pill is the icon (18), a 4 gap, the text width and 14 of padding, all scaled.
                // It is capped at the full width, so an over-long label still takes a single row.
                float pill = Mathf.Min(width, icon + 4f * scale + _style.CalcSize(cached.Facts[index].Content).x + 14f * scale);
                // The x > 0 check keeps at least one pill on each row, so a row never stays empty.
                if (x > 0f && x + pill > width) { x = 0f; height += step; }
                x += pill;
            }
            return height;
        }

        private static void EnsureStyle(float scale)
        {
            if (_style == null)
                _style = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            // Font size and color are reset on every call because scale can differ between calls,
            // while the style object itself is reused.
            _style.fontSize = JournalLayoutRules.FontSize(12, scale);
            _style.normal.textColor = JournalContextImpl.InkColor;
        }

        internal static void Draw(string actionId, ActionUsage usage, Rect area, float scale)
        {
            CachedFacts cached;
            if (Event.current.type != EventType.Repaint || usage == null || !Cache.TryGetValue(actionId, out cached)) return;
            Fact[] facts = cached.Facts;
            EnsureStyle(scale);
            float x = area.x, y = area.y, icon = 18f * scale, height = 24f * scale;
            for (int index = 0; index < facts.Length; index++)
            {
                Fact fact = facts[index];
                float pill = Mathf.Min(area.width, icon + 4f * scale + _style.CalcSize(fact.Content).x + 14f * scale);
                if (x > area.x && x + pill > area.xMax) { x = area.x; y += height; }
                // Drawing stops at the first pill whose row would pass the bottom of the area,
                // with a 0.1 tolerance.
                if (y + height > area.yMax + 0.1f) return;
                // The 18-high icon is offset by 3 in the 24-high row, which centers it: (24 - 18)
                // / 2 = 3, scaled.
                JournalIcons.Draw(fact.Icon, new Rect(x, y + 3f * scale, icon, icon));
                GUI.Label(new Rect(x + icon + 4f * scale, y, pill - icon - 4f * scale, height), fact.Content, _style);
                x += pill;
            }
        }

        private static string Format(string key, float value, bool seconds)
        {
            // Values show at most one decimal, so 2 becomes "2" and 1.5 becomes "1.5". Seconds
            // values get " s" appended.
            return string.Format(Tr.Get(key), value.ToString("0.#", CultureInfo.InvariantCulture) + (seconds ? " s" : string.Empty));
        }

        private static string Kind(ActionUsage usage)
        {
            switch (usage.CastKind)
            {
                case ActionCastKind.Instant: return Tr.Get("journal_cast_instant");
                case ActionCastKind.Channeled: return Tr.Get("journal_cast_channeled_short");
                case ActionCastKind.Sustained: return Tr.Get("journal_cast_sustained");
                case ActionCastKind.Posture: return Tr.Get("journal_cast_posture_free");
                case ActionCastKind.PreparedAttack: return Tr.Get("journal_cast_on_attack");
                // An unlisted cast kind returns an empty string, and Prepare then adds no
                // cast-kind fact.
                default: return string.Empty;
            }
        }

        private sealed class Fact { internal readonly string Icon; internal readonly GUIContent Content; internal Fact(string icon, string text) { Icon = icon; Content = new GUIContent(text); } }
        private sealed class CachedFacts
        {
            internal readonly ActionUsage Usage; internal readonly Fact[] Facts;
            internal CachedFacts(ActionUsage usage, Fact[] facts) { Usage = usage; Facts = facts; }
            /// <summary>
            /// Float fields are compared exactly, so any change in value rebuilds the facts.
            /// </summary>
            internal bool Matches(ActionUsage other) { return Usage.CastKind == other.CastKind && Usage.ResourceIconId == other.ResourceIconId && Usage.ResourceCost == other.ResourceCost && Usage.CooldownSeconds == other.CooldownSeconds && Usage.DurationSeconds == other.DurationSeconds && Usage.CastSeconds == other.CastSeconds && Usage.PreparationSeconds == other.PreparationSeconds && Usage.Attacks == other.Attacks && Usage.Blocks == other.Blocks && Usage.TickIntervalSeconds == other.TickIntervalSeconds; }
        }
    }
}
