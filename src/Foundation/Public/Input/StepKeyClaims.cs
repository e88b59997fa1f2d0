namespace PRIRONOR.Foundation.Public.Input;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The step keys are shared between features. A feature registers a claim that says
/// whether it is using the keys right now; <see cref="IsClaimed"/> tells whether anyone is.
/// </summary>
public static class StepKeyClaims {
  private static readonly List<Func<bool>> Claimants = new();

  private sealed class Registration : IDisposable {
    private Func<bool> _claim;

    /// <summary>
    /// The delegate is kept so that Dispose removes exactly the instance that was added.
    /// </summary>
    public Registration(Func<bool> claim) => _claim = claim;

    public void Dispose() {
      if (_claim == null)
        return;

      // If the same delegate was registered twice, this removes only its first occurrence in the
      // list.
      Claimants.Remove(_claim);
      // Clearing the field makes a second Dispose a no-op, so it cannot remove another
      // registration of the same delegate.
      _claim = null;
    }
  }

  /// <summary>
  /// Registers a claim. The delegate is evaluated each time <see cref="IsClaimed"/> is called,
  /// not at registration time. Dispose to unregister.
  /// </summary>
  public static IDisposable Register(Func<bool> claimsNow) {
    if (claimsNow == null)
      throw new ArgumentNullException(nameof(claimsNow));

    // The same delegate can be added more than once, and each registration needs its own Dispose.
    Claimants.Add(claimsNow);
    return new Registration(claimsNow);
  }

  /// <summary>
  /// True when any registered claimant currently claims the keys. A claimant that throws
  /// is logged and skipped.
  /// </summary>
  public static bool IsClaimed() {
    for (int i = 0; i < Claimants.Count; i++) {
      try {
        // The scan stops at the first true. Later claimants are not evaluated, and their errors
        // are not logged.
        if (Claimants[i]())
          return true;
      }
      catch (Exception exception) {
        Debug.LogWarning("[PRIRONOR.Foundation] Error evaluating step key claimant: " + exception.Message);
      }
    }
    return false;
  }
}
