/*
 * Spear echo strikes always use three pulses, whatever the definition or rank. Each strike's
 * damage is scaled by AttackEchoRules.DamageShare for the pulse count. Strikes aim along the full
 * look direction, including vertical, and fall back to the execution's forward when the look
 * vector is near zero.
 */
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears {
    internal sealed class SpearResonanceForm:EchoForm {
        internal SpearResonanceForm():base(true) {}
        internal override int StrikePulses(WeaponArtDefinition d,int rank)=>3;
        internal override void BeforeStrike(WeaponArtExecution e) {
            e.Damage.Modify(AttackEchoRules.DamageShare(e.Pulses));
        }

        protected override Vector3 Aim(WeaponArtExecution e) {
            Vector3 look=e.Player.GetLookDir();
            return look.sqrMagnitude>0.0001f?look.normalized:e.Forward;
        }
    }
}
