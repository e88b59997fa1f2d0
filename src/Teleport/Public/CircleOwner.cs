/*
 * Circle owners; World equals Free, and Player and Neutral equal Built.
 */
namespace PRIRONOR.Teleport.Public
{
    public enum CircleOwner
    {
        Built = 0,
        Free = 1,
        Guild = 2,
        World = Free,
        Player = Built,
        Neutral = Built
    }
}
