using System;

namespace PRIRONOR.Magic.Definitions;

/// <summary>Hold-to-charge rules: a held cast gains charge over time, power rises along
/// a curve rather than one straight line, and the mana schedule stays linear with no
/// refund.</summary>
public static class MagicChargeRules
{
    /// <summary>Hold-to-charge, measured from the first instant of the hold. Releasing
    /// before then is an ordinary cast, with no cost change.</summary>
    public const float HoldToChannel = 0.25f;

    /// <summary>Charge gained per second after the 0.25 s hold window.</summary>
    public const float Speed = 0.4f;
    public const float ManaPerCharge = 6f;
    public const float PowerExponent = 1.25f;

    public const float HoldCostPerSecond = 0.25f;
    public const float HoldMaxSeconds = 6f;

    /// <summary>Maximum charge by school rank.</summary>
    public static float MaxCharge(int schoolRank) =>
        2f + 0.5f * Clamp(schoolRank, 0, 6);

    /// <summary>Fireball gains three metres of effective detonation radius per second
    /// of charging.</summary>
    public const float FireballRadiusPerSecond = 3f;
    public const float FireballMaximumRadius = 25f;

    public static float Target(float heldSeconds, int schoolRank) =>
        Math.Min(MaxCharge(schoolRank),
            1f + Math.Max(0f, heldSeconds - HoldToChannel) * Speed);

    public static float PowerOfCharge(float charge)
    {
        // At charge 1 or below, power is the base 1x.
        if (charge <= 1f) return 1f;
        // Example: charge 2 gives 2^1.25 ≈ 2.38x.
        float curved = (float)Math.Pow(charge, PowerExponent);
        if (charge <= 2f) return curved;

        // Above charge 2 an area portion adds +1.2x linear and +1x squared.
        float portion = (charge - 2f) / 3f;
        float bonus = 1f + 1.2f * portion + 1f * portion * portion;
        return curved * bonus;
    }

    /// <summary>
    /// Each charge step beyond the first costs six times the spell cost, less what is already paid,
    /// and is never negative.
    /// </summary>
    public static float ManaOwed(float target, float spellCost, float alreadyPaid) =>
        Math.Max(0f, (target - 1f) * spellCost * ManaPerCharge - alreadyPaid);

    /// <summary>
    /// Inverse of Target: charge 2 takes 0.25 + 1 / 0.4 = 2.75 s.
    /// </summary>
    public static float ChargeSeconds(float charge) =>
        HoldToChannel + Math.Max(0f, charge - 1f) / Speed;

    /// <summary>A charged cast is a mana investment up front, with no refund: the
    /// excess owed at the linear 6x spell-cost rate.</summary>
    public static float Investment(float charge, float cost) => ManaOwed(charge, cost, 0f);

    /// <summary>A charged cast's total floor: the base cast plus the investment.</summary>
    public static float MinimumTotalCost(float charge, float cost) =>
        cost + Investment(charge, cost);

    public static float HoldManaPerSecond(float cost) => cost * HoldCostPerSecond;

    /// <summary>The area grows with the square root of the charge, slower than the
    /// potency does.</summary>
    public static float AreaScale(float charge) =>
        (float)(Math.Sqrt(charge) * (charge > 2f ? 1f + 0.15f * ((charge - 2f) / 3f) : 1f));

    /// <summary>
    /// Inverse of ManaOwed; the 0.01 floor keeps a free spell from dividing by zero.
    /// </summary>
    public static float ChargeFromPaid(float paid, float spellCost) =>
        1f + paid / Math.Max(spellCost * ManaPerCharge, 0.01f);

    /// <summary>0..1, how far the charge has climbed within the school's range.</summary>
    public static float Heat(float charge, int schoolRank)
    {
        float max = MaxCharge(schoolRank);
        // Example: rank 2 gives max 3, so charge 2 has heat 0.5.
        return max <= 1f ? 0f : Clamp01((charge - 1f) / (max - 1f));
    }

    /// <summary>Fireball grows with the charge but stays bounded: at most +43%.</summary>
    public static float FireballChargeBonus(float charge) =>
        1f + 0.43f * Clamp01((charge - 1f) / 4f);

    /// <summary>Fire spreads its bonus across the area the blast burns, up to 6 metres.</summary>
    public static float FireChargeAoe(float charge) =>
        charge <= 1.2f ? 0f : Math.Min(6f, (charge - 1f) * 2.5f);

    /// <summary>Effective radius of the striking area: three metres per second of
    /// charge up to the maximum, with a 2.5 m floor for a saint.</summary>
    public static float FireballRadius(float charge, bool saint)
    {
        // A NaN charge is read as no charge.
        if (float.IsNaN(charge)) charge = 1f;
        float clamped = Math.Max(1f, Math.Min(5f, charge));
        float seconds = (clamped - 1f) / Speed;
        // Charge at or below 1.2 gives no growth; charge 5 gives 10 s * 3 = 30 m, capped at 25 m.
        float grown = clamped > 1.2f
            ? Math.Min(FireballMaximumRadius, seconds * FireballRadiusPerSecond) : 0f;
        return Math.Max(saint ? 2.5f : 0f, grown);
    }

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
}
