namespace PRIRONOR.Creatures;

/// <summary>Pure veil rules kept independent of Valheim types.</summary>
internal static class KnifeVeilRules
{
    /// <summary>
    /// Two seconds from full opacity to none.
    /// </summary>
    internal const double FadeSeconds = 2.0;

    /// <summary>Whether the prefab is a Shadow Person.</summary>
    internal static bool IsShadow(string prefab) => string.Equals(prefab, "ShadowPerson", System.StringComparison.Ordinal);

    /// <summary>
    /// Matches the exact token with ordinal comparison, so other casing does not count.
    /// </summary>
    internal static bool IsShadowToken(string token) => string.Equals(token, "$enemy_shadowperson", System.StringComparison.Ordinal);

    /// <summary>
    /// Hostility is ignored between an allied human and a shadow, in either order.
    /// </summary>
    internal static bool IgnoreNpcHostility(bool firstAlliedNpc, string firstToken, bool secondAlliedNpc, string secondToken)
        => firstAlliedNpc && IsShadowToken(secondToken) || secondAlliedNpc && IsShadowToken(firstToken);

    /// <summary>Smooth linear disappearance; non-finite or expired times are fully transparent.</summary>
    internal static float Opacity(double now, double ends)
    {
        if (double.IsNaN(now) || double.IsNaN(ends) || double.IsInfinity(now) || double.IsInfinity(ends)) return 0f;
        // With one second left, 1.0 / 2.0 gives 0.5; past the end it clamps to 0 and at more than
        // two seconds out it clamps to 1.
        return (float)System.Math.Max(0.0, System.Math.Min(1.0, (ends - now) / FadeSeconds));
    }
}
