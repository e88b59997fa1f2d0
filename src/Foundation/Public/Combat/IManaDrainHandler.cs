/*
 * Mana drain contract taking a target and a fraction and returning a float.
 */
namespace PRIRONOR.Foundation.Public.Combat
{
    public interface IManaDrainHandler
    {
        float Drain(Character target, float fraction);
    }
}
