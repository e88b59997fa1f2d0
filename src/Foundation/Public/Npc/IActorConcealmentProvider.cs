/*
 * Concealment contract: check whether an actor is hidden, or reveal that actor.
 */
namespace PRIRONOR.Foundation.Public.Npc
{
    public interface IActorConcealmentProvider
    {
        bool IsHidden(Character actor);
        void Reveal(Character actor);
    }
}
