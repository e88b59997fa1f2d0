/*
 * Holds immutable data for a journal progress card and its bars. DrawTrackCard hands the card to a
 * context that implements IJournalTrackCardContext. Otherwise it draws the card with plain context
 * calls: a subtitle, one progress row per bar, the next step as a paragraph, then an optional
 * button.
 */
namespace PRIRONOR.Foundation.Public.Journal;

using System.Collections.Generic;

public sealed class JournalTrackBar
{
  public readonly string Label;
  public readonly string RightText;
  /// <summary>
  /// Passed unchanged to DrawProgress; nothing here clamps it.
  /// </summary>
  public readonly float Fill;
  public readonly bool Faded;
  public JournalTrackBar(string label, float fill, string rightText, bool faded = false)
  { Label = label; Fill = fill; RightText = rightText; Faded = faded; }
}

public sealed class JournalTrackCard
{
  public readonly string IconId;
  public readonly string SecondIconId;
  public readonly string Title;
  public readonly string Seal;
  public readonly string NextStep;
  public readonly string ActionLabel;
  /// <summary>
  /// May be null, in which case the fallback draws no progress rows.
  /// </summary>
  public readonly IReadOnlyList<JournalTrackBar> Bars;
  public readonly bool Highlight;
  public JournalTrackCard(string iconId, string title, string seal, IReadOnlyList<JournalTrackBar> bars, string nextStep, string actionLabel = null, string secondIconId = null, bool highlight = false)
  { IconId = iconId; SecondIconId = secondIconId; Title = title; Seal = seal; Bars = bars; NextStep = nextStep; ActionLabel = actionLabel; Highlight = highlight; }
}

public static class JournalTrackCardExtensions
{
  // Returns true when the action button was clicked.
  public static bool DrawTrackCard(this IJournalContext context, JournalTrackCard card)
  {
    if (card == null)
      return false;
    if (context is IJournalTrackCardContext track)
      return track.DrawTrackCard(card);
    // A non-empty seal follows the title after a middle dot: title "A" with seal "B" gives "A ·
    // B".
    context.DrawSubtitle(string.IsNullOrEmpty(card.Seal) ? card.Title : card.Title + " · " + card.Seal);
    if (card.Bars != null)
      for (int index = 0; index < card.Bars.Count; ++index)
        context.DrawProgress(card.Bars[index].Label, card.Bars[index].Fill, card.Bars[index].RightText);
    if (!string.IsNullOrEmpty(card.NextStep))
      context.DrawParagraph(card.NextStep);
    // Without an action label, no button is drawn and the result is false.
    return !string.IsNullOrEmpty(card.ActionLabel) && context.DrawButton(card.ActionLabel, true);
  }
}
