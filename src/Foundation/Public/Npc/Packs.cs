/*
 * Companion contracts: recruitment prepares a companion with base stage and leash, tries
 * recruiting under a player leader with an out reason, guards and receives items; others release
 * by leader id and flag required wages.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
	public interface ICompanionRecruitmentProvider
	{
		void Prepare(Character companion, int baseStage, float leash);
		bool TryRecruit(Character companion, Player leader, int baseStage, float leash, out string reason);
		bool Guard(Character companion, Player leader);
		bool ReceiveItem(Character companion, Player giver, ItemDrop.ItemData item);
	}

	public interface ICompanionRelease
	{
		bool Release(Character character, long leaderId);
	}

	public interface ICompanionServiceTerms
	{
		bool RequiresWages { get; }
	}
}
