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
		Gather
	}

	public interface INpcEmoteReactions
	{
		bool CanReactToPlayerEmotes { get; }
	}
}
