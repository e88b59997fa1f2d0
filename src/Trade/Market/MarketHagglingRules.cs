using System;

namespace PRIRONOR.Trade.Market;

/// <summary>What the merchant says to an ask: the outcome and the unit price it would pay.</summary>
internal readonly struct HaggleEvaluation
{
    public HaggleOutcome Outcome { get; }
    public int AgreedPrice { get; }

    public HaggleEvaluation(HaggleOutcome outcome, int agreedPrice)
    {
        Outcome = outcome;
        AgreedPrice = agreedPrice;
    }
}

/// <summary>
/// Haggling over a sale. The merchant concedes a share of the gap between its offer and the ask:
/// 40 percent plus 60 percent of the trust level (0..1), less 25 percent per failed attempt, plus
/// up to 20 percent of luck (seed -1..1). A full share accepts the ask, a share worth at least a
/// coin is a counter offer, anything less is a refusal at the offer.
/// </summary>
internal static class MarketHagglingRules
{
    public static HaggleEvaluation Evaluate(int offer, int ask, float trustLevel, int failedAttempts, float randomSeed)
    {
        if (offer <= 0 || ask <= offer)
            return new HaggleEvaluation(HaggleOutcome.Rejected, Math.Max(0, offer));
        var share = 0.4 + 0.6 * Math.Max(0f, Math.Min(1f, trustLevel))
            - 0.25 * Math.Max(0, failedAttempts) + 0.2 * Math.Max(-1f, Math.Min(1f, randomSeed));
        if (share >= 1.0)
            return new HaggleEvaluation(HaggleOutcome.Accepted, ask);
        // Example: offer 50, ask 58, no trust: 40 percent of 8 is 3, so the merchant counters 53.
        var gain = (int)Math.Floor((ask - offer) * share);
        return gain >= 1
            ? new HaggleEvaluation(HaggleOutcome.CounterOffer, offer + gain)
            : new HaggleEvaluation(HaggleOutcome.Rejected, offer);
    }

    /// <summary>
    /// The per-unit bonus the sale tab's one haggle wins at this offer and trust: the window asks 15
    /// percent over the offer (at least one coin), with trust out of five and no luck. The server
    /// allows a sale total that carries this bonus.
    /// </summary>
    public static int Bonus(int offer, int trust)
    {
        var ask = Math.Max(offer + 1, (int)Math.Round(offer * 1.15f));
        var evaluation = Evaluate(offer, ask, trust / 5f, 0, 0f);
        return evaluation.Outcome == HaggleOutcome.Rejected ? 0 : evaluation.AgreedPrice - offer;
    }
}
