/*
 * Holds a blueprint's id, display name and pieces. The constructor copies the pieces into a new
 * array behind a read-only wrapper, so later changes to the caller's list don't show through.
 */
using PRIRONOR.Foundation.Public.Construction;
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Construction;

public sealed class BlueprintDefinition {
  public string Id { get; }
  public string Name { get; }
  public IReadOnlyList<BlueprintPiece> Pieces { get; }

  public BlueprintDefinition(string id, string name, IReadOnlyList<BlueprintPiece> pieces) {
    Id = id ?? string.Empty;
    // A null name falls back to the id, which is already empty rather than null.
    Name = name ?? Id;
    if (pieces == null) {
      throw new ArgumentNullException(nameof(pieces));
    }
    var array = new BlueprintPiece[pieces.Count];
    for (int i = 0; i < array.Length; i++) {
      array[i] = pieces[i];
    }
    Pieces = Array.AsReadOnly(array);
  }
}
