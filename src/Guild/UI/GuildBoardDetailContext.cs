/*
 * Implements the journal drawing calls as a vertical cursor over a fixed width. Each method draws
 * from x 0 at the current _y and then advances _y, so Height afterwards gives the content's total
 * height. Reset must run before each drawing pass to set player, width and scale and to rewind the
 * cursor. The static Stat and Action helpers let shared journal code ask for icon rows and icon
 * buttons: this context draws the icon variants, while any other context falls back to its plain
 * interface method. DrawFace lays out a contract's full face on the same cursor.
 */
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Shared.UI;
using UnityEngine;

namespace PRIRONOR.Guild.UI;

// Draws an expedition on the board's right page and tracks the height it used.
internal sealed class GuildBoardDetailContext : IJournalContext
{
    /// <summary>
    /// Running cursor and used height; every draw method adds to it, and only Reset sets it back to
    /// zero.
    /// </summary>
    float _y;
    float _width, _scale;

    public long PlayerId { get; private set; }

    internal float Height => _y;

    internal void Reset(long playerId, float width, float scale)
    {
        PlayerId = playerId;
        _width = width;
        _scale = scale;
        _y = 0f;
    }

    /// <summary>
    /// Titles and subtitles share one style on this page.
    /// </summary>
    public void DrawTitle(string text) => DrawSubtitle(text);
    public void DrawSubtitle(string text)
    {
        // The zero-height rect only carries the width; SheetTitle advances _y through the ref.
        var zero = new Rect(0f, 0f, _width, 0f);
        ParchmentUi.SheetTitle(ref _y, zero, text, null, _scale);
    }

    internal float Scale => _scale;
    internal float Width => _width;

    public void DrawParagraph(string text)
    {
        var zero = new Rect(0f, 0f, _width, 0f);
        ParchmentUi.Paragraph(ref _y, zero, text, ParchmentText.Sheet, _scale);
    }

    /// <summary>
    /// Plain stats get no icon and therefore no indent.
    /// </summary>
    public void DrawStat(string label, string value) => DrawIconStat(label, value, null);

    // Guild rows carry an icon; any other journal context keeps its plain row.
    internal static void Stat(IJournalContext context, string label, string value, CommonUiIcon icon)
    {
        // Only this context draws the icon; other contexts lose it and get their plain row.
        if (context is GuildBoardDetailContext guild) { guild.DrawIconStat(label, value, icon); return; }
        context.DrawStat(label, value);
    }

    /// <summary>
    /// After the optional icon indent of 26 pixels and a 10-pixel gap, the rest of the width is
    /// split into equal label and value columns. The row is as tall as the taller wrapped text,
    /// with a minimum of 20. Example at scale 1 with width 300 and an icon: half = (300 - 10 - 26)
    /// / 2 = 132, so the label spans 26 to 158 and the value spans 168 to 300.
    /// </summary>
    void DrawIconStat(string label, string value, CommonUiIcon? icon)
    {
        var indent = icon.HasValue ? ParchmentUi.Px(26f, _scale) : 0f;
        if (icon.HasValue)
            CommonUiIcons.Draw(
                new Rect(0f, _y, ParchmentUi.Px(20f, _scale), ParchmentUi.Px(20f, _scale)),
                icon.Value);
        var gap = ParchmentUi.Px(10f, _scale);
        // The inset stays symmetric: the value's right edge lands on the heading's.
        var half = (_width - gap - indent) * 0.5f;
        var height = Mathf.Max(ParchmentUi.Px(20f, _scale), Mathf.Max(ParchmentUi.Height(label, ParchmentText.Soft, _scale, half), ParchmentUi.Height(value, ParchmentText.Sheet, _scale, half)));
        ParchmentUi.Write(new Rect(indent, _y, half, height), label, ParchmentText.Soft, _scale, TextAnchor.UpperLeft, true);
        ParchmentUi.Write(new Rect(indent + half + gap, _y, half, height), value, ParchmentText.Sheet, _scale, TextAnchor.UpperRight, true);
        _y += height + ParchmentUi.Px(5f, _scale);
    }

    internal void DrawFace(GuildContractFace face, float ratio, string progressText, string place, string dates, string story)
    {
        // The three labels are cached in static fields and fetched again only when
        // GuildUiText.Revision changes; the initial -1 forces the first fetch.
        if (_labelsRevision != GuildUiText.Revision)
        {
            _labelsRevision = GuildUiText.Revision;
            _objectiveLabel = GuildUiText.Get("guild_journal_objective");
            _rewardLabel    = GuildUiText.Get("guild_journal_reward");
            _goldUnit       = GuildUiText.Get("guild_face_gold_unit");
        }
        var s = _scale;
        var banner = ParchmentUi.Px(38f, s);
        GuildServiceArt.DrawRank(new Rect(0f, _y, ParchmentUi.Px(46f, s), banner), face.MinimumRank, s);
        var text_left = ParchmentUi.Px(52f, s);
        // Space for the chip is its measured text width plus 16. The chip is centred half that
        // width in from the right edge, and both title lines stop short of it.
        var chip_width = ParchmentUi.Width(face.ChipText, ParchmentText.SheetSmall, s) + ParchmentUi.Px(16f, s);
        ParchmentUi.Write(new Rect(text_left, _y, _width - text_left - chip_width, ParchmentUi.Px(15f, s)), face.KindLine, ParchmentText.Soft, s, TextAnchor.MiddleLeft);
        ParchmentUi.Write(new Rect(text_left, _y + ParchmentUi.Px(15f, s), _width - text_left - chip_width, ParchmentUi.Px(22f, s)), face.ShortTitle, ParchmentText.Figure, s, TextAnchor.MiddleLeft);
        GuildContractFace.ChipColors(face.Tone, out var chip_fill, out var chip_text);
        ParchmentUi.Chip(_width - chip_width / 2f, _y + ParchmentUi.Px(10f, s), face.ChipText, chip_fill, chip_text, s);
        _y += banner + ParchmentUi.Px(4f, s);
        ParchmentUi.Fill(new Rect(0f, _y, _width, ParchmentUi.Line(s)), ParchmentPalette.Rule);
        _y += ParchmentUi.Px(8f, s);

        // The reward box takes 170 pixels or 38% of the width, whichever is smaller. At width 400
        // and scale 1 that gives min(170, 152) = 152, which leaves 400 - 152 - 12 = 236 for
        // objectives.
        var money_block = Mathf.Min(ParchmentUi.Px(170f, s), _width * 0.38f);
        var gap = ParchmentUi.Px(12f, s);
        var obj_width = _width - money_block - gap;
        // Saved so the reward box is drawn beside the objective list, starting at the same top.
        var block_top = _y;
        var step_h = ParchmentUi.Px(20f, s);
        var check = ParchmentUi.Px(12f, s);
        ParchmentUi.Write(new Rect(0f, _y, obj_width, ParchmentUi.Px(14f, s)), _objectiveLabel, ParchmentText.Soft, s);
        _y += ParchmentUi.Px(16f, s);
        for (var k = 0; k < face.Steps.Length; k++)
        {
            // Steps before StepsDone count as done; the next one is outlined as current, except on
            // open offers.
            var done = k < face.StepsDone;
            var current = k == face.StepsDone && face.Tone != GuildChipTone.Available;
            // Done steps get a green fill, and the current step gets a red rim at twice the line
            // width.
            ParchmentUi.Box(new Rect(0f, _y + (step_h - check) / 2f, check, check), done ? ParchmentPalette.ChipGreenRim : ParchmentPalette.Sheet,
                current ? ParchmentPalette.ChipRedRim : ParchmentPalette.ButtonBorder, ParchmentUi.Line(s) * (current ? 2f : 1f), ParchmentUi.Px(2f, s));
            ParchmentUi.Write(new Rect(check + ParchmentUi.Px(8f, s), _y, obj_width - check - ParchmentUi.Px(8f, s), step_h), face.Steps[k], done ? ParchmentText.Soft : ParchmentText.Sheet, s);
            _y += step_h;
        }
        // The bar appears only with progress text. The ratio is clamped to 0..1, and the fill is
        // inset by one pixel inside the border.
        if (!string.IsNullOrEmpty(progressText))
        {
            var bar = new Rect(0f, _y + ParchmentUi.Px(4f, s), obj_width, ParchmentUi.Px(14f, s));
            ParchmentUi.Box(bar, ParchmentPalette.BarBack, ParchmentPalette.ButtonBorder, ParchmentUi.Line(s), ParchmentUi.Px(2f, s));
            ParchmentUi.Fill(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * Mathf.Clamp01(ratio), bar.height - 2f), ParchmentPalette.SelectedRow);
            ParchmentUi.Write(bar, progressText, ParchmentText.Button, s, TextAnchor.MiddleCenter);
            _y += ParchmentUi.Px(22f, s);
        }

        var mx = obj_width + gap;
        var mr = new Rect(mx, block_top, money_block, ParchmentUi.Px(84f, s));
        ParchmentUi.Box(mr, ParchmentPalette.RewardFill, ParchmentPalette.SheetBorder, ParchmentUi.Line(s), ParchmentUi.Px(3f, s));
        var block_at = mr.x + ParchmentUi.Px(8f, s);
        var sub_y = mr.y + ParchmentUi.Px(6f, s);
        var figure = ParchmentUi.Px(24f, s);
        ParchmentUi.Write(new Rect(block_at, sub_y, mr.width, ParchmentUi.Px(14f, s)), _rewardLabel, ParchmentText.Soft, s);
        sub_y += ParchmentUi.Px(16f, s);
        CommonUiIcons.Draw(
            new Rect(block_at, sub_y + ParchmentUi.Px(2f, s), figure, figure),
            CommonUiIcon.Coins);
        var gold_pos = block_at + figure + ParchmentUi.Px(6f, s);
        var gold_width = ParchmentUi.Width(face.GoldText, ParchmentText.Figure, s);
        ParchmentUi.Write(new Rect(gold_pos, sub_y, gold_width + 2f, ParchmentUi.Px(28f, s)), face.GoldText, ParchmentText.Figure, s);
        ParchmentUi.Write(new Rect(block_at + figure + gold_width + ParchmentUi.Px(10f, s), sub_y + ParchmentUi.Px(4f, s), mr.width, ParchmentUi.Px(22f, s)), _goldUnit, ParchmentText.Soft, s);
        sub_y += ParchmentUi.Px(30f, s);
        CommonUiIcons.Draw(
            new Rect(block_at, sub_y, ParchmentUi.Px(18f, s), ParchmentUi.Px(18f, s)),
            CommonUiIcon.Rank);
        ParchmentUi.Write(new Rect(block_at + ParchmentUi.Px(24f, s), sub_y, mr.width, ParchmentUi.Px(18f, s)), face.PointsText, ParchmentText.Sheet, s);
        // The cursor moves below whichever is lower, the objective column or the 84-pixel reward
        // box.
        _y = Mathf.Max(_y, mr.yMax) + ParchmentUi.Px(8f, s);

        ParchmentUi.Fill(new Rect(0f, _y, _width, ParchmentUi.Line(s)), ParchmentPalette.Rule);
        _y += ParchmentUi.Px(6f, s);
        var icon = ParchmentUi.Px(16f, s);
        // Place fills the left half and the optional dates fill the right half.
        var col = _width * 0.5f;
        CommonUiIcons.Draw(
            new Rect(0f, _y + ParchmentUi.Px(1f, s), icon, icon),
            CommonUiIcon.Location);
        ParchmentUi.Write(new Rect(icon + ParchmentUi.Px(5f, s), _y, col - icon, ParchmentUi.Px(18f, s)), place, ParchmentText.Sheet, s);
        if (!string.IsNullOrEmpty(dates))
        {
            CommonUiIcons.Draw(
                new Rect(col, _y + ParchmentUi.Px(1f, s), icon, icon),
                CommonUiIcon.Calendar);
            ParchmentUi.Write(new Rect(col + icon + ParchmentUi.Px(5f, s), _y, col - icon, ParchmentUi.Px(18f, s)), dates, ParchmentText.Sheet, s);
        }
        // The row height is added even when no dates are shown.
        _y += ParchmentUi.Px(26f, s);

        if (!string.IsNullOrEmpty(story))
        {
            var zero = new Rect(0f, 0f, _width, 0f);
            ParchmentUi.Paragraph(ref _y, zero, story, ParchmentText.Soft, s);
        }
    }
    /// <summary>
    /// Draws a right-aligned button sized to its label plus 12, capped at the full width. A 2-pixel
    /// highlight frame appears behind it only when gold and enabled. The previous GUI.enabled is
    /// restored afterward, and the method returns whether the button was pressed.
    /// </summary>
    internal bool DrawMainAction(string label, bool enabled, CommonUiIcon icon, bool gold = false)
    {
        var h = ParchmentUi.Px(30f, _scale);
        var w = Mathf.Min(_width, ParchmentUi.ButtonWidth(label, _scale, icon) + ParchmentUi.Px(12f, _scale));
        var r = new Rect(_width - w, _y, w, h);
        if (gold && enabled) ParchmentUi.Box(ParchmentUi.Grow(r, ParchmentUi.Px(2f, _scale)), ParchmentPalette.Highlight, ParchmentPalette.Highlight, 0f, ParchmentUi.Px(4f, _scale));
        var old = GUI.enabled; GUI.enabled = old && enabled;
        var pressed = ParchmentUi.Button(r, label, _scale, icon);
        GUI.enabled = old;
        _y += h + ParchmentUi.Px(10f, _scale);
        return pressed;
    }

    /// <summary>
    /// Draws a stat row, then a 6-pixel bar under it: the rule color shows the full width and the
    /// heading color shows the clamped fill.
    /// </summary>
    public void DrawProgress(string label, float fill01, string rightText)
    {
        DrawStat(label, rightText);
        var h = ParchmentUi.Px(6f, _scale);
        ParchmentUi.Fill(new Rect(0f, _y, _width, h), ParchmentPalette.Rule);
        ParchmentUi.Fill(new Rect(0f, _y, _width * Mathf.Clamp01(fill01), h), ParchmentPalette.Heading);
        _y += h + ParchmentUi.Px(10f, _scale);
    }
    /// <summary>
    /// A required value of zero or less shows a full bar; the value column stays empty.
    /// </summary>
    public void DrawRequirement(string label, float current, float required) => DrawProgress(label, required > 0f ? current / required : 1f, string.Empty);

    /// <summary>
    /// The value is multiplied by the scale before it is added to the cursor.
    /// </summary>
    public void DrawSpace(float pixels) => _y += pixels * _scale;

    /// <summary>
    /// Plain journal buttons get the contract icon.
    /// </summary>
    public bool DrawButton(string label, bool enabled)
    {
        return DrawIconButton(label, enabled, CommonUiIcon.Contract);
    }

    internal static bool Action(IJournalContext context, string label, bool enabled, CommonUiIcon icon)
    {
        if (context is not GuildBoardDetailContext guild) return context.DrawButton(label, enabled);
        return guild.DrawIconButton(label, enabled, icon);
    }

    /// <summary>
    /// A full-width button 26 pixels tall. It is enabled only if both the caller and the current
    /// GUI state allow it, and the previous GUI state is restored afterward.
    /// </summary>
    bool DrawIconButton(string label, bool enabled, CommonUiIcon icon)
    {
        var h = ParchmentUi.Px(26f, _scale);
        var old = GUI.enabled;
        GUI.enabled = old && enabled;
        var pressed = ParchmentUi.Button(new Rect(0f, _y, _width, h), label, _scale, icon);
        GUI.enabled = old;
        _y += h + ParchmentUi.Px(8f, _scale);
        return pressed;
    }
    
    /// <summary>
    /// These are static, so every instance shares one label cache and one revision check.
    /// </summary>
    static int _labelsRevision = -1;
    static string? _objectiveLabel, _rewardLabel, _goldUnit;
}
