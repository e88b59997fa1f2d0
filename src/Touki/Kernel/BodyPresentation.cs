/*
 * Records journal draw calls for the body page in a fixed buffer, replays them onto a real journal
 * context, and builds the body-study figure from a body breakdown. BodyJournalBuffer implements
 * several journal context interfaces and turns each Draw call into an Entry. Reset empties it, and
 * Replay re-issues the entries in the order they were recorded. ToukiBodyFigure fills five
 * labelled axes, caches its caption, picks a pose cell of the figure atlas and calls
 * DrawBodyStudy. ToukiBodyFigureArt loads the outline texture once and registers it, together with
 * a paired fill icon, under the ids the figure draws with.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Touki.Localization;
using PRIRONOR.Touki.Progression;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.Kernel
{
    /// <summary>
    /// Holds at most 128 entries between Reset and Replay. The capacity is fixed and is not grown
    /// when full.
    /// </summary>
    internal sealed class BodyJournalBuffer : IJournalContext, IJournalIconContext, IJournalBodyStudyContext, IJournalRankHeaderContext, IJournalChecklistContext
    {
        /// <summary>
        /// Selects which context method Replay calls for an entry and which Entry fields it reads.
        /// </summary>
        private enum Kind
        {
            Title,
            Subtitle,
            Paragraph,
            Stat,
            Requirement,
            Progress,
            Space,
            Figure,
            RankHeader,
            Checklist
        }

        /// <summary>
        /// One recorded call. Its fields are shared across kinds: Current holds the requirement's
        /// current value, the progress fill, the space height or the figure fill. Segments is set
        /// only for rank headers and Checks only for checklists.
        /// </summary>
        private struct Entry
        {
            internal Kind Kind;
            internal string Icon;
            internal string Text;
            internal string Value;
            internal float Current;
            internal float Maximum;
            internal float[] Segments;
            internal JournalCheck[] Checks;
        }

        private readonly Entry[] _entries = new Entry[128];
        private int _count;
        public long PlayerId { get; private set; }
        /// <summary>
        /// Figure data is stored once per buffer, not per entry. If DrawBodyStudy is called twice
        /// before Replay, every Figure entry replays with the last call's fill id, crop, aura, axes
        /// and caption, and only the fill amount differs per entry.
        /// </summary>
        private string _fillId;
        private string _caption;
        private JournalFigureBounds _crop;
        /// <summary>
        /// Holds the caller's list reference. ToukiBodyFigure passes its reused axis array, so
        /// Replay shows whatever that array holds at replay time.
        /// </summary>
        private IReadOnlyList<JournalFigureRegion> _axes;
        private int _auraLevel;
        /// <summary>
        /// Only the count is cleared. Old entries stay in the array until Add overwrites them, so
        /// _count alone bounds what Replay reads.
        /// </summary>
        internal void Reset(long playerId) { _count = 0; PlayerId = playerId; }

        private void Add(
            Kind kind,
            string text = null,
            string value = null,
            string icon = null,
            float current = 0f,
            float maximum = 0f)
        {
            // The 129th Add throws rather than dropping the entry.
            if (_count >= _entries.Length) throw new InvalidOperationException("Body journal buffer capacity exceeded.");
            _entries[_count++] = new Entry { Kind = kind, Icon = icon, Text = text, Value = value, Current = current, Maximum = maximum };
        }

        /// <summary>
        /// Plain and icon paragraphs share one Kind, so a plain paragraph replays through
        /// DrawParagraph with a null icon.
        /// </summary>
        internal void Replay(IJournalContext context)
        {
            for (int i = 0; i < _count; i++)
            {
                Entry entry = _entries[i];
                switch (entry.Kind)
                {
                    case Kind.Title: context.DrawTitle(entry.Text); break;
                    case Kind.Subtitle: context.DrawSubtitle(entry.Text); break;
                    case Kind.Paragraph: context.DrawParagraph(entry.Icon, entry.Text); break;
                    case Kind.Stat: context.DrawStat(entry.Icon, entry.Text, entry.Value); break;
                    case Kind.Requirement: context.DrawRequirement(entry.Text, entry.Current, entry.Maximum); break;
                    case Kind.Progress: context.DrawProgress(entry.Text, entry.Current, entry.Value); break;
                    case Kind.RankHeader: context.DrawRankHeader(entry.Icon, entry.Text, entry.Value, entry.Segments); break;
                    case Kind.Checklist: context.DrawChecklist(entry.Text, entry.Value, entry.Checks, entry.Icon); break;
                    case Kind.Space: context.DrawSpace(entry.Current); break;
                    // Figure entries are skipped when the target cannot draw body studies, and the
                    // outline id is always replayed as null.
                    case Kind.Figure: if (context is IJournalBodyStudyContext study) study.DrawBodyStudy(null, _fillId, _crop, entry.Current, _auraLevel, _axes, _caption); break;
                }
            }
        }

        public void DrawTitle(string text) { Add(Kind.Title, text); }
        public void DrawSubtitle(string text) { Add(Kind.Subtitle, text); }
        public void DrawParagraph(string text) { Add(Kind.Paragraph, text); }
        public void DrawStat(string label, string value) { Add(Kind.Stat, label, value); }
        public void DrawRequirement(string label, float current, float required) { Add(Kind.Requirement, label, null, null, current, required); }
        public void DrawProgress(string label, float fill01, string rightText) { Add(Kind.Progress, label, rightText, null, fill01); }
        /// <summary>
        /// Segments are copied into a new array so later changes to the caller's list leave the
        /// recorded header unchanged. The new entry is patched through _count - 1 right after Add.
        /// </summary>
        public void DrawRankHeader(string iconId, string title, string counter, IReadOnlyList<float> segments)
        { Add(Kind.RankHeader, title, counter, iconId); float[] copy = new float[segments.Count]; for (int i = 0; i < copy.Length; i++) copy[i] = segments[i]; _entries[_count - 1].Segments = copy; }
        /// <summary>
        /// Rows are copied the same way, and the hint is stored in the entry's Icon field.
        /// </summary>
        public void DrawChecklist(string title, string tag, IReadOnlyList<JournalCheck> rows, string hint)
        { Add(Kind.Checklist, title, tag, hint); JournalCheck[] copy = new JournalCheck[rows.Count]; for (int i = 0; i < copy.Length; i++) copy[i] = rows[i]; _entries[_count - 1].Checks = copy; }
        /// <summary>
        /// A perk row is flattened into an icon paragraph reading "title: text"; the locked flag is
        /// not kept.
        /// </summary>
        public void DrawPerkRow(string iconId, string title, string text, bool locked) { DrawIconParagraph(iconId, title + ": " + text); }
        public void DrawLogRow(string text, string value) { DrawStat(text, value); }
        public void DrawSpace(float pixels) { Add(Kind.Space, current: pixels); }
        /// <summary>
        /// Buttons are not recorded, and the call always reports them as not pressed.
        /// </summary>
        public bool DrawButton(string label, bool enabled) { return false; }
        public void DrawIconStat(string iconId, string label, string value) { Add(Kind.Stat, label, value, iconId); }
        public void DrawIconParagraph(string iconId, string text) { Add(Kind.Paragraph, text, null, iconId); }
        public void DrawAbilityHeader(string resourceLabel, string cooldownLabel) { DrawStat(resourceLabel, cooldownLabel); }
        /// <summary>
        /// An ability becomes two stat entries, name with detail and resource value with cooldown
        /// value; its icon ids are not kept.
        /// </summary>
        public void DrawAbility(string name, string detail, string stateIconId, string sourceIconId, string resourceIconId, string resourceValue, string cooldownValue) { DrawStat(name, detail); DrawStat(resourceValue, cooldownValue); }
        public void DrawBodyStudy(string outlineId, string fillId, JournalFigureBounds crop, float fill, int auraLevel, IReadOnlyList<JournalFigureRegion> axes, string caption)
        { _fillId = fillId; _crop = crop; _auraLevel = auraLevel; _axes = axes; _caption = caption; Add(Kind.Figure, icon: outlineId, current: fill); }
    }

    public static class BodyPresentationRules
    {
        /// <summary>
        /// Returns 0 when not awakened, 1 for levels below 10 and 2 from level 10 up; for example,
        /// awakened at level 7 gives 1.
        /// </summary>
        public static int Pose(bool awakened, int level) { return awakened ? (level < 10 ? 1 : 2) : 0; }
        /// <summary>
        /// Maps a body percentage to 0..1: 42.5 gives 0.425, 130 clamps to 1, negative values give
        /// 0 and NaN gives 0.
        /// </summary>
        public static float Fill(bool awakened, int level, float body) { return float.IsNaN(body) ? 0f : Math.Max(0f, Math.Min(1f, body / 100f)); }
    }
    /// <summary>
    /// Keeps its axis array and caption cache per instance, so reusing one instance across draws
    /// lets the caption skip string.Format.
    /// </summary>
    internal sealed class ToukiBodyFigure
    {
        private string _caption;
        private string _captionFormat;
        internal const string IconId = "touki_body_poses";
        internal const string FillId = "touki_body_fill";
        private readonly JournalFigureRegion[] _axes = new JournalFigureRegion[5];
        /// <summary>
        /// Together with the initially null _captionFormat, this forces the caption to be formatted
        /// on the first call.
        /// </summary>
        private float _lastTotal = float.NaN;
        internal void Draw(IJournalContext context, Player player, ToukiBodyBreakdown body, float endurance)
        {
            // Nothing is drawn unless the context supports body studies. The axes are then
            // rewritten in place in the shared array.
            if (!(context is IJournalBodyStudyContext study)) return;
            SetAxis(0, "body_group_arms", body.Combat);
            SetAxis(1, "body_group_legs", body.Movement);
            SetAxis(2, "body_group_endurance", endurance);
            SetAxis(3, "body_group_coordination", body.Dexterity);
            SetAxis(4, "body_group_work", body.Labor);
            string format = Tr.Value("body_constitution");
            // The caption is rebuilt only when the total or the localized format changes. The two
            // arguments are the total and its complement to 100, each with one decimal in the
            // current culture; a total of 62.5 gives "62.5" and "37.5".
            if (!_lastTotal.Equals(body.Total) || format != _captionFormat) { _lastTotal = body.Total; _captionFormat = format; _caption = string.Format(format, body.Total.ToString("0.0"), (100f - body.Total).ToString("0.0")); }
            bool awakened = ToukiState.IsAwakenedFor(player);
            // Level is forced to 0 when the player is not awakened, and that level is also passed
            // as the aura level.
            int level = awakened ? ToukiState.GetLevel(player) : 0;
            int pose = BodyPresentationRules.Pose(awakened, level);
            // The atlas is cut into three columns and two rows. x = pose/3 picks the column (pose
            // 2 gives 0.667), and y is 0.5 for player model 1 and 0 otherwise; the width is one
            // third and the height one half.
            JournalFigureBounds crop = new JournalFigureBounds(pose / 3f, player.GetPlayerModel() == 1 ? 0.5f : 0f, 0.33333334f, 0.5f);
            study.DrawBodyStudy(null, FillId, crop, BodyPresentationRules.Fill(awakened, level, body.Total), level, _axes, _caption);
        }
        /// <summary>
        /// The label is the localized name, a newline and the value rounded to a whole percent.
        /// Progress is value/100 clamped to 0..1, with NaN as 0; for example, 145 gives "…\n145%"
        /// and progress 1.
        /// </summary>
        private void SetAxis(int index, string key, float value) { _axes[index].Label = Tr.Value(key) + "\n" + value.ToString("0") + "%"; _axes[index].Progress = float.IsNaN(value) ? 0f : Mathf.Clamp01(value / 100f); }
    }
    internal static class ToukiBodyFigureArt
    {
        private static Texture2D _outline;
        internal static void Load()
        {
            // Loads only once: later calls return while the texture exists.
            if (_outline != null) return;
            using (System.IO.Stream stream = ModuleResources.Open(typeof(ToukiBodyFigureArt).Assembly, "Icons/touki_body_poses.png"))
            {
                // A missing resource leaves nothing registered.
                if (stream == null) return;
                using (System.IO.MemoryStream memory = new System.IO.MemoryStream()) {
                    stream.CopyTo(memory);
                    // 2x2 is only the initial size, since LoadImage resizes the texture to the
                    // decoded image. If decoding fails, the texture is destroyed and nothing is
                    // registered.
                    _outline = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!_outline.LoadImage(memory.ToArray(), false)) {
                        Release();
                        return;
                    }
                }
            }
            Color32[] pixels = _outline.GetPixels32();
            // Every pixel becomes white and keeps its alpha only at 90 or above, so faint edges
            // disappear; alpha 60 becomes 0 and alpha 200 stays 200.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, pixels[i].a < 90 ? (byte)0 : pixels[i].a);
            _outline.SetPixels32(pixels);
            _outline.hideFlags = global::UnityEngine.HideFlags.HideAndDontSave;
            _outline.wrapMode = TextureWrapMode.Clamp;
            // makeNoLongerReadable is true, so the pixels cannot be read back after this call; the
            // early return above keeps Load from trying.
            _outline.Apply(false, true);
            IconService.Register(ToukiBodyFigure.IconId, _outline);
            // The fill id is an alias for an icon registered elsewhere. If that icon is absent, an
            // error is logged and the fill id stays unregistered.
            Texture2D complete = IconService.GetIcon("touki_body_complete");
            if (complete != null) IconService.Register(ToukiBodyFigure.FillId, complete);
            else UnityEngine.Debug.LogError("MT.Touki: missing paired body completion atlas.");
        }
        /// <summary>
        /// Destroys the texture and clears the field, so a later Load decodes it again.
        /// </summary>
        internal static void Release() { if (_outline != null) UnityEngine.Object.Destroy(_outline); _outline = null; }
    }
}
