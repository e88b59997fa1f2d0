/*
 * NPC magic hooks keyed by spell id: a catalog gives mana cost; an executor says whether it
 * supports an id, then begins, casts on a target with a power, or cancels; levitation is attached,
 * queried and toggled per character.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
	public interface INpcSpellCatalogProvider
	{
		float ManaCost(string spellId);
	}

	public interface INpcSpellExecutionProvider
	{
		bool Supports(string spellId);
		bool Begin(Humanoid actor, string spellId, float duration);
		bool Cast(Humanoid actor, Character target, string spellId, float power);
		void Cancel(Humanoid actor);
	}

	public interface INpcLevitationProvider
	{
		bool IsLevitating(Character character);
		void Attach(Humanoid actor);
		void SetLevitating(Humanoid actor, bool active, bool moving);
	}
}
