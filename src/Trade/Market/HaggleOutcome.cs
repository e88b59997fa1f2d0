/*
 * Three haggle results with fixed numbers; the default value is Accepted.
 */
namespace PRIRONOR.Trade.Market
{
    public enum HaggleOutcome
    {
        Accepted = 0,
        CounterOffer = 1,
        Rejected = 2
    }
}
