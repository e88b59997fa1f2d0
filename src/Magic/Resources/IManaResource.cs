/*
 * Mana pool contract: current, maximum and base maximum mana, a transactional-payment flag, and
 * calls to set the maximum (fill defaults to false), tick, try to consume a cost, restore and
 * reset.
 */
namespace PRIRONOR.Magic.Resources
{
    public interface IManaResource
    {
        float CurrentMana { get; }
        float MaxMana { get; }
        float BaseMaximumMana { get; }
        bool IsTransactionalPayment { get; }

        void SetMaxMana(float newMax, bool fill = false);
        void Tick(float deltaTime);
        bool TryConsume(float cost);
        void Restore(float amount);
        void Reset(float maxMana);
    }
}
