using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Equipment;
using PRIRONOR.ArmorMk.Runtime;
using PRIRONOR.Foundation.Public.Armor;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Kernel
{
    /// <summary>
    /// Shows the local armor session to the HUD and Touki (MkRegistry.Current); with no session
    /// everything reads as unworn and the commands do nothing.
    /// </summary>
    internal sealed class MkResourceAdapter : IMkResource
    {
        private static ArmorMkSession Session => ArmorMkPlugin.Current?.Session;

        public bool IsWearingArmor => Session?.Variant != null;
        public float IntegrityCurrent => Session?.Integrity.Current ?? 0f;
        public float IntegrityMax => Session?.Integrity.Max ?? 0f;
        public bool IsHoldingCannon => Session != null && MkEquipment.HoldsCannon(Session.Player);
        public float CannonHeatFraction => Session?.Cannon.Heat01 ?? 0f;
        public bool IsCannonOverheated => Session?.Cannon.IsOverheated ?? false;
        public bool IsPowered => Session?.Powered ?? false;
        /// <summary>The worn variant's prefab name (what Touki's simulated level reads), or null.</summary>
        public string VariantName => Session?.Variant?.Prefab;
        public bool IsStepAvailable => IsPowered && StepCooldownFraction <= 0f;
        /// <summary>Share of the 30 s cooldown still to run.</summary>
        public float StepCooldownFraction =>
            Session == null ? 0f : Mathf.Clamp01((Session.StepAvailableAt - Time.time) / 30f);
        public void ExecuteStep() { Session?.Step(); }
        public string StepKeyLabel => ArmorMkConfig.StepKey.Value.ToString();
        public bool IsAutomaticEjectionActive => Session?.AutomaticEjection ?? false;
        public void ToggleAutomaticEjection() { Session?.ToggleEjection(); }
        public void ExecuteManualEjection() { Session?.Eject(true); }
        public string EjectionKeyLabel => ArmorMkConfig.EjectKey.Value.ToString();
    }
}
