/*
 * A bank movement stores a day, its kind and an integer amount; each kind has an explicit numeric
 * value.
 */
using BepInEx;

namespace PRIRONOR.Trade.Bank
{
    public enum BankMovementKind
    {
        Deposit = 0,
        Withdraw = 1,
        Borrow = 2,
        Repay = 3,
        Custody = 4,
        Credit = 5
    }

    public struct BankMovement
    {
        public long Day;
        public BankMovementKind Kind;
        public int Amount;
    }
}
