/*
 * Gives the current world date and maps a world day number to a date.
 */
namespace PRIRONOR.Foundation.Public.World
{
    public interface IWorldCalendarService
    {
        WorldDate CurrentDate { get; }

        WorldDate GetDate(long worldDay);
    }
}
