/*
 * Three hire check states; Waiting is value zero and the default.
 */
namespace PRIRONOR.Companions.Hiring
{
    internal enum HireCheck
    {
        Waiting,
        Confirmed,
        Lost
    }
}
