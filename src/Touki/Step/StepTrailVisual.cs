/*
 * Every 0.1 s while enabled, asks StepController to draw a trail for the player on this object.
 */
using UnityEngine;

namespace PRIRONOR.Touki.Step
{
    internal sealed class StepTrailVisual : MonoBehaviour
    {
        private Player _player;
        private void Awake() { _player = GetComponent<Player>(); }
        private void OnEnable() { InvokeRepeating(nameof(Draw), 0.10F, 0.10F); }
        private void Draw() { StepController.DrawTrail(_player); }
        private void OnDisable() { CancelInvoke(); }
    }
}
