/*
 * Try-pattern providers: one gives an actor's leader id and following flag, the other a stealth
 * factor.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
	public interface IFollowerLinkProvider
	{
		bool TryGetLeader(Character actor, out long leader, out bool following);
	}

	public interface IFollowerStealthProvider
	{
		bool TryGetFactor(Character actor, out float factor);
	}
}
