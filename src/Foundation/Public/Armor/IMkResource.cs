/*
 * Read-only resource contract covering armor integrity, cannon heat and overheat, power, a variant
 * name, a step action with cooldown fraction and key label, and automatic or manual ejection
 * controls.
 */
namespace PRIRONOR.Foundation.Public.Armor
{
    public interface IMkResource
    {
        bool IsWearingArmor { get; }

        float IntegrityCurrent { get; }

        float IntegrityMax { get; }

        bool IsHoldingCannon { get; }

        float CannonHeatFraction { get; }

        bool IsCannonOverheated { get; }
        bool IsPowered { get; }
        string VariantName { get; }

        bool IsStepAvailable { get; }

        float StepCooldownFraction { get; }

        void ExecuteStep();

        string StepKeyLabel { get; }

        bool IsAutomaticEjectionActive { get; }

        void ToggleAutomaticEjection();

        void ExecuteManualEjection();

        string EjectionKeyLabel { get; }
    }
}
