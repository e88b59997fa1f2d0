namespace PRIRONOR.SevenPowers.Public
{
    /// <summary>Identity of a public MT merchant stand presented by power rank.</summary>
    public enum PowersMerchantKind { Collector, Armorer }

    /// <summary>
    /// Replaceable boundary into Trade's single generic purchase authority.
    /// Power components supply rank gates and presentation; they do not implement
    /// cart semantics, payment checks or receipts.
    /// </summary>
    public interface IPowersCommerceBridge
    {
        /// <summary>
        /// Opens the canonical purchase for a physical merchant stand when both
        /// the adapter and scheme can load. False means the public menu must stay
        /// in spectacle-only fallback; no stock or payment branch is recorded here.
        /// </summary>
        bool TryOpen(Player player, PowersMerchantIdentity merchant);
    }
}
