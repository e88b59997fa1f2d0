/*
 * Touki contract: awakening and mantle state, a charge with its maximum, a refill returning a
 * float, a mantle toggle, and a step with its own cooldown fraction, visibility and readiness;
 * appearance adds mastery and icon ids.
 */
namespace PRIRONOR.Foundation.Public.Resources
{
    public interface IToukiResource
    {
        bool IsAwakened { get; }
        bool IsMantleActive { get; }
        float CurrentCharge { get; }
        float MaxCharge { get; }

        float RefillCharge(float amount);
        void ToggleMantle();

        void ExecuteStep();

        float StepCooldownFraction { get; }
        float MantleCooldownFraction { get; }
        bool IsStepVisible { get; }
        bool CanExecuteStep { get; }
    }

    public interface IToukiAppearance
    {
        bool IsMastered { get; }
        string StepIconId { get; }
        string MantleIconId { get; }
    }
}
