namespace PRIRONOR.Foundation.Public.Journal;

using System.Collections.Generic;

// Facet of the journal context surface. Contexts without a power grid fall back to plain stat lines.
public static class JournalPowerGridExtensions
{
  /// <summary>
  /// A null list draws nothing at all. A grid-capable context gets the whole list, and any other
  /// context gets one stat line per card, showing its name and status.
  /// </summary>
  public static void DrawPowerGrid(this IJournalContext context, string pageKey, IReadOnlyList<JournalPowerCard> cards)
  {
    if (cards == null)
      return;
    if (context is IJournalPowerGridContext grid)
    {
      grid.DrawPowerGrid(pageKey, cards);
      return;
    }
    for (int index = 0; index < cards.Count; ++index)
      context.DrawStat(cards[index].Name, cards[index].Status);
  }

  /// <summary>
  /// Contexts without a power grid have no detail view, so this is a no-op for them.
  /// </summary>
  public static void DrawPowerDetail(this IJournalContext context, string pageKey)
  {
    if (context is IJournalPowerGridContext grid)
      grid.DrawPowerDetail(pageKey);
  }
}
