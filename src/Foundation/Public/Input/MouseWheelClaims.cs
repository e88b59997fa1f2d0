namespace PRIRONOR.Foundation.Public.Input;

using System;
using System.Collections.Generic;

/// <summary>
/// Who has the scroll wheel right now, ranked by priority. A reader checks whether an
/// active claim outranks its own before reacting to the wheel, so one scroll tick
/// changes one value.
/// </summary>
public static class MouseWheelClaims
{
  /// <summary>
  /// A higher number outranks a lower one. A reader at 50 yields while an active 100 claim holds
  /// the wheel.
  /// </summary>
  public const int ModifierNavigation = 50;
  public const int RadialMenu = 100;

  private static readonly List<Claim> Claims = new(4);

  /// <summary>
  /// Stake a claim. The returned scope releases it when disposed. Priority is
  /// evaluated against other active claims.
  /// </summary>
  public static IDisposable Register(int priority, Func<bool> active)
  {
    if (active == null)
      throw new ArgumentNullException(nameof(active));
    // Duplicate registrations are kept as separate claims, and each scope removes only its own.
    var result = new Claim(priority, active);
    Claims.Add(result);
    return result;
  }

  /// <summary>True when an active claim outranks <paramref name="priority"/>. Reads, never allocates.</summary>
  public static bool IsClaimedAbove(int priority)
  {
    for (int i = 0; i < Claims.Count; i++)
      if (Claims[i].Priority > priority && Claims[i].Active())
        return true;
    return false;
  }

  private sealed class Claim : IDisposable
  {
    internal readonly int Priority;
    internal readonly Func<bool> Active;

    internal Claim(int priority, Func<bool> active)
    {
      Priority = priority;
      Active = active;
    }

    /// <summary>
    /// Removal is by reference, so disposing twice is harmless.
    /// </summary>
    public void Dispose() => Claims.Remove(this);
  }
}
