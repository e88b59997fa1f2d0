using System.Collections.Generic;
using PRIRONOR.Eyes.Durability;
using PRIRONOR.Eyes.Items;
using PRIRONOR.Eyes.Localization;
using UnityEngine;

namespace PRIRONOR.Eyes.ThirdEye
{
    /// <summary>
    /// The eye worn on the forehead (it takes no eye slot): while it works, every enemy that hunts
    /// the player is marked with its name and distance.
    /// </summary>
    public sealed class ThirdEyeAttachment : MonoBehaviour
    {
        private readonly List<Character> _marked = new();
        private readonly List<Character> _previous = new();
        private float _nextScan;

        private void Update()
        {
            var player = Player.m_localPlayer;

            if (player == null || player.IsDead() || !IsOperational())
            {
                _marked.Clear();
                return;
            }

            // Wearing it costs a little every second, and each enemy that becomes marked a little
            // more.
            EyeItems.ConsumeDurability(EyeItems.Forehead, EyeDurabilityRules.ForeheadWearPerSecond * Time.deltaTime);

            if (Time.time < _nextScan)
            {
                return;
            }

            _nextScan = Time.time + 0.1f;
            _previous.Clear();
            _previous.AddRange(_marked);
            _marked.Clear();

            foreach (var character in Character.GetAllCharacters())
            {
                if (character == player || character.IsDead() || character.IsTamed())
                {
                    continue;
                }

                var baseAI = character.GetBaseAI();

                if (baseAI == null || !BaseAI.IsEnemy(character, player) || baseAI.GetTargetCreature() != player)
                {
                    continue;
                }

                _marked.Add(character);

                if (!_previous.Contains(character))
                {
                    EyeItems.ConsumeDurability(EyeItems.Forehead, EyeDurabilityRules.ForeheadWearPerMarkedEnemy);
                }
            }
        }

        // The forehead eye is not in the two-eye list, so IsOperational of EyeItems never sees it.
        private static bool IsOperational()
        {
            if (!EyeItems.IsForeheadEquipped)
            {
                return false;
            }

            var item = EyeItems.GetEquippedItem(EyeItems.Forehead);
            return item != null && EyeDurabilityRules.IsOperational(item.m_durability);
        }

        private void OnGUI()
        {
            useGUILayout = false;

            var player = Player.m_localPlayer;
            var camera = GameCamera.instance != null
                ? GameCamera.instance.GetComponent<Camera>()
                : null;

            if (_marked.Count == 0 || player == null || camera == null)
            {
                return;
            }

            for (var i = 0; i < _marked.Count; i++)
            {
                var target = _marked[i];

                if (target == null)
                {
                    continue;
                }

                // The mark sits above the head; a point behind the camera is not drawn.
                var screen = camera.WorldToScreenPoint(target.transform.position + (Vector3.up * 2.2f));

                if (screen.z < 0f)
                {
                    continue;
                }

                var distance = Mathf.RoundToInt(Vector3.Distance(player.transform.position, target.transform.position));
                GUI.Label(
                    new Rect(screen.x - 100f, Screen.height - screen.y - 24f, 200f, 22f),
                    Tr.Localize(target.m_name) + " · " + distance + " m"
                );
            }
        }
    }
}
