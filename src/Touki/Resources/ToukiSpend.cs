using PRIRONOR.Touki.Progression;

namespace PRIRONOR.Touki.Resources
{
    /// <summary>
    /// PaidAndEmptied means the spend succeeded; callers still apply the effect.
    /// </summary>
    public enum ToukiSpend
    {
        /// <summary>
        /// Refused, nothing was charged.
        /// </summary>
        Refused,
        /// <summary>
        /// Paid, the mantle still has charge.
        /// </summary>
        Paid,
        /// <summary>
        /// Paid, and that was that charge; the body is left emptied.
        /// </summary>
        PaidAndEmptied
    }

    /// <summary>
    /// How a warcry is paid.
    /// </summary>
    public enum WarcryPayment
    {
        None,
        Touki,
        Charge
    }
}
