using System;

namespace PRIRONOR.Teleport.Public
{
    /// <summary>
    /// Check CanCommit before Commit, so an invalid hold is released instead.
    /// </summary>
    public interface ITravelPaymentValidation
    {
        bool CanCommit { get; }
    }

    /// <summary>One receipt-bound safety hold. Dispose safely means release.</summary>
    public interface ITravelPayment : IDisposable
    {
        /// <summary>
        /// Binds this hold to the receipt id passed to TryReserve.
        /// </summary>
        string ReceiptId { get; }
        void Commit();
    }
}
