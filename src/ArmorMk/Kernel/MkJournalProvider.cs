/*
 * Supplies the Armor Mk journal page with five tabs: build progress, part studies, assembly,
 * maintenance and guide. RenderPage refills the tab labels on each call, lets a tab-capable
 * context pick the section, and hands the progress tab to MkBuildProgress. The other tabs first
 * run RefreshFigures, which rebuilds every study's rows only when the language or one of four
 * config values changed. It stages rows in shared buffers through FillFigures and Row, then copies
 * them into each Study. The assembly and guide tabs also read the live session through the plugin
 * for observations and the auto-eject button.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Localization;
using PRIRONOR.ArmorMk.Runtime;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Kernel
{
    internal sealed class MkJournalProvider : IJournalPageProvider
    {
        /// <summary>
        /// One page, "armormk"; RenderPage ignores any other id.
        /// </summary>
        private static readonly JournalPageDescriptor[] Pages =
        {
            new JournalPageDescriptor("armormk", "$mtarmormk_journal", 35, null, "armor")
        };
        /// <summary>
        /// Each key k is drawn by DrawRows as the translated label "research_k" with value
        /// "research_k_value".
        /// </summary>
        private static readonly string[] AssemblyRows = { "forge", "parts", "upgrade", "fuel" };
        private static readonly string[] WearRows = { "repair", "mouths", "mouth_cost" };
        private static readonly string[] KeyRows = { "key_boost", "key_auto", "key_eject" };
        /// <summary>
        /// The order of entries matters: FillFigures chooses rows by index, 0 to 4 for helmet
        /// through shield, with any other index getting the complete-armor rows. The rects split
        /// the unit square into three columns (x at thirds, width 1/3) and two rows (y 0 or .5,
        /// height .5).
        /// </summary>
        private static readonly Study[] Studies =
        {
            new Study("helmet", 0f, 0f, 1f / 3f, .5f),
            new Study("cuirass", 1f / 3f, 0f, 1f / 3f, .5f),
            new Study("legs", 2f / 3f, 0f, 1f / 3f, .5f),
            new Study("cannon", 0f, .5f, 1f / 3f, .5f),
            new Study("shield", 1f / 3f, .5f, 1f / 3f, .5f),
            new Study("complete", 2f / 3f, .5f, 1f / 3f, .5f)
        };

        /// <summary>
        /// Every study uses the same icon id with a different crop. Its keys come from the part
        /// name, so "helmet" gives "research_sketch_helmet" and "research_sketch_helmet_note".
        /// Labels and Values are filled by RefreshFigures.
        /// </summary>
        private sealed class Study
        {
            internal readonly string IconId, TitleKey, NoteKey;
            internal readonly Rect Crop;
            internal readonly List<string> Labels = new List<string>(4);
            internal readonly List<string> Values = new List<string>(4);
            internal Study(string part, float x, float y, float w, float h)
            {
                IconId = "mk1_journal_studies"; TitleKey = "research_sketch_" + part;
                NoteKey = TitleKey + "_note"; Crop = new Rect(x, y, w, h);
            }
        }

        /// <summary>
        /// Called from Awake when not headless. Since all studies share one icon id, the same icon
        /// is looked up six times, and the log reports how many lookups returned an icon out of
        /// six.
        /// </summary>
        internal static void PreloadSketches()
        {
            int loaded = 0;
            for (int i = 0; i < Studies.Length; i++)
            {
                string id = Studies[i].IconId;
                if (IconService.GetIcon(id) != null) loaded++;
                else ArmorMkPlugin.Log?.LogWarning("Missing Mk workshop plan: " + id +
                    ". Verify the installed Armor Mk DLL.");
            }
            ArmorMkPlugin.Log?.LogInfo("Mk workshop plans loaded: " + loaded + "/" + Studies.Length);
        }

        /// <summary>
        /// Staging buffers: FillFigures fills them for one study, and RefreshFigures copies them
        /// into that Study before the next one.
        /// </summary>
        private readonly List<string> _labels = new List<string>(4);
        private readonly List<string> _values = new List<string>(4);
        /// <summary>
        /// Refilled on every render so a language change shows up at once.
        /// </summary>
        private readonly string[] _tabs = new string[5];
        /// <summary>
        /// The selected tab persists between renders and stays 0 (progress) when the context cannot
        /// draw tabs.
        /// </summary>
        private int _section;
        /// <summary>
        /// Cache key for RefreshFigures: language fingerprint plus the four config values last
        /// used.
        /// </summary>
        private string _figuresLanguage;
        private float _figuresDamage;
        private float _figuresBlock;
        private float _figuresArmor;
        private float _figuresDurability;
        public string ProviderId => ArmorMkPlugin.Guid;
        public int Priority => 35;
        public IReadOnlyList<JournalPageDescriptor> GetPages() => Pages;
        private void RefreshFigures()
        {
            // These workbook numbers are derived from formulas, so totals follow configuration.
            string language = Tr.Get("research_title");
            // Exact float comparison against the stored values; any change rebuilds all six
            // studies.
            if (_figuresLanguage == language && _figuresDamage == ArmorMkConfig.CannonDamage.Value &&
                _figuresBlock == ArmorMkConfig.ShieldBlock.Value &&
                _figuresArmor == ArmorMkConfig.Armor.Value &&
                _figuresDurability == ArmorMkConfig.Durability.Value) return;
            _figuresLanguage = language; _figuresDamage = ArmorMkConfig.CannonDamage.Value;
            _figuresBlock = ArmorMkConfig.ShieldBlock.Value;
            _figuresArmor = ArmorMkConfig.Armor.Value;
            _figuresDurability = ArmorMkConfig.Durability.Value;
            for (int i = 0; i < Studies.Length; i++)
            {
                FillFigures(i);
                Study page = Studies[i];
                page.Labels.Clear(); page.Labels.AddRange(_labels);
                page.Values.Clear(); page.Values.AddRange(_values);
            }
        }
        private static string Item(string token) =>
            Jotunn.Managers.LocalizationManager.Instance.TryTranslate(token);
        /// <summary>
        /// Arguments come as amount, token pairs, and a trailing unpaired value is ignored. Each
        /// token must be a string because of the cast. For example, (10, "$item_iron", 3,
        /// "$item_crystal") gives "10 &lt;iron&gt; · 3 &lt;crystal&gt;" with translated item names.
        /// </summary>
        private static string Mats(params object[] amountAndToken)
        {
            StringBuilder parts = new StringBuilder();
            for (int i = 0; i + 1 < amountAndToken.Length; i += 2)
            {
                if (parts.Length > 0) parts.Append(" · ");
                parts.Append(amountAndToken[i]).Append(' ').Append(Item((string)amountAndToken[i + 1]));
            }
            return parts.ToString();
        }
        /// <summary>
        /// Only the label is translated, through the "research_row_" prefix; the value is stored as
        /// given.
        /// </summary>
        private void Row(string key, string value)
        {
            _labels.Add(Tr.Get("research_row_" + key));
            _values.Add(value);
        }
        private void FillFigures(int study)
        {
            _labels.Clear(); _values.Clear();
            CultureInfo c = CultureInfo.InvariantCulture;
            // Materials and weights are fixed text; only the cannon, shield and complete-armor
            // studies depend on config.
            if (study == 0)
            { Row("materials", Mats(10, "$item_blackmetal", 10, "$item_iron", 3, "$item_crystal")); Row("weight", "8"); }
            else if (study == 1)
            { Row("materials", Mats(30, "$item_blackmetal", 30, "$item_iron", 10, "$item_crystal", 10, "$item_surtlingcore")); Row("weight", "30"); }
            else if (study == 2)
            { Row("materials", Mats(20, "$item_blackmetal", 20, "$item_iron", 4, "$item_surtlingcore")); Row("weight", "18"); }
            else if (study == 3)
            {
                // Three values of 50%, 50% and 20% of configured cannon damage, rounded to whole
                // numbers. Damage 80 gives "40", "40" and "16" inside the translated format
                // string.
                float damage = ArmorMkConfig.CannonDamage.Value;
                Row("damage", string.Format(Tr.Get("research_row_damage_value"),
                    (damage * .5f).ToString("0", c), (damage * .5f).ToString("0", c), (damage * .2f).ToString("0", c)));
                Row("mouths", Tr.Get("research_mouths_value")); Row("weight", "12");
            }
            else if (study == 4)
            {
                // The configured block value is followed by the fixed text "(+8)".
                Row("block", ArmorMkConfig.ShieldBlock.Value.ToString("0", c) + " (+8)");
                Row("resist", Tr.Get("research_row_resist_shield")); Row("weight", "18");
            }
            else
            {
                // Shown armor is the config value plus 28; a config of 40 shows "68 (+4)".
                Row("armor", (ArmorMkConfig.Armor.Value + 28f).ToString("0", c) + " (+4)");
                Row("durability", ArmorMkConfig.Durability.Value.ToString("0", c));
                Row("resist", Tr.Get("research_row_resist_armor")); Row("weight", "60");
            }
        }
        private static void DrawRows(IJournalContext context, string[] rows)
        {
            for (int i = 0; i < rows.Length; i++)
                context.DrawStat(Tr.Get("research_" + rows[i]), Tr.Get("research_" + rows[i] + "_value"));
        }
        public void RenderPage(string pageId, IJournalContext context)
        {
            if (pageId != "armormk" || context == null) return;
            _tabs[0] = Tr.Get("journal_tab_progress");
            _tabs[1] = Tr.Get("journal_tab_parts");
            _tabs[2] = Tr.Get("research_assembly");
            _tabs[3] = Tr.Get("research_maintenance");
            _tabs[4] = Tr.Get("journal_tab_guide");
            // DrawTabs returns the newly chosen index, which is stored for the next render.
            if (context is IJournalTabsContext tabs) _section = tabs.DrawTabs(_tabs, _section);
            // The progress tab draws from MkBuildProgress's own cache and skips RefreshFigures.
            if (_section == 0) { MkBuildProgress.Draw(context); return; }
            RefreshFigures();
            if (_section == 1)
            {
                for (int i = 0; i < Studies.Length; i++)
                {
                    Study p = Studies[i];
                    context.DrawSketchNote(p.IconId, p.Crop, false, Tr.Get(p.TitleKey), p.Labels, p.Values, Tr.Get(p.NoteKey));
                }
                return;
            }
            // May be null when no player is bound; the observations block and the ejection button
            // are then left out.
            ArmorMkSession session = ArmorMkPlugin.Current?.Session;
            if (_section == 2)
            {
                context.DrawSubtitle(Tr.Get("research_assembly"));
                context.DrawParagraph(Tr.Get("research_assembly_note"));
                DrawRows(context, AssemblyRows);
                context.DrawParagraph(Tr.Get("research_assembly_footnote"));
                if (session != null)
                {
                    context.DrawSubtitle(Tr.Get("research_observations"));
                    // Current eitr with one decimal, formatted with the invariant culture.
                    context.DrawStat("mana", Tr.Get("energy"), session.Player.GetEitr()
                        .ToString("0.0", CultureInfo.InvariantCulture));
                    context.DrawStat("armor", Tr.Get("armor_state"), Tr.Get(session.Powered ? "powered" : "inactive"));
                    context.DrawProgress(Tr.Get("cannon_heat"), session.Cannon.Heat01,
                        session.Cannon.IsOverheated ? Tr.Get("overheated") : "");
                }
                return;
            }
            if (_section == 3)
            {
                context.DrawSubtitle(Tr.Get("research_maintenance"));
                context.DrawParagraph(Tr.Get("research_maintenance_note"));
                DrawRows(context, WearRows);
                return;
            }
            context.DrawParagraph(Tr.Get("research_intro"));
            context.DrawSubtitle(Tr.Get("research_controls"));
            DrawRows(context, KeyRows);
            context.DrawParagraph(Tr.Get("research_controls_footnote"));
            if (session == null) return;
            // The label shows the current auto-eject state. The toggle runs only when DrawButton
            // returns true, and whether a variant is equipped is passed as its second argument.
            if (context.DrawButton(Tr.Get(session.AutomaticEjection ? "ejection_on" : "ejection_off"),
                session.Variant != null)) session.ToggleEjection();
        }
    }
}
