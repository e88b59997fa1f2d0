/*
 * Thirty-six shared UI icon values; the line grouping does not affect numbering, so Coins is 0 and
 * WeaponBow is 35.
 */
namespace PRIRONOR.Foundation.Public.Icons
{
    public enum CommonUiIcon
    {
        Coins, Contract, Experience,
        Backpack, Hire, Fight, Follow, Guard, Rest, Leave, Close,
        Calendar, Buy, Sell, Deposit, Withdraw, Borrow, Repay, Talk, Back,
        Mail, News, Location, Warning, Success, Rank, Trade, Bank,
        MagicFocus,
        WeaponSword, WeaponAxe, WeaponClub, WeaponKnife, WeaponSpear,
        WeaponPolearm, WeaponBow
    }
}
