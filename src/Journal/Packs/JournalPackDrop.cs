/*
 * Kinds of drop action on a journal pack: None, Assign, Swap or Remove.
 */
namespace PRIRONOR.Journal.Packs
{
	internal enum JournalPackDrop
	{
		None,
		Assign,
		Swap,
		Remove
	}
}
