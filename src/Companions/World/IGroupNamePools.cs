/*
 * Name pool contract exposing three string arrays named Heads, Tails and Whole.
 */
namespace PRIRONOR.Companions.World
{
    internal interface IGroupNamePools
    {
        string[] Heads { get; }
        string[] Tails { get; }
        string[] Whole { get; }
    }
}
