/*
 * NPC leisure activities, None at 0 through Drink at 20, and a flag for reacting to player emotes.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
	public enum NpcLeisureActivity
	{
		None,
		Watch,
		Stroll,
		Patrol,
		SitGround,
		Seat,
		Fire,
		Rest,
		Sleep,
		Gesture,
		Chat,
		Solo,
		Work,
		Fish,
		Gather,
		Play,
		Chop,
		Trade,
		Sit,
		Eat,
		Drink
	}

	public interface INpcEmoteReactions
	{
		bool CanReactToPlayerEmotes { get; }
	}
}
