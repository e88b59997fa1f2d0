/*
 * Rules that shape NPC perception: hostility and target rules change the caller's value through
 * ref parameters, and a sight rule reports whether it blocks a target.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
	public interface INpcHostilityRule
	{
		void Adjust(Character a, Character b, ref bool enemy);
	}

	public interface INpcTargetRule
	{
		void Filter(BaseAI ai, ref Character candidate);
	}

	public interface INpcSightRule
	{
		bool Blocks(BaseAI ai, Character target);
	}

	internal enum NpcTargetRequestKind
	{
		None,
		Set,
		Clear,
		ClearIf
	}
}
