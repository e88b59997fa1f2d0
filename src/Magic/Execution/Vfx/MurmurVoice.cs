/*
 * Voice choice for murmur effects: Auto at 0, then Male, Female and Off.
 */
namespace PRIRONOR.Magic.Execution.Vfx
{
    internal enum MurmurVoice
    {
        Auto,
        Male,
        Female,
        Off
    }
}
