/*
 * Holds the stateless rules behind the journal's layout, tab strip, page choice and tier text,
 * plus the built-in guide page. The layout and tab-strip rules take plain numbers and turn NaN,
 * infinite or out-of-range inputs into neutral values, so callers can pass raw GUI measurements.
 * JournalGuidePage is a page provider. Each RenderPage call first runs Prepare, which checks the
 * loaded BepInEx plugins and the current language and rebuilds its tab labels and lesson text only
 * when one of them changed. It then draws either the overview or the lesson for the selected tab.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Journal.Kernel;
using PRIRONOR.Journal.Localization;
using UnityEngine;

namespace PRIRONOR.Journal.UI {
// Pure geometry decisions shared by draw and input.
internal static class JournalLayoutRules {
    // Authored sizes are defined against a 1380x880 design surface.
    public const float DesignWidth = 1380f, DesignHeight = 880f;
    // A small UI scale must not make the journal type too small to read.
    // Twelve units are the readable control.
    public const int MinimumReadableFontSize = 12;

    /// <summary>
    /// Takes the scale that fits the design surface on both axes: 1920x1080 gives min(1.391, 1.227)
    /// = 1.227, so height decides. Unusable sizes give 1.
    /// </summary>
    internal static float FitScale(float screenWidth, float screenHeight) {
        if (!IsFinite(screenWidth) || !IsFinite(screenHeight) || screenWidth <= 0f || screenHeight <= 0f)
            return 1f;
        return Math.Min(screenWidth / DesignWidth, screenHeight / DesignHeight);
    }

    /// <summary>
    /// Scrollable height is the rendered bottom plus padding, but never less than the viewport, so
    /// a short page still fills it. Negative or non-finite inputs count as 0.
    /// </summary>
    internal static float ContentHeight(
        float viewportHeight, float renderedBottom, float padding) {
        if (!IsFinite(viewportHeight) || viewportHeight < 0f) viewportHeight = 0f;
        if (!IsFinite(renderedBottom) || renderedBottom < 0f) renderedBottom = 0f;
        if (!IsFinite(padding) || padding < 0f) padding = 0f;
        return Math.Max(viewportHeight, renderedBottom + padding);
    }

    /// <summary>
    /// Scales a design size and raises it to the readable floor: 14 at scale 0.7 is 9.8, which
    /// rounds to 10 and returns 12. Math.Round rounds halves to even, so 12.5 becomes 12.
    /// </summary>
    internal static int FontSize(int designPixels, float scale) {
        if (!IsFinite(scale) || scale <= 0f) scale = 1f;
        if (designPixels <= 0) return MinimumReadableFontSize;
        return Math.Max(
            MinimumReadableFontSize,
            (int)Math.Round(designPixels * scale));
    }

    /// <summary>
    /// Exactly three traits get three columns from 780 scaled units of width, and one column below
    /// that. Any other count gets two columns from 520. At scale 1.2 a set of three needs 936
    /// units.
    /// </summary>
    internal static int TraitColumns(int count, float width, float scale) {
        if (!IsFinite(scale) || scale <= 0f) scale = 1f;
        if (!IsFinite(width) || width <= 0f) return 1;
        if (count == 3) return width >= 780f * scale ? 3 : 1;
        return width >= 520f * scale ? 2 : 1;
    }

    private static bool IsFinite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

// Decision rules for the tab strip viewport, isolated from Unity's GUI stack.
internal static class JournalNavbarRules {
    internal const float RowHeight = 44f;
    internal const float ArrowWidth = 30f;
    internal const float Gap = 3f;

    /// <summary>
    /// Tab width is the label plus 38 scaled units of padding, at least 84: at scale 1 a 30-unit
    /// label gets 84 and a 70-unit label gets 108.
    /// </summary>
    internal static float TabWidth(float measuredTextWidth, float scale) {
        float s = ValidScale(scale);
        float measured = IsFinite(measuredTextWidth) && measuredTextWidth > 0f
            ? measuredTextWidth
            : 0f;
        return Math.Max(84f * s, measured + 38f * s);
    }

    /// <summary>
    /// When tabs overflow the area, two arrow buttons take space from the viewport: a 600-wide area
    /// at scale 1 leaves 540.
    /// </summary>
    internal static float ViewportWidth(float areaWidth, float contentWidth, float scale) {
        float available = NonNegativeFinite(areaWidth);
        if (NonNegativeFinite(contentWidth) > available)
            available -= 2f * ArrowWidth * ValidScale(scale);
        return Math.Max(0f, available);
    }

    /// <summary>
    /// Allowed offsets run from 0 to content minus viewport. An invalid or empty viewport resets
    /// the offset to 0.
    /// </summary>
    internal static float ClampOffset(float offset, float viewportWidth, float contentWidth) {
        if (!IsFinite(offset) || !IsFinite(viewportWidth) || viewportWidth <= 0f)
            return 0f;
        float overflow = NonNegativeFinite(contentWidth);
        return Math.Max(0f, Math.Min(offset, Math.Max(0f, overflow - viewportWidth)));
    }

    /// <summary>
    /// Scrolls as little as needed to show one tab. With viewport 300 and offset 0, a tab at 280
    /// that is 100 wide ends at 380, so the offset becomes 80. A tab left of the view, or one wider
    /// than the viewport, is aligned to its left edge.
    /// </summary>
    internal static float Reveal(
        float offset, float left, float tabWidth, float viewportWidth, float contentWidth) {
        float viewport = NonNegativeFinite(viewportWidth);
        float content = NonNegativeFinite(contentWidth);
        float safeLeft = NonNegativeFinite(left);
        float safeWidth = NonNegativeFinite(tabWidth);
        if (viewport <= 0f) return 0f;

        // Clamping first keeps a stale offset from a wider strip out of the comparisons below.
        float next = ClampOffset(offset, viewport, content);
        if (safeWidth > viewport) next = safeLeft;
        else if (safeLeft < next) next = safeLeft;
        else if (safeLeft + safeWidth > next + viewport) {
            next = safeLeft + safeWidth - viewport;
        }
        return ClampOffset(next, viewport, content);
    }

    private static float ValidScale(float scale) {
        return IsFinite(scale) && scale > 0f ? scale : 1f;
    }

    private static float NonNegativeFinite(float value) {
        return IsFinite(value) && value > 0f ? value : 0f;
    }

    private static bool IsFinite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

    // Pure selection rule for providers that may be disabled at boot.
    // Empty and Chronicle requests intentionally fall back to Packs.
    internal static class JournalPageSelectionRules {
            internal const string PacksPageId = "packs";
            internal const string ChroniclePageId = "chronicle";
            /// <summary>
            /// Any other page is kept only while its provider is available, and a Packs request is
            /// returned with the caller's casing.
            /// </summary>
            internal static string Resolve(string pageId, bool providerAvailable) {
                if (string.IsNullOrEmpty(pageId) || string.Equals(
                    pageId, ChroniclePageId, StringComparison.OrdinalIgnoreCase))
                    return PacksPageId;
                if (string.Equals(pageId, PacksPageId, StringComparison.OrdinalIgnoreCase)) return pageId;
                return providerAvailable ? pageId : PacksPageId;
            }
        }

internal static class JournalPowerTierText {
    /// <summary>
    /// Joins tier and status with a middle dot and drops a missing part. With both missing it
    /// returns an empty string, never null.
    /// </summary>
    internal static string Detail(string tier, string status) {
        if (string.IsNullOrEmpty(tier)) return status ?? string.Empty;
        if (!string.IsNullOrEmpty(status)) return tier + " · " + status;
        return tier;
    }
}

/// <summary>
/// Provides the single guide page. Tab 0 is the overview and tab n &gt; 0 shows _active[n − 1],
/// because Prepare puts the overview label first.
/// </summary>
internal sealed class JournalGuidePage : IJournalPageProvider {
    internal const string PageId = "first_steps";

    /// <summary>
    /// _language and _signature record what the tab lists were last built for.
    /// </summary>
    private string _language;
    private int _signature;
    private int _selected;
    private KeyCode _packsKey;
    private string _packsKeyLabel;
    public string ProviderId => "elriren.mt.journal.guide";
    public int Priority => 10;
    private static readonly JournalPageDescriptor[] Pages = {
        new JournalPageDescriptor(PageId, "mtjournal_journal_guide_title", 0, "study", "research")
    };

    public IReadOnlyList<JournalPageDescriptor> GetPages() {
        return Pages;
    }

    private readonly List<ModuleLesson> _active = new List<ModuleLesson>();
    private readonly List<string> _labels = new List<string>();
    private readonly List<string> _icons = new List<string>();

    private sealed class ModuleLesson {
        internal readonly string Module;
        internal readonly string Page;
        internal readonly string Key;
        internal readonly string Icon;
        internal string Title, About, Start, Next;
        internal ModuleLesson(string module, string page, string key, string icon) {
            Module = module; Page = page; Key = key; Icon = icon;
        }
    }
    // Page is the journal page to offer for a module that presents one; null when the
    // guide itself is the module's whole instruction.
    private static readonly ModuleLesson[] Lessons = {
        new ModuleLesson("elriren.mt.magic", "magic_grimoire", "magic", "grimoire"),
        new ModuleLesson("elriren.mt.weapons", "sword_techniques", "weapons", "martial"),
        new ModuleLesson("elriren.mt.touki", "touki_progress", "body", "body"),
        new ModuleLesson("elriren.mt.armormk", "armormk", "armor", "armor"),
        new ModuleLesson("elriren.mt.guild", "guild_missions", "guild", "guild_rank"),
        new ModuleLesson("elriren.mt.trade", "trade_merchant", "trade", "trade"),
        new ModuleLesson("elriren.mt.companions", null, "companions", "body"),
        new ModuleLesson("elriren.mt.teleport", null, "teleport", "research"),
        new ModuleLesson("elriren.mt.eyes", null, "eyes", "research"),
        new ModuleLesson("elriren.mt.sevenpowers", null, "powers", "research"),
        new ModuleLesson("elriren.mt.villages", null, "villages", "research"),
        new ModuleLesson("elriren.mt.hud", null, "hud", "settings"),
        new ModuleLesson("elriren.mt.map", null, "map", "research"),
        new ModuleLesson("elriren.mt.blueprints", null, "blueprints", "research"),
        new ModuleLesson("elriren.mt.dialogue", null, "dialogue", "research")
    };

    // Reads PluginInfos live on every call: a module counts only while its plugin
    // instance exists and is enabled, and the lists rebuild when that or the language changes.
    private void Prepare() {
        // Folds one enabled bit per lesson into a hash seeded with 17, so a plugin appearing,
        // disappearing or toggling enabled changes it. The translated guide title serves as the
        // language check, because switching language changes its text and forces a rebuild.
        int signature = 17;
        for (int i = 0; i < Lessons.Length; i++) {
            PluginInfo info;
            signature = signature * 31 + (Chainloader.PluginInfos.TryGetValue(
                Lessons[i].Module, out info) && info.Instance != null
                && info.Instance.enabled ? 1 : 0);
        }
        string language = Tr.Get("journal_guide_title");
        if (language == _language && signature == _signature) return;
        _language = language;
        _signature = signature;
        _active.Clear(); _labels.Clear(); _icons.Clear();
        _labels.Add(Tr.Get("journal_guide_overview")); _icons.Add("research");
        for (int i = 0; i < Lessons.Length; i++) {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(Lessons[i].Module, out info) ||
                info.Instance == null || !info.Instance.enabled) {
                continue;
            }
            var lesson = Lessons[i];
            // Text is written onto the shared static Lessons entries, so the rebuilt strings
            // persist there between calls.
            lesson.Title = Tr.Get("journal_guide_module_" + lesson.Key);
            lesson.About = Tr.Get("journal_guide_about_" + lesson.Key);
            lesson.Start = Tr.Get("journal_guide_start_" + lesson.Key);
            lesson.Next = Tr.Get("journal_guide_next_" + lesson.Key);
            _active.Add(lesson); _labels.Add(lesson.Title); _icons.Add(lesson.Icon);
        }
        // A lesson that disappeared can leave the selection past the end, so it falls back to the
        // overview.
        if (_selected >= _labels.Count) _selected = 0;
    }

    public void RenderPage(string pageId, IJournalContext context) {
        if (pageId != PageId || context == null) return;
        Prepare();
        var tabs = context as IJournalIconTabsContext;
        // With a context that lacks icon tabs, no tabs are drawn and the selection stays where it
        // was.
        if (tabs != null) _selected = tabs.DrawIconTabs(_labels, _icons, _selected);
        context.DrawTitle(Tr.Get("journal_guide_title"));
        if (_selected > 0) { DrawModule(context, _active[_selected - 1]); return; }
        context.DrawParagraph(Tr.Get("journal_guide_intro"));
        DrawLesson(context, "journal_guide_journey_title", "journal_guide_journey");
        if (context.DrawButton(Tr.Get("journal_guide_open_chronicle"), true)) {
            JournalBookWindow.Instance?.Open("chronicle");
        }
        DrawLesson(context, "journal_guide_study_title", "journal_guide_study");
        if (_active.Count > 0) context.DrawParagraph(Tr.Get("journal_guide_active_hint"));
        // Equipment advice and its key hints appear only when at least one of these three pages is
        // registered.
        if (HasPage("magic_grimoire") || HasPage("sword_techniques") || HasPage("touki_progress")) {
            DrawLesson(context, "journal_guide_equipment_title", "journal_guide_equipment");
            if (context.DrawButton(Tr.Get("journal_guide_open_packs"), true)) {
                JournalBookWindow.Instance?.Open("packs");
            }
            if (MTJournalPlugin.Current != null && MTJournalPlugin.Current.PacksKey != KeyCode.None) {
                // The key's name is cached and rebuilt only when the bound key changes, avoiding a
                // ToString call each frame.
                if (_packsKeyLabel == null || _packsKey != MTJournalPlugin.Current.PacksKey) {
                    _packsKey = MTJournalPlugin.Current.PacksKey;
                    _packsKeyLabel = _packsKey.ToString();
                }
                context.DrawStat(_packsKeyLabel, Tr.Get("journal_guide_key_packs_value"));
            }
            context.DrawStat(Tr.Get("journal_guide_key_clear"), Tr.Get("journal_guide_key_clear_value"));
        }
        context.DrawStat(Tr.Get("journal_guide_key_scroll"), Tr.Get("journal_guide_key_scroll_value"));
        context.DrawStat(Tr.Get("journal_guide_key_close"), Tr.Get("journal_guide_key_close_value"));
        if (context.DrawButton(Tr.Get("journal_guide_open_settings"), true)) OpenPage("settings");
    }

    private static bool HasPage(string page) {
        // Ask the registry before offering a page, so no button is drawn for a module that is off.
        IJournalPageRegistry registry; IJournalPageProvider provider;
        // A null page, an unavailable registry or an unregistered page each answer false.
        return page != null && MTFoundationPlugin.TryGetJournal(out registry)
            && registry.TryGetProvider(page, out provider);
    }

    private static void OpenPage(string page) {
        IJournalPageRegistry registry;
        if (MTFoundationPlugin.TryGetJournal(out registry)) registry.RequestOpenPage(page);
    }

    private static void DrawModule(IJournalContext context, ModuleLesson lesson) {
        context.DrawSubtitle(lesson.Title);
        context.DrawParagraph(lesson.About);
        context.DrawSubtitle(Tr.Get("journal_guide_start_title"));
        context.DrawParagraph(lesson.Start);
        context.DrawSubtitle(Tr.Get("journal_guide_next_title"));
        context.DrawParagraph(lesson.Next);
        // A registered page gets an open button and a named but unregistered page gets an
        // unavailable note. A lesson with no page draws neither.
        if (HasPage(lesson.Page) && context.DrawButton(Tr.Get("journal_guide_open_module"), true))
            OpenPage(lesson.Page);
        else if (lesson.Page != null && !HasPage(lesson.Page))
            context.DrawParagraph(Tr.Get("journal_guide_page_unavailable"));
    }

    private static void DrawLesson(IJournalContext context, string titleKey, string bodyKey) {
        context.DrawSpace(8f);
        context.DrawSubtitle(Tr.Get(titleKey));
        context.DrawParagraph(Tr.Get(bodyKey));
    }
}
}
