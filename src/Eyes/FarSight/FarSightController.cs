/*
 * Drives zoom for the local player each frame. Update zooms while the hotkey is held with input
 * free, or while a bow or crossbow is drawn; it charges eitr and far-sight durability every zoomed
 * frame and eases CurrentZoom toward a target that divides the camera FOV. While zoomed,
 * LateUpdate raycasts from the camera ten times a second to build a distance label, which OnGUI
 * draws below the screen centre. The static IsZooming, CurrentZoom and IsBowAiming let other code
 * read the state; ResetZoom puts back the base FOV when the eye is unusable or the component goes
 * away.
 */
using System;
using PRIRONOR.Eyes.Durability;
using PRIRONOR.Eyes.Items;
using PRIRONOR.Eyes.Localization;
using PRIRONOR.Foundation.Public.Input;
using UnityEngine;

namespace PRIRONOR.Eyes.FarSight
{
    public sealed class FarSightController : MonoBehaviour
    {
        private KeyCode _zoomKey = KeyCode.V;
        private float _targetZoom = 1f;
        /// <summary>
        /// -1 marks "not captured yet": the first FOV read once a camera exists is kept as the
        /// unzoomed base and is not read again.
        /// </summary>
        private float _baseFov = -1f;
        private Camera _camera;
        /// <summary>
        /// Set when eitr runs out during hotkey zoom, and it keeps hotkey zoom off until the key is
        /// released, even if eitr refills meanwhile.
        /// </summary>
        private bool _forceCancel;

        private string _rangefinderText;
        private float _nextRangefinderScan;
        private static int _scanMask;
        /// <summary>
        /// Shared result buffer, so at most 32 hits are seen per cast.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        public static bool IsZooming { get; private set; }
        public static float CurrentZoom { get; private set; } = 1f;
        public static bool IsBowAiming { get; private set; }

        public void ConfigureKey(KeyCode key)
        {
            _zoomKey = key;
        }

        private void Update()
        {
            var player = Player.m_localPlayer;

            if (player == null || player.IsDead() || !EyeItems.IsOperational("MT_EyeFarSight"))
            {
                ResetZoom();

                return;
            }

            if (_camera == null && GameCamera.instance != null)
            {
                _camera = GameCamera.instance.GetComponent<Camera>();
            }

            if (_camera != null && _baseFov < 0f)
            {
                _baseFov = _camera.fieldOfView;
            }

            var isBowDrawing = IsDrawingBow(player);

            IsBowAiming = isBowDrawing;

            // A held key does not count while chat, a menu, the inventory, the map or a text
            // prompt has the input.
            var hotkeyHeld = Input.GetKey(_zoomKey) && CanUseInput();

            // releasing the hotkey resets the manual-use cancellation
            if (_forceCancel && !Input.GetKey(_zoomKey))
            {
                _forceCancel = false;
            }

            // Bow drawing zooms regardless of the hotkey and of _forceCancel.
            var shouldZoom = (hotkeyHeld && !_forceCancel) || isBowDrawing;

            if (shouldZoom)
            {
                // The cost is spread over frames: at 60 fps each frame costs 0.25 / 60, about
                // 0.0042 eitr.
                var manaCost = FarSightRules.ManaCostPerSecond * Time.deltaTime;

                if (player.GetEitr() < manaCost)
                {
                    // Only hotkey zoom gets cancelled and a message; bow-only zoom simply stops
                    // this frame and tries again on the next.
                    if (hotkeyHeld)
                    {
                        _forceCancel = true;

                        player.Message(MessageHud.MessageType.TopLeft, Tr.Get("no_mana_far_sight"));
                    }

                    shouldZoom = false;
                }
                else
                {
                    player.UseEitr(manaCost);
                    EyeItems.ConsumeDurability(
                        "MT_EyeFarSight",
                        EyeDurabilityRules.FarSightWearPerSecond * Time.deltaTime
                    );
                }
            }

            if (hotkeyHeld && shouldZoom)
            {
                if (!IsZooming)
                {
                    // Each new hotkey zoom starts at 4x, the minimum, rather than the level chosen
                    // by scrolling last time.
                    _targetZoom = 4f;
                }

                var scroll = MouseWheelClaims.IsClaimedAbove(0) ? 0f : Input.GetAxis("Mouse ScrollWheel");

                if (Math.Abs(scroll) > 0.01f)
                {
                    // Each scroll tick moves 1.5 in its direction, held between 4 and 12: 4 → 5.5
                    // → 7 … 11.5 → 12.
                    _targetZoom = FarSightRules.ClampZoom(
                        _targetZoom,
                        Math.Sign(scroll) * 1.5f
                    );
                }
            }

            IsZooming = shouldZoom;

            // Hotkey zoom takes priority, then bow zoom scaled by draw amount (half drawn gives 1
            // + 1.5 * 0.5 = 1.75x), else no zoom.
            var targetZoom = hotkeyHeld && shouldZoom
                ? _targetZoom
                : isBowDrawing && shouldZoom
                    ? FarSightRules.CalculateBowZoom(
                        player.GetAttackDrawPercentage(),
                        FarSightRules.DefaultBowZoom
                    )
                    : 1f;

            // Moves 60 zoom units per second: at 60 fps a change from 1x to 4x takes three frames.
            CurrentZoom = Mathf.MoveTowards(
                CurrentZoom,
                targetZoom,
                Time.deltaTime * 60f
            );

            if (_camera != null && _baseFov > 0f)
            {
                _camera.fieldOfView = FarSightRules.CalculateTargetFov(_baseFov, CurrentZoom);
            }
        }

        private void LateUpdate()
        {
            // Zoom within 1.05 of normal counts as unzoomed, so the label clears while easing
            // back.
            if (CurrentZoom <= 1.05f || _camera == null)
            {
                _rangefinderText = null;

                return;
            }

            if (Time.time < _nextRangefinderScan)
            {
                return;
            }

            // Scans at most ten times a second.
            _nextRangefinderScan = Time.time + 0.1f;

            var player = Player.m_localPlayer;

            if (player == null)
            {
                return;
            }

            if (_scanMask == 0)
            {
                // Built once and cached in a static field, with 0 meaning not built yet.
                _scanMask = LayerMask.GetMask(
                    "Default", "static_solid", "terrain", "piece", "character",
                    "character_net", "character_noenv", "hitbox"
                );
            }

            var ray = new Ray(_camera.transform.position, _camera.transform.forward);
            var count = Physics.RaycastNonAlloc(
                ray,
                Hits,
                600f,
                _scanMask,
                QueryTriggerInteraction.Ignore
            );

            var best = float.MaxValue;
            string name = null;

            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];

                // Hits come back unordered, so the loop keeps the nearest one and skips the local
                // player's own colliders.
                if (hit.distance >= best || hit.collider.GetComponentInParent<Player>() == player)
                {
                    continue;
                }

                best = hit.distance;

                var target = hit.collider.GetComponentInParent<Character>();
                // The name follows the nearest hit, so it becomes null again when the closest
                // thing is not a character.
                name = target != null ? Tr.Localize(target.m_name) : null;
            }

            // With no hits, best stays at float.MaxValue and the label clears; otherwise 123.6
            // becomes "124 m", prefixed by the name when there is one.
            if (best < 590f)
            {
                var rounded = Mathf.RoundToInt(best);
                _rangefinderText = (name != null ? name + " · " : "") + rounded + " m";
            }
            else
            {
                _rangefinderText = null;
            }
        }

        private void OnGUI()
        {
            // Turning off GUILayout skips the layout pass, since only GUI.Label with explicit
            // rects is used.
            useGUILayout = false;

            if (string.IsNullOrEmpty(_rangefinderText) || CurrentZoom <= 1.05f)
            {
                return;
            }

            var x = (Screen.width * 0.5f);
            var y = (Screen.height * 0.5f) + 40f;

            GUI.Label(new Rect(x - 100f, y, 200f, 30f), _rangefinderText);
        }

        private void ResetZoom()
        {
            IsZooming = false;
            IsBowAiming = false;
            CurrentZoom = 1f;

            if (_camera != null && _baseFov > 0f)
            {
                _camera.fieldOfView = _baseFov;
            }

            _rangefinderText = null;
        }

        private void OnDisable()
        {
            ResetZoom();
        }

        private void OnDestroy()
        {
            ResetZoom();
        }

        private static bool IsDrawingBow(Player player)
        {
            if (player == null)
            {
                return false;
            }

            var weapon = player.GetCurrentWeapon();

            if (weapon == null)
            {
                return false;
            }

            var skill = weapon.m_shared.m_skillType;

            // bows and crossbows share the same general zoom intent.
            return (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows) &&
                   player.IsDrawingBow();
        }

        private static bool CanUseInput()
        {
            var chat = Chat.instance;

            var chatBlocking = chat != null && chat.HasFocus();
            // Any one of these screens blocks the hotkey.
            var menusBlocking = Console.IsVisible() ||
                                Menu.IsVisible() ||
                                InventoryGui.IsVisible() ||
                                Minimap.IsOpen();
            var textInputBlocking = TextInput.IsVisible(); // sign, world text, etc.

            return !chatBlocking && !menusBlocking && !textInputBlocking;
        }
    }
}
