/*
 * Holds one immutable journal trait entry: an id, icon id, title, value, description and an
 * optional preview.
 */
namespace PRIRONOR.Foundation.Public.Journal;

public struct JournalTraitCard
{
  public readonly string Id;
  public readonly string IconId;
  public readonly string Title;
  public readonly string Value;
  public readonly string Description;
  public readonly string Preview;

  /// <summary>
  /// The five-argument form leaves Preview null.
  /// </summary>
  public JournalTraitCard(string id, string iconId, string title, string value, string description)
    : this(id, iconId, title, value, description, null)
  {
  }

  public JournalTraitCard(string id, string iconId, string title, string value, string description, string preview)
  {
    Id = id;
    IconId = iconId;
    Title = title;
    Value = value;
    Description = description;
    Preview = preview;
  }
}
