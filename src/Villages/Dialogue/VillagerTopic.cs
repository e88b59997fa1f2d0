using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Villages.Dialogue.I18n;
namespace PRIRONOR.Villages.Dialogue
{
    /// <summary>
    /// Conversation topics a villager can speak on.
    /// </summary>
    internal enum VillagerTopic
    {
        Greeting,
        Work,
        News
    }
}
