/*
 * Builds a journal page for browsing and editing the BepInEx config entries of loaded plugins
 * whose GUID starts with a fixed prefix, drawn with Unity IMGUI. RenderPage runs on every GUI
 * event. PrepareCatalog rebuilds a sorted list of editable entries when plugin config counts or
 * the selected language change. DrawNavigation then handles module tabs, search text, the
 * changed-only toggle and category buttons, and DrawFilteredEntries draws the matching rows under
 * section bands. Display strings are cached per entry in _entryTexts. Admin-only entries are
 * read-only on a client of a remote server, and a two-click reset restores a module's defaults and
 * saves its file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Journal.Localization;
using UnityEngine;

namespace PRIRONOR.Journal.UI
{
    internal sealed class JournalSettingsPage : IJournalPageProvider
    {
        internal const string PageId = "settings";

        private static readonly JournalPageDescriptor[] Pages = { new JournalPageDescriptor(PageId, "mtjournal_journal_settings_title", 900, "study", PageId) };
        /// <summary>
        /// Display strings per config entry. Cleared whenever the catalog is rebuilt or the
        /// missing-help text changes, because Help can embed that text.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, EntryText> _entryTexts = new Dictionary<ConfigEntryBase, EntryText>();
        private readonly GUIContent _content = new GUIContent();
        /// <summary>
        /// _modules holds plugins with at least one editable entry, sorted by name. _moduleNames
        /// and _moduleIcons are parallel tab lists whose index 0 is the all-modules tab, so tab
        /// index m maps to _modules[m - 1].
        /// </summary>
        private readonly List<PluginInfo> _modules = new List<PluginInfo>();
        private readonly List<string> _moduleNames = new List<string>();
        private readonly List<string> _moduleIcons = new List<string>();
        /// <summary>
        /// Every editable entry across _modules, sorted by module, category, then key.
        /// </summary>
        private readonly List<CatalogEntry> _catalog = new List<CatalogEntry>();
        /// <summary>
        /// Distinct category keys and display names for the selected module, in catalog order.
        /// PrepareCategories rebuilds them only when _categoryModule differs from _module.
        /// </summary>
        private readonly List<string> _categories = new List<string>();
        private readonly List<string> _categoryNames = new List<string>();
        /// <summary>
        /// _pluginCount holds the fingerprint computed in PrepareCatalog, and its starting value of
        /// -1 forces a build on the first render. _module is the selected tab, with 0 meaning all
        /// modules.
        /// </summary>
        private int _pluginCount = -1, _module;
        private int _categoryModule = -1;
        private int _category;
        /// <summary>
        /// _confirmReset holds the GUID of the module awaiting reset confirmation, or null. Tab,
        /// search and category changes clear it.
        /// </summary>
        private string _confirmReset, _language, _query = string.Empty;
        /// <summary>
        /// Compared by reference in RefreshSearchLabel, so a query change must assign a new array
        /// rather than mutate this one, or highlighted labels would not refresh.
        /// </summary>
        private string[] _terms = Array.Empty<string>();
        private bool _changedOnly;
        private GUIStyle _label, _value, _help, _locked, _search;
        private string _summary, _missingHelpText;
        /// <summary>
        /// Counts behind _summary, so the formatted string is rebuilt only when they change. -1
        /// forces the first build and is set again after each catalog rebuild.
        /// </summary>
        private int _lastMatches = -1, _lastChanged = -1;
        /// <summary>
        /// Entries in this section are never editable, listed or reset.
        /// </summary>
        private const string MaintenanceSection = "0. Maintenance";
        /// <summary>
        /// Keyboard control id of the search field while it holds focus, 0 otherwise. It is static
        /// so HasSearchFocus and ReleaseSearch work without an instance.
        /// </summary>
        private static int _searchKeyboardControl;
        internal const string SearchControl = "MT.Journal.Settings.Search";

        public string ProviderId
        {
            get { return "elriren.mt.journal.settings"; }
        }

        public int Priority
        {
            get { return 10; }
        }

        public IReadOnlyList<JournalPageDescriptor> GetPages()
        {
            return Pages;
        }

        public void RenderPage(string pageId, IJournalContext context)
        {
            // The drawing code needs the concrete context for its cursor (X, Y, Width) and Scale,
            // so any other context draws nothing.
            JournalContextImpl journal = context as JournalContextImpl;
            if (pageId != PageId || journal == null)
            {
                return;
            }

            context.DrawTitle(Tr.Get("journal_settings_title"));
            context.DrawParagraph(Tr.Get("journal_settings_intro"));
            // Styles and catalog must be ready before navigation, and navigation must run before
            // the entry list, because it updates _module, _terms and the categories that Included
            // reads.
            EnsureStyles(journal.Scale);
            PrepareCatalog();
            if (_modules.Count == 0)
            {
                return;
            }

            // True only on a client connected to a server it does not host. Admin-only entries are
            // then locked and skipped by the reset.
            bool remote = ZNet.instance != null && !ZNet.instance.IsServer();
            if (remote)
            {
                context.DrawParagraph(Tr.Get("journal_settings_server_note"));
            }

            DrawNavigation(journal);
            DrawFilteredEntries(journal, remote);

            // The reset block needs one concrete module, so the all-modules tab shows none.
            if (_module == 0)
            {
                return;
            }

            ConfigFile config = _modules[_module - 1].Instance.Config;
            context.DrawSpace(10f);
            string guid = _modules[_module - 1].Metadata.GUID;
            // Two-step reset. The first click records this module's GUID, and while it matches,
            // accept and cancel buttons replace the reset button.
            if (_confirmReset != guid)
            {
                if (context.DrawButton(Tr.Get("journal_settings_reset"), true)) { _confirmReset = guid; }
            }
            else
            {
                context.DrawParagraph(Tr.Get("journal_settings_reset_confirm"));
                if (context.DrawButton(Tr.Get("journal_settings_reset_accept"), true)) { ResetModule(config, remote); _confirmReset = null; }
                if (context.DrawButton(Tr.Get("journal_settings_reset_cancel"), true)) { _confirmReset = null; }
            }
        }

        /// <summary>
        /// The same test selects which plugins get tabs, which entries enter the catalog and which
        /// entries ResetModule touches. Null entries and the maintenance section are rejected. Only
        /// bool, int, float and enum types pass, and KeyCode is excluded even though it is an enum.
        /// </summary>
        private static bool Editable(ConfigEntryBase entry)
        {
            if (entry == null || entry.Definition.Section == MaintenanceSection)
            {
                return false;
            }

            Type type = entry.SettingType;
            return type == typeof(bool) || type == typeof(int) || type == typeof(float) || (type.IsEnum && type != typeof(KeyCode));
        }

        /// <summary>
        /// Entries with no description or no tags count as local. Only a
        /// ConfigurationManagerAttributes tag with IsAdminOnly set marks an entry as decided by the
        /// server.
        /// </summary>
        private static bool IsServerDecided(ConfigEntryBase entry)
        {
            object[] tags = entry.Description?.Tags;
            if (tags == null)
            {
                return false;
            }
            for (int i = 0; i < tags.Length; i++)
            {
                ConfigurationManagerAttributes attributes = tags[i] as ConfigurationManagerAttributes;
                if (attributes != null && attributes.IsAdminOnly)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Draws a full-width band with the group path. ctx.Y advances by a 12 gap plus the 28 band
        /// height, both scaled, on every event type. Painting happens only on Repaint, so rows keep
        /// the same positions across layout, mouse and repaint passes.
        /// </summary>
        private void DrawSectionBand(JournalContextImpl ctx, string title)
        {
            float scale = ctx.Scale;
            float h = 28f * scale;
            ctx.Y += 12f * scale;
            Rect rect = new Rect(ctx.X, ctx.Y, ctx.Width, h);
            if (Event.current.type == EventType.Repaint)
            {
                JournalContextImpl.DrawRect(rect, JournalContextImpl.PanelWood);
                JournalContextImpl.DrawRect(new Rect(rect.x, rect.yMax - 2f * scale, rect.width, 2f * scale), JournalContextImpl.PanelGold);
                // _value is shared with buttons and value labels, so its alignment and colour are
                // changed only for this label and then restored.
                TextAnchor alignment = _value.alignment;
                Color color = _value.normal.textColor;
                _value.normal.textColor = JournalContextImpl.PanelText;
                _value.alignment = TextAnchor.MiddleLeft;
                GUI.Label(new Rect(rect.x + 10f * scale, rect.y, rect.width - 20f * scale, h), title, _value);
                _value.alignment = alignment;
                _value.normal.textColor = color;
            }
            ctx.Y += h;
        }

        /// <summary>
        /// Lays out one setting row at (x, y) and returns its height for the caller to add to
        /// ctx.Y. The control column takes the smaller of 220 scaled or 42% of the width. At scale
        /// 1 and width 600 that is 220, leaving the label 600 − 220 − 30 = 350. Clicks are tested
        /// after painting through Clicked, which consumes the mouse-down.
        /// </summary>
        private float DrawEntry(JournalContextImpl ctx, ConfigEntryBase entry, bool locked, float x, float y, float width, bool shaded)
        {
            float scale = ctx.Scale;
            float pad = 10f * scale;
            float controlWidth = Mathf.Min(220f * scale, width * 0.42f);
            float labelWidth = Mathf.Max(0f, width - controlWidth - 3f * pad);
            EntryText text = GetEntryText(entry);
            bool changed = !Equals(entry.BoxedValue, entry.DefaultValue);
            // Value strings are rebuilt only when the boxed value differs from the cached one.
            // Object.Equals on boxed primitives and enums compares their contents.
            if (!Equals(text.Value, entry.BoxedValue) || text.ValueText == null)
            {
                text.Value = entry.BoxedValue;
                text.ValueText = FormatValue(text.Value);
                text.LockedText = text.ValueText + " · " + Tr.Get("journal_settings_locked");
            }
            _content.text = changed ? text.ChangedLabel : text.DisplayLabel;
            // Measures with the same text that is drawn later, so the wrapped height matches. The
            // minimum is one 20-unit line.
            float labelHeight = Mathf.Max(20f * scale, _label.CalcHeight(_content, labelWidth));
            float helpHeight = 0f;
            _content.text = text.Help;
            if (!string.IsNullOrEmpty(text.Help))
            {
                helpHeight = _help.CalcHeight(_content, labelWidth);
            }
            float controlHeight = 28f * scale;
            float resetHeight = 16f * scale;
            float leftHeight = labelHeight + (helpHeight > 0f ? 3f * scale + helpHeight : 0f);
            float rightHeight = controlHeight + 2f * scale + resetHeight;
            // At scale 1, with a one-line label and no help, the left column is 20 and the right
            // is 28 + 2 + 16 = 46, so the row is 20 + 46 = 66.
            float rowHeight = 2f * pad + Mathf.Max(leftHeight, rightHeight);
            Rect row = new Rect(x, y, width, rowHeight);
            Rect labelRect = new Rect(x + 2f * pad, y + pad, labelWidth, labelHeight);
            float controlX = x + width - pad - controlWidth;
            // Centres the control and reset stack vertically when the label column is taller.
            float controlY = y + pad + Mathf.Max(0f, (rowHeight - 2f * pad - rightHeight) * 0.5f);
            Rect control = new Rect(controlX, controlY, controlWidth, controlHeight);
            Rect reset = new Rect(controlX, control.yMax + 2f * scale, controlWidth, resetHeight);
            if (Event.current.type == EventType.Repaint)
            {
                Color line = JournalContextImpl.GoldInkColor;
                if (shaded)
                {
                    JournalContextImpl.DrawRect(row, new Color(line.r, line.g, line.b, 0.07f));
                }
                if (row.Contains(Event.current.mousePosition))
                {
                    JournalContextImpl.DrawRect(row, new Color(line.r, line.g, line.b, 0.06f));
                }
                JournalContextImpl.DrawRect(new Rect(x, row.yMax - scale, width, scale), new Color(line.r, line.g, line.b, 0.22f));
                if (changed)
                {
                    JournalContextImpl.DrawRect(new Rect(x, y + 4f * scale, 3f * scale, rowHeight - 8f * scale), JournalContextImpl.PanelGold);
                }
                _content.text = changed ? text.ChangedLabel : text.DisplayLabel;
                GUI.Label(labelRect, _content, _label);
                if (helpHeight > 0f)
                {
                    _content.text = text.Help;
                    GUI.Label(new Rect(labelRect.x, labelRect.yMax + 3f * scale, labelWidth, helpHeight), _content, _help);
                }
                _content.text = text.DefaultText;
                TextAnchor previous = _locked.alignment;
                _locked.alignment = TextAnchor.MiddleRight;
                // When the entry is unchanged or locked, the reset slot shows a plain
                // default-value hint. Otherwise the clickable restore link below takes its place.
                if (!changed || locked) { GUI.Label(reset, _content, _locked); }
                _locked.alignment = previous;
            }
            // Restore link, drawn gold and turning ink-coloured on hover. A click sets the entry
            // back to its default.
            if (changed && !locked)
            {
                bool resetHover = reset.Contains(Event.current.mousePosition);
                if (Event.current.type == EventType.Repaint)
                {
                    Color normal = _locked.normal.textColor;
                    TextAnchor previous = _locked.alignment;
                    _locked.normal.textColor = resetHover ? JournalContextImpl.InkColor : JournalContextImpl.GoldInkColor;
                    _locked.alignment = TextAnchor.MiddleRight;
                    _content.text = text.RestoreText;
                    GUI.Label(reset, _content, _locked);
                    _locked.normal.textColor = normal;
                    _locked.alignment = previous;
                }
                if (Clicked(reset))
                {
                    entry.BoxedValue = entry.DefaultValue;
                }
            }

            // Locked entries show their value with a locked suffix and take no input. Bools are a
            // toggle that flips on a click anywhere in the control. Int, float and enum entries
            // get minus and plus buttons around the value.
            if (locked)
            {
                if (Event.current.type == EventType.Repaint) { _content.text = text.LockedText; GUI.Label(control, _content, _locked); }
            }
            else if (entry.SettingType == typeof(bool))
            {
                if (Event.current.type == EventType.Repaint) { Toggle(control, (bool)entry.BoxedValue, text.ValueText, ctx.Scale); }
                if (Clicked(control)) { entry.BoxedValue = !(bool)entry.BoxedValue; }
            }
            else
            {
                float button = controlHeight;
                Rect minus = new Rect(control.x, control.y, button, controlHeight);
                Rect plus = new Rect(control.xMax - button, control.y, button, controlHeight);
                Rect valueLabel = new Rect(minus.xMax, control.y, control.width - 2f * button, controlHeight);
                if (Event.current.type == EventType.Repaint) { Button(minus, "−"); Button(plus, "+"); GUI.Label(valueLabel, text.ValueText, _value); }
                if (Clicked(minus)) { Step(entry, -1); }
                if (Clicked(plus)) { Step(entry, 1); }
            }

            return rowHeight;
        }

        /// <summary>
        /// Builds label, help and default texts on first use. Label and help come from
        /// JournalSettingsText by section and key, falling back to the humanized key and to the
        /// config description or the missing-help text. Help ends with a line saying whether the
        /// setting is server-decided or local. Cached entries still refresh their search
        /// highlighting, because the terms may have changed.
        /// </summary>
        private EntryText GetEntryText(ConfigEntryBase entry)
        {
            EntryText text;
            if (_entryTexts.TryGetValue(entry, out text))
            {
                RefreshSearchLabel(text);
                return text;
            }
            string originalDescription = entry.Description?.Description;
            string section = entry.Definition.Section;
            string key = entry.Definition.Key;
            text = new EntryText { Label = JournalSettingsText.Name(section, key, Humanize(key)), Help = JournalSettingsText.Help(section, key, string.IsNullOrWhiteSpace(originalDescription) ? _missingHelpText : originalDescription) + "\n" + Tr.Get(IsServerDecided(entry) ? "journal_settings_scope_server" : "journal_settings_scope_local") };
            text.DefaultText = string.Format(Tr.Get("journal_settings_default"), FormatValue(entry.DefaultValue));
            text.RestoreText = "↺ " + text.DefaultText;
            RefreshSearchLabel(text);
            _entryTexts.Add(entry, text);
            return text;
        }

        private void RefreshSearchLabel(EntryText text)
        {
            // Reference comparison: the highlight is recomputed only when _terms is a different
            // array from the one this entry last used.
            if (text.Terms == _terms)
            {
                return;
            }
            text.Terms = _terms;
            text.DisplayLabel = JournalSettingsRules.Highlight(text.Label, _terms);
            text.ChangedLabel = text.DisplayLabel + " · " + Tr.Get("journal_settings_state_changed");
        }

        /// <summary>
        /// Turns a config key into readable words. A leading numeric prefix is dropped when the key
        /// starts with a digit and '. ' sits at index 1 to 3. Underscores become spaces. A space
        /// goes before an uppercase letter that follows a lowercase one, or that begins a word
        /// after an acronym. Example: '2. MaxHPRegen_rate' becomes 'Max HP Regen rate'.
        /// </summary>
        internal static string Humanize(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            int separator = key.IndexOf(". ", StringComparison.Ordinal);
            if (separator > 0 && separator <= 3 && char.IsDigit(key[0]))
            {
                key = key.Substring(separator + 2);
            }
            StringBuilder builder = new StringBuilder(key.Length + 8);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == '_')
                {
                    builder.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(c) && (char.IsLower(key[i - 1]) || (i + 1 < key.Length && char.IsLower(key[i + 1]) && char.IsUpper(key[i - 1]))))
                {
                    builder.Append(' ');
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// True only for a left mouse-down inside rect. The event is consumed with Use, so later
        /// checks in the same event do not react to it as well.
        /// </summary>
        private static bool Clicked(Rect rect)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !rect.Contains(e.mousePosition))
            {
                return false;
            }
            e.Use();
            return true;
        }

        /// <summary>
        /// Paint only. Callers draw it on Repaint and test the same rect with Clicked separately.
        /// </summary>
        private void Button(Rect rect, string text)
        {
            bool hover = rect.Contains(Event.current.mousePosition);
            JournalContextImpl.DrawRect(rect, new Color(0.94f, 0.81f, 0.48f));
            JournalContextImpl.DrawRect(new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f), hover ? new Color(0.88f, 0.70f, 0.36f) : JournalContextImpl.PanelGold);
            TextAnchor alignment = _value.alignment;
            _value.alignment = TextAnchor.MiddleCenter;
            GUI.Label(rect, text, _value);
            _value.alignment = alignment;
        }

        /// <summary>
        /// Paints a switch track 52 scaled wide, with the knob at the right end when on and the
        /// left end when off, and the value text beside it. Paint only.
        /// </summary>
        private void Toggle(Rect area, bool on, string text, float s)
        {
            bool hover = area.Contains(Event.current.mousePosition);
            Rect track = new Rect(area.x, area.y + 3f * s, 52f * s, area.height - 6f * s);
            JournalContextImpl.DrawRect(track, JournalContextImpl.PanelGold);
            JournalContextImpl.DrawRect(new Rect(track.x + s, track.y + s, track.width - 2f * s, track.height - 2f * s), on ? new Color(0.30f, 0.52f, 0.20f) : new Color(0.78f, 0.70f, 0.55f));
            float knobSize = track.height - 6f * s;
            JournalContextImpl.DrawRect(new Rect(on ? track.xMax - knobSize - 3f * s : track.x + 3f * s, track.y + 3f * s, knobSize, knobSize), hover ? new Color(1f, 0.93f, 0.72f) : new Color(0.96f, 0.88f, 0.66f));
            TextAnchor alignment = _value.alignment;
            Color color = _value.normal.textColor;
            _value.alignment = TextAnchor.MiddleLeft;
            _value.normal.textColor = on ? new Color(0.24f, 0.42f, 0.16f) : JournalContextImpl.SoftInkColor;
            GUI.Label(new Rect(track.xMax + 10f * s, area.y, area.width - track.width - 10f * s, area.height), text, _value);
            _value.normal.textColor = color;
            _value.alignment = alignment;
        }

        /// <summary>
        /// Creates the shared GUIStyles once, then sets font sizes on every call so a scale change
        /// applies at once. When the localized missing-help text differs from the stored one,
        /// cached entry texts are dropped so their Help strings are rebuilt.
        /// </summary>
        private void EnsureStyles(float scale)
        {
            string missingHelp = Tr.Get("journal_settings_help_missing");
            if (!string.Equals(_missingHelpText, missingHelp, StringComparison.Ordinal))
            {
                _missingHelpText = missingHelp;
                _entryTexts.Clear();
            }
            if (_label == null)
            {
                _label = new GUIStyle(JournalTypography.Label()) { alignment = TextAnchor.MiddleLeft, wordWrap = true, richText = true, clipping = TextClipping.Clip };
                _label.normal.textColor = JournalContextImpl.InkColor;
                _value = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                _help = new GUIStyle(_label) { alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Normal, wordWrap = true };
                _help.normal.textColor = JournalContextImpl.SoftInkColor;
                _locked = new GUIStyle(_help) { alignment = TextAnchor.MiddleLeft };
                _locked.normal.textColor = JournalContextImpl.SoftInkColor;
            }
            _label.fontSize = _value.fontSize = JournalLayoutRules.FontSize(14, scale);
            _help.fontSize = _locked.fontSize = JournalLayoutRules.FontSize(12, scale);
        }

        internal static bool HasSearchFocus
        {
            get { return _searchKeyboardControl != 0 && GUIUtility.keyboardControl == _searchKeyboardControl; }
        }

        /// <summary>
        /// Clears keyboard focus only if the search field still holds it, then forgets the stored
        /// id in every case.
        /// </summary>
        internal static void ReleaseSearch()
        {
            if (_searchKeyboardControl != 0 && GUIUtility.keyboardControl == _searchKeyboardControl)
            {
                GUIUtility.keyboardControl = 0;
            }
            _searchKeyboardControl = 0;
        }

        /// <summary>
        /// Rebuilds modules, tabs and catalog only when a cheap fingerprint or the selected
        /// language changes. The fingerprint starts at the total plugin count. For each prefixed
        /// plugin it is multiplied by 31 and that plugin's entry count is added. Three plugins, two
        /// of them prefixed with 4 and 6 entries, give (3 × 31 + 4) × 31 + 6 = 3013.
        /// </summary>
        private void PrepareCatalog()
        {
            string language = global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : "English";
            int pluginCount = Chainloader.PluginInfos.Count;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info?.Instance != null && info.Metadata.GUID.StartsWith("elriren.mt", StringComparison.Ordinal))
                {
                    pluginCount = pluginCount * 31 + info.Instance.Config.Count;
                }
            }
            if (_pluginCount == pluginCount && _language == language)
            {
                return;
            }
            _pluginCount = pluginCount;
            _language = language;
            _modules.Clear();
            _moduleNames.Clear();
            _moduleIcons.Clear();
            _catalog.Clear();
            // Cached texts are cleared because translated labels and help depend on the language.
            _entryTexts.Clear();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info?.Instance == null || !info.Metadata.GUID.StartsWith("elriren.mt", StringComparison.Ordinal))
                {
                    continue;
                }
                // A plugin is listed once, as soon as its first editable entry is found.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in info.Instance.Config)
                {
                    if (Editable(pair.Value))
                    {
                        _modules.Add(info);
                        break;
                    }
                }
            }
            // Ordinal sort by plugin name. A module's tab index is its position here plus one.
            _modules.Sort((a, b) => string.CompareOrdinal(a.Metadata.Name, b.Metadata.Name));
            _moduleNames.Add(Tr.Get("journal_settings_all_modules"));
            _moduleIcons.Add(PageId);
            for (int m = 0; m < _modules.Count; m++)
            {
                PluginInfo info = _modules[m];
                string moduleName = JournalSettingsText.Module(info.Metadata.GUID, info.Metadata.Name);
                _moduleNames.Add(moduleName);
                _moduleIcons.Add(PageId);
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in info.Instance.Config)
                {
                    if (!Editable(pair.Value))
                    {
                        continue;
                    }
                    // When the category from JournalSettingsRules equals the raw section, the
                    // translated, humanized section name is used. Otherwise a
                    // 'journal_settings_group_' translation key names it.
                    string category = JournalSettingsRules.Category(info.Metadata.GUID, pair.Key.Section, pair.Key.Key);
                    string section = JournalSettingsText.Section(pair.Key.Section, Humanize(pair.Key.Section));
                    string categoryName = category == pair.Key.Section ? section : Tr.Get("journal_settings_group_" + category);
                    EntryText text = GetEntryText(pair.Value);
                    // Path is 'module › section', with '› category' appended when the category
                    // name differs. It is the grouping key for section bands. Search is the
                    // normalized text of module, section, category, label, help and raw key, and
                    // search terms are matched against it.
                    _catalog.Add(new CatalogEntry { Entry = pair.Value, Module = m + 1, Category = category, CategoryName = categoryName, Path = moduleName + " › " + section + (categoryName == section ? string.Empty : " › " + categoryName), Search = JournalSettingsRules.Normalize(moduleName + " " + section + " " + categoryName + " " + text.Label + " " + text.Help + " " + pair.Key.Key) });
                }
            }
            // Bands are drawn whenever Path changes between consecutive included items, so this
            // order decides how entries group under bands.
            _catalog.Sort((a, b) =>
            {
                int order = a.Module.CompareTo(b.Module);
                if (order != 0)
                {
                    return order;
                }
                order = string.CompareOrdinal(a.Category, b.Category);
                return order == 0 ? string.CompareOrdinal(a.Entry.Definition.Key, b.Entry.Definition.Key) : order;
            });
            // Keeps the selected tab in range if modules disappeared. Resetting _categoryModule
            // and _lastMatches forces the categories and the summary to rebuild.
            _module = Mathf.Clamp(_module, 0, _modules.Count);
            _categoryModule = -1;
            _lastMatches = -1;
        }

        /// <summary>
        /// Collects the distinct categories of the selected module in catalog order and selects the
        /// first. Runs only after the module changes. Under the all-modules tab no catalog item has
        /// Module 0, so both lists end up empty.
        /// </summary>
        private void PrepareCategories()
        {
            if (_categoryModule == _module)
            {
                return;
            }
            _categoryModule = _module;
            _category = 0;
            _categories.Clear();
            _categoryNames.Clear();
            for (int i = 0; i < _catalog.Count; i++)
            {
                CatalogEntry item = _catalog[i];
                if (item.Module != _module || _categories.Contains(item.Category))
                {
                    continue;
                }
                _categories.Add(item.Category);
                _categoryNames.Add(item.CategoryName);
            }
        }

        private void DrawNavigation(JournalContextImpl ctx)
        {
            // A tab change cancels any pending reset and drops GUI focus, so the search field does
            // not keep the keyboard.
            int selected = ctx.DrawIconTabs(_moduleNames, _moduleIcons, _module);
            if (selected != _module)
            {
                _module = selected;
                _confirmReset = null;
                GUI.FocusControl(null);
            }
            PrepareCategories();

            float scale = ctx.Scale;
            ctx.DrawParagraph(Tr.Get("journal_settings_search_label"));
            Rect searchRect = new Rect(ctx.X, ctx.Y, ctx.Width - 94f * scale, 32f * scale);
            if (_search == null)
            {
                _search = new GUIStyle(GUI.skin.textField) { font = _label.font, wordWrap = false };
                _search.normal.background = _search.focused.background = _search.hover.background = _search.active.background = null;
                _search.normal.textColor = _search.focused.textColor = _search.hover.textColor = _search.active.textColor = JournalContextImpl.InkColor;
            }
            if (Event.current.type == EventType.Repaint)
            {
                JournalContextImpl.DrawRect(searchRect, HasSearchFocus ? JournalContextImpl.InkColor : JournalContextImpl.PanelGold);
                JournalContextImpl.DrawRect(new Rect(searchRect.x + 2f * scale, searchRect.y + 2f * scale, searchRect.width - 4f * scale, searchRect.height - 4f * scale), new Color(0.96f, 0.89f, 0.73f));
            }
            // A mouse-down outside the field releases search focus before TextField runs.
            if (Event.current.type == EventType.MouseDown && !searchRect.Contains(Event.current.mousePosition))
            {
                ReleaseSearch();
            }
            _search.fontSize = _label.fontSize;
            // The name lets GetNameOfFocusedControl identify the field below. Input is capped at
            // 160 characters.
            GUI.SetNextControlName(SearchControl);
            string edited = GUI.TextField(searchRect, _query, 160, _search);
            if (GUI.GetNameOfFocusedControl() == SearchControl)
            {
                _searchKeyboardControl = GUIUtility.keyboardControl;
            }
            else
            {
                _searchKeyboardControl = 0;
            }
            if (edited != _query)
            {
                _query = edited;
                // A new terms array makes every cached label re-highlight on its next draw.
                _terms = JournalSettingsRules.SearchTerms(edited);
                _confirmReset = null;
            }
            Rect clearRect = new Rect(searchRect.xMax + 6f * scale, ctx.Y, 88f * scale, searchRect.height);
            if (Event.current.type == EventType.Repaint) { Button(clearRect, Tr.Get("journal_settings_clear")); }
            // Array.Empty returns a shared instance, so entries last highlighted with no terms
            // match it by reference and skip the rebuild.
            if (Clicked(clearRect)) { _query = string.Empty; _terms = Array.Empty<string>(); GUI.FocusControl(null); }
            ctx.Y += 40f * scale;

            if (ctx.DrawButton(Tr.Get(_changedOnly ? "journal_settings_show_all" : "journal_settings_show_changed"), true))
            {
                _changedOnly = !_changedOnly;
            }

            // The category grid appears only when browsing one module with no search and no
            // changed filter, the same case in which Included filters by category.
            if (_module == 0 || _terms.Length > 0 || _changedOnly)
            {
                return;
            }
            // At width 640 and scale 1: floor(640 / 210) = 3 columns, each (640 − 12) / 3 ≈ 209.3
            // wide.
            int columns = Mathf.Max(1, Mathf.FloorToInt(ctx.Width / (210f * scale)));
            float gap = 6f * scale;
            float width = (ctx.Width - (columns - 1) * gap) / columns;
            for (int i = 0; i < _categories.Count; i++)
            {
                Rect rect = new Rect(ctx.X + (i % columns) * (width + gap), ctx.Y + (i / columns) * 36f * scale, width, 30f * scale);
                if (Event.current.type == EventType.Repaint)
                {
                    Button(rect, _categoryNames[i]);
                    if (_category == i)
                    {
                        JournalContextImpl.DrawRect(new Rect(rect.x, rect.yMax - 3f * scale, rect.width, 3f * scale), JournalContextImpl.InkColor);
                    }
                }
                if (Clicked(rect))
                {
                    _category = i;
                    _confirmReset = null;
                    GUI.FocusControl(null);
                }
            }
            // Integer ceiling division for the row count. Seven categories in three columns give
            // (7 + 2) / 3 = 3 rows, or 108 scaled.
            ctx.Y += (_categories.Count + columns - 1) / columns * 36f * scale;
        }

        /// <summary>
        /// Filter shared by the counting and drawing passes. A selected module restricts items to
        /// its entries. With no search and no changed filter, items are also restricted to the
        /// selected category, and a module without categories shows nothing. Term matching and the
        /// changed-only test are left to JournalSettingsRules.Matches, which receives whether the
        /// value differs from its default.
        /// </summary>
        private bool Included(CatalogEntry item)
        {
            if (_module != 0 && item.Module != _module)
            {
                return false;
            }
            if (!_changedOnly && _terms.Length == 0 && _module != 0 && (_categories.Count == 0 || item.Category != _categories[_category]))
            {
                return false;
            }
            return JournalSettingsRules.Matches(item.Search, _terms, _changedOnly, !Equals(item.Entry.BoxedValue, item.Entry.DefaultValue));
        }

        /// <summary>
        /// Under all modules with no search and no filter, only a prompt appears. Otherwise a first
        /// pass counts matches and changed entries for the summary line, and a second pass draws.
        /// Each new Path gets a band, and row shading alternates within a band, starting unshaded.
        /// </summary>
        private void DrawFilteredEntries(JournalContextImpl ctx, bool remote)
        {
            if (_module == 0 && _terms.Length == 0 && !_changedOnly)
            {
                ctx.DrawParagraph(Tr.Get("journal_settings_choose_module"));
                return;
            }
            int matches = 0, changed = 0;
            for (int i = 0; i < _catalog.Count; i++)
            {
                if (!Included(_catalog[i]))
                {
                    continue;
                }
                matches++;
                if (!Equals(_catalog[i].Entry.BoxedValue, _catalog[i].Entry.DefaultValue))
                {
                    changed++;
                }
            }
            if (_lastMatches != matches || _lastChanged != changed)
            {
                _lastMatches = matches;
                _lastChanged = changed;
                _summary = string.Format(Tr.Get("journal_settings_results"), matches, changed);
            }
            ctx.DrawParagraph(_summary);
            if (matches == 0)
            {
                ctx.DrawParagraph(Tr.Get("journal_settings_no_results"));
                return;
            }
            string group = null;
            int row = 0;
            for (int i = 0; i < _catalog.Count; i++)
            {
                CatalogEntry item = _catalog[i];
                if (!Included(item))
                {
                    continue;
                }
                if (group != item.Path)
                {
                    group = item.Path;
                    DrawSectionBand(ctx, group);
                    row = 0;
                }
                // A row is locked only on a remote client and only for a server-decided entry.
                ctx.Y += DrawEntry(ctx, item.Entry, remote && IsServerDecided(item.Entry), ctx.X, ctx.Y, ctx.Width, row++ % 2 == 1);
            }
        }

        /// <summary>
        /// Enums cycle through their declared values with wraparound. With 3 values at index 0, a
        /// step of −1 gives (0 − 1 + 3) % 3 = 2. A value missing from the list has index −1, so
        /// plus lands on the first value. Ints step by 1, or by a fiftieth of an acceptable range
        /// with a minimum of 1, so 0..500 steps by 10.
        /// </summary>
        private static void Step(ConfigEntryBase entry, int direction)
        {
            Type type = entry.SettingType;
            AcceptableValueBase acceptable = entry.Description?.AcceptableValues;
            if (type.IsEnum)
            {
                Array values = Enum.GetValues(type);
                int current = Array.IndexOf(values, entry.BoxedValue);
                entry.BoxedValue = values.GetValue((current + direction + values.Length) % values.Length);
                return;
            }
            if (type == typeof(int))
            {
                int step = 1;
                var range = acceptable as AcceptableValueRange<int>;
                if (range != null) { step = Mathf.Max(1, (range.MaxValue - range.MinValue) / 50); }
                entry.BoxedValue = Clamp(entry, (int)entry.BoxedValue + direction * step);
                return;
            }
            // Floats step by NiceStep of a fortieth of the range, or of a tenth of the default's
            // magnitude (at least 0.1) when there is no range.
            float value = (float)entry.BoxedValue;
            float step2;
            var rangeF = acceptable as AcceptableValueRange<float>;
            if (rangeF != null) { step2 = NiceStep((rangeF.MaxValue - rangeF.MinValue) / 40f); }
            else { step2 = NiceStep(Mathf.Max(Mathf.Abs((float)entry.DefaultValue), 0.1f) / 10f); }
            // Snaps to the step grid. For range 0..2 the step is 0.05, so 0.37 plus one step is
            // 0.42, 0.42 / 0.05 = 8.4 rounds to 8, giving 0.40 before clamping.
            float raw = Mathf.Round((value + direction * step2) / step2) * step2;
            entry.BoxedValue = Clamp(entry, raw);
        }

        /// <summary>
        /// Returns the value unchanged when the entry declares no acceptable values.
        /// </summary>
        private static object Clamp(ConfigEntryBase entry, object value)
        {
            AcceptableValueBase acceptable = entry.Description?.AcceptableValues;
            return acceptable == null ? value : acceptable.Clamp(value);
        }

        /// <summary>
        /// Returns the smallest listed step at or above raw, for example 0.03 → 0.05. Anything
        /// above 100 gives 500.
        /// </summary>
        private static float NiceStep(float raw)
        {
            float[] steps = { 0.001f, 0.005f, 0.01f, 0.05f, 0.1f, 0.25f, 0.5f, 1f, 5f, 10f, 50f, 100f };
            for (int i = 0; i < steps.Length; i++)
            {
                if (raw <= steps[i])
                {
                    return steps[i];
                }
            }
            return 500f;
        }

        /// <summary>
        /// Restores defaults of editable entries, skipping server-decided ones on a remote client.
        /// Only differing entries are assigned, and the file is saved once at the end.
        /// </summary>
        private static void ResetModule(ConfigFile config, bool remote)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
            {
                ConfigEntryBase entry = pair.Value;
                if (!Editable(entry) || (remote && IsServerDecided(entry)))
                {
                    continue;
                }
                if (!Equals(entry.BoxedValue, entry.DefaultValue))
                {
                    entry.BoxedValue = entry.DefaultValue;
                }
            }
            config.Save();
        }

        /// <summary>
        /// Bools become localized on/off text. Floats show up to three decimals, so 1.5 stays "1.5"
        /// and 2 becomes "2". Other values use ToString, and null gives an empty string.
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value is bool)
            {
                return Tr.Get((bool)value ? "journal_settings_on" : "journal_settings_off");
            }
            if (value is float)
            {
                return ((float)value).ToString("0.###");
            }
            return value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Per-entry cache. Value, ValueText and LockedText follow the last displayed value.
        /// DisplayLabel and ChangedLabel follow the terms array stored in Terms.
        /// </summary>
        private sealed class EntryText
        {
            internal string Label;
            internal string Help;
            internal object Value;
            internal string ValueText;
            internal string DefaultText;
            internal string RestoreText;
            internal string LockedText;
            internal string DisplayLabel;
            internal string ChangedLabel;
            internal string[] Terms;
        }

        /// <summary>
        /// One catalog row. Module is the 1-based tab index of its plugin.
        /// </summary>
        private sealed class CatalogEntry
        {
            internal ConfigEntryBase Entry;
            internal int Module;
            internal string Category;
            internal string CategoryName;
            internal string Path;
            internal string Search;
        }
    }
}
