/*
 * Three villager conversation topics, with Greeting first and zero-valued.
 */
using PRIRONOR.Foundation.Public.Npc;
namespace PRIRONOR.Villages.Dialogue
{
    internal enum VillagerTopic
    {
        Greeting,
        Work,
        News
    }
}
