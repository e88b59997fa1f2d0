/*
 * A technique provider attaches a disposable user to a Humanoid, which ticks against a target at a
 * rank, takes a seed and count in Learn, and cancels; extra interfaces cover own mana, resource
 * upkeep and school restriction.
 */
using System;

namespace PRIRONOR.Foundation.Public.Npc
{
	public interface INpcTechniqueProvider
	{
		INpcTechniqueUser Attach(Humanoid actor);
	}

	public interface INpcTechniqueUser : IDisposable
	{
		bool Tick(Character target, int rank, float dt);
		void Learn(int seed, int count);
		void Cancel();
	}

	public interface INpcTechniqueMana
	{
		void UseOwnMana(int rank);
	}

	public interface INpcTechniqueResources
	{
		void MaintainResources(int rank);
	}

	public interface INpcTechniqueSchoolUser
	{
		void Restrict(int schoolMask, float comboPace);
	}
}
