/*
 * Courier purchase account: a receive check, paying an amount, a delivery attempt and a refund of
 * an amount.
 */
namespace PRIRONOR.Guild.Mail
{
    internal interface IGuildCourierPurchaseAccount
    {
        bool CanReceive { get; }
        bool TryPay(int amount);
        bool TryDeliver();
        void Refund(int amount);
    }
}
