/*
 * Shows a floating info card for whatever the local player looks at. Every 0.1 s Update
 * sphere-casts from the camera, three times as far while far sight zooms, and picks the nearest
 * character, item drop or pickable not behind a solid obstacle. That candidate becomes the target
 * only after it has held for 0.3 s; ExtractData then fills the title and lines once, and OnGUI
 * draws them above the target while the card fades in. Durability drains every frame a target is
 * held.
 */
using HarmonyLib;
using System;
using PRIRONOR.Eyes.Items;
using PRIRONOR.Eyes.FarSight;
using PRIRONOR.Eyes.Localization;
using PRIRONOR.Foundation.Public.Input;
using UnityEngine;

namespace PRIRONOR.Eyes.Identification
{
    public sealed class IdentificationController : MonoBehaviour
    {
        // deteção de criatura/NPC, item e coleta aproximadas por raio físico,
        // consumindo durabilidade contínua e com transição visual suave.
        private Component _target;
        /// <summary>
        /// Result of the latest scan, with _candidateSince the time it took that value, used for
        /// the focus delay.
        /// </summary>
        private Component _candidate;
        private float _candidateSince;
        private float _nextScan;
        private float _targetAlpha;
        /// <summary>
        /// Text filled by ExtractData when the target changes; it does not refresh while the same
        /// target stays.
        /// </summary>
        private string[] _dataLines = Array.Empty<string>();
        private string _targetTitle = string.Empty;

        private static int _scanMask;
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        private void Update()
        {
            var player = Player.m_localPlayer;

            if (player == null || player.IsDead() || !EyeItems.IsOperational("MT_EyeIdentification"))
            {
                // Clears the card but leaves the scan timer, so scanning resumes on its normal
                // schedule.
                _target = _candidate = null;
                _targetAlpha = 0f;
                return;
            }

            if (_target != null)
            {
                // Drains 0.3 per second while any target is held, also on frames without a scan.
                EyeItems.ConsumeDurability(
                    "MT_EyeIdentification",
                    0.3f * Time.deltaTime
                );

                // Fades in over FadeDuration: at 60 fps each frame adds (1/60) / 0.2 ≈ 0.083, so
                // the card is fully visible after 12 frames.
                _targetAlpha = Mathf.MoveTowards(
                    _targetAlpha,
                    1f,
                    Time.deltaTime / IdentificationRules.FadeDuration
                );
            }

            if (Time.time < _nextScan)
            {
                return;
            }

            _nextScan = Time.time + 0.1f;

            var candidate = ScanPointed(player);

            // Any change, including to null, restarts the focus timer.
            if (candidate != _candidate)
            {
                _candidate = candidate;
                _candidateSince = Time.time;
            }

            if (_candidate != null &&
                Time.time - _candidateSince >= IdentificationRules.FocusDelaySeconds)
            {
                if (_target != _candidate)
                {
                    _target = _candidate;
                    // Alpha restarts at 0 so each new card fades in from nothing.
                    _targetAlpha = 0f;

                    ExtractData(_target);
                }
            }
            else if (_candidate != _target)
            {
                // Looking away, or at something new, clears the current card at once, while the
                // new one still waits out its focus delay.
                _target = null;
            }
        }

        private static Component ScanPointed(Player player)
        {
            var camera = GameCamera.instance != null
                ? GameCamera.instance.GetComponent<Camera>()
                : null;

            if (camera == null)
            {
                return null;
            }

            if (_scanMask == 0)
            {
                _scanMask = LayerMask.GetMask(
                    "character", "character_net", "character_ghost",
                    "character_noenv", "hitbox", "Default",
                    "static_solid", "terrain", "piece", "item"
                );
            }

            // 60 m normally, 180 m while far sight zooms.
            var distance = IdentificationRules.CalculateScanDistance(FarSightController.IsZooming);
            // A 0.25 m sphere makes small or moving targets easier to hit than a thin ray would;
            // at most 32 hits, unordered.
            var count = Physics.SphereCastNonAlloc(
                camera.transform.position,
                0.25f,
                camera.transform.forward,
                Hits,
                distance,
                _scanMask
            );

            Component bestTarget = null;
            var bestDistance = float.MaxValue;
            var obstaclesDistance = float.MaxValue;

            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];
                // Character is checked first, so a creature wins over an item or pickable found in
                // the same parent chain.
                Component candidate = hit.collider.GetComponentInParent<Character>();

                // The player is also a Character, so the local player's own colliders are skipped.
                if (candidate == player)
                {
                    continue;
                }

                if (candidate == null)
                {
                    candidate = hit.collider.GetComponentInParent<ItemDrop>();
                }

                if (candidate == null)
                {
                    candidate = hit.collider.GetComponentInParent<Pickable>();
                }

                if (candidate == null)
                {
                    // Only solid colliders count as obstacles; trigger volumes never hide a
                    // target.
                    if (!hit.collider.isTrigger)
                    {
                        obstaclesDistance = Mathf.Min(obstaclesDistance, hit.distance);
                    }

                    continue;
                }

                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    bestTarget = candidate;
                }
            }

            // The nearest target is returned only if it is closer than the nearest obstacle: an
            // item at 12 m behind a wall at 8 m gives null.
            return bestDistance < obstaclesDistance ? bestTarget : null;
        }

        private void ExtractData(Component target)
        {
            if (target is Character character)
            {
                // One star per level above 1: level 1 shows none, level 3 shows two.
                var extraLevels = character.GetLevel() - 1;
                var stars = extraLevels > 0
                    ? " [" + new string('★', extraLevels) + "]"
                    : "";

                _targetTitle = Tr.Localize(character.m_name) + stars;

                // Rounded up so a creature on 0.2 health still shows 1 rather than 0.
                var currentHealth = Mathf.CeilToInt(character.GetHealth());
                var maxHealth = Mathf.CeilToInt(character.GetMaxHealth());

                var healthText = $"{Tr.Get("health")}: {currentHealth} / {maxHealth}";
                var mods = character.m_damageModifiers;
                var modBuilder = new System.Text.StringBuilder();

                AppendMod(modBuilder, Tr.Get("slash"), mods.m_slash);
                AppendMod(modBuilder, Tr.Get("blunt"), mods.m_blunt);
                AppendMod(modBuilder, Tr.Get("pierce"), mods.m_pierce);
                AppendMod(modBuilder, Tr.Get("fire"), mods.m_fire);
                AppendMod(modBuilder, Tr.Get("frost"), mods.m_frost);
                AppendMod(modBuilder, Tr.Get("lightning"), mods.m_lightning);
                AppendMod(modBuilder, Tr.Get("poison"), mods.m_poison);
                AppendMod(modBuilder, Tr.Get("spirit"), mods.m_spirit);

                // Only significant modifiers are listed; when none are, a single localized line
                // says so.
                var modsSummary = modBuilder.Length > 0 ? modBuilder.ToString() : Tr.Get("no_weaknesses_or_resistances");
                _dataLines = new[] { healthText, modsSummary };
            }
            else if (target is ItemDrop item)
            {
                _targetTitle = Tr.Localize(item.m_itemData.m_shared.m_name);

                var stack = item.m_itemData.m_stack;

                _dataLines = new[]
                {
                    $"{Tr.Get("quantity")}: {stack}",
                    $"{Tr.Get("weight")}: {item.m_itemData.GetWeight():0.#}"
                };
            }
            else if (target is Pickable pickable)
            {
                _targetTitle = Tr.Localize(pickable.GetHoverName());

                _dataLines = new[]
                {
                    $"{Tr.Get("base_yield")}: {pickable.m_amount}"
                };
            }
            else
            {
                _targetTitle = string.Empty;
                _dataLines = Array.Empty<string>();
            }
        }

        private static void AppendMod(System.Text.StringBuilder sb, string name, HitData.DamageModifier mod)
        {
            // Cast through int, so it relies on the game enum and DamageModifierKind having the
            // same numeric values.
            var modKind = IdentificationRules.Convert((int)mod);
            if (!IdentificationRules.IsSignificantModifier(modKind))
            {
                return;
            }

            if (sb.Length > 0)
            {
                // Entries are joined as "name ++ · name -", in the order the calls above make
                // them.
                sb.Append(" · ");
            }

            sb.Append(name).Append(' ').Append(IdentificationRules.ModifierSymbol(modKind));
        }

        private void OnGUI()
        {
            useGUILayout = false;

            // Cards at 0.05 alpha or below are skipped, which leaves out the nearly invisible
            // first frame of a fade.
            if (_target == null || _targetAlpha <= 0.05f || string.IsNullOrEmpty(_targetTitle))
            {
                return;
            }

            var camera = GameCamera.instance != null
                ? GameCamera.instance.GetComponent<Camera>()
                : null;

            if (camera == null)
            {
                return;
            }

            // Anchored 1.8 m above the target's pivot.
            var worldPosition =
                _target.transform.position + (Vector3.up * 1.8f);

            var screen = camera.WorldToScreenPoint(worldPosition);

            // Negative z means the point is behind the camera, where the projected x and y are not
            // meaningful.
            if (screen.z < 0f)
            {
                return;
            }

            var x = screen.x + 20f;
            // Screen coordinates run bottom-up while GUI rects run top-down, so y is flipped.
            var y = Screen.height - screen.y - 40f;
            // The previous GUI color is saved and restored so the tint does not carry into other
            // OnGUI drawing.
            var color = GUI.color;

            GUI.color = new Color(0.85f, 0.7f, 1f, _targetAlpha);
            GUI.Label(new Rect(x, y, 300f, 24f), _targetTitle);

            for (var i = 0; i < _dataLines.Length; i++)
            {
                // Each data line sits 22 px below the one before, starting under the title.
                GUI.Label(new Rect(x, y + (22f * (i + 1)), 350f, 22f), _dataLines[i]);
            }

            GUI.color = color;
        }
    }
}
