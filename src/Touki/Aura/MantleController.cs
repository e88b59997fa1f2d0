/*
 * Per-player component that adds the visual effect components on clients with a GUI and, for the
 * living local player, turns moving under a heavy load into training effort. Awake caches the
 * Player and adds ToukiHeatHaze and StepLinesEffect only if they are not already present. Update
 * then drives TickCarryEffort every frame, which gathers frame time and judges the load once per
 * second.
 */
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.Aura
{
    public sealed class MantleController : MonoBehaviour
    {
        private Player _player;
        private float _carrySeconds;

        private void Awake()
        {
            _player = GetComponent<Player>();
            // A headless instance keeps the cached Player but gets no visual components.
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;

            if (GetComponent<ToukiHeatHaze>() == null)
                gameObject.AddComponent<ToukiHeatHaze>();
            if (GetComponent<PRIRONOR.Touki.Step.StepLinesEffect>() == null)
                gameObject.AddComponent<PRIRONOR.Touki.Step.StepLinesEffect>();
        }

        private void Update()
        {
            // Only the local, living player is counted; remote copies of Player carry this
            // component too but do nothing here.
            if (_player == null || _player != Player.m_localPlayer || _player.IsDead()) return;
            TickCarryEffort();
        }

        // Heavy carrying counts as training effort, added once a second.
        private void TickCarryEffort()
        {
            _carrySeconds += Time.deltaTime;
            if (_carrySeconds < 1f) return;
            var elapsed = _carrySeconds;
            // The timer resets before the checks, so a second spent idle or lightly loaded is
            // simply discarded rather than carried over.
            _carrySeconds = 0f;

            var inventory = _player.GetInventory();
            // A squared speed under 0.25 means moving slower than 0.5 units per second, which
            // counts as standing still; being airborne or lacking an inventory also skips the
            // award.
            if (inventory == null || !_player.IsOnGround() ||
                _player.GetVelocity().sqrMagnitude < 0.25f ||
                !Progression.ToukiArtRules.IsHeavyLoad(inventory.GetTotalWeight(), _player.GetMaxCarryWeight()))
                return;

            // The award is 2 per second of gathered time, for example 1.02 s of accumulated frames
            // gives 2.04.
            Progression.ToukiTrainingEffort.Add(_player,
                2f * elapsed,
                Progression.ToukiEffortSource.Carry);
        }
    }
}
