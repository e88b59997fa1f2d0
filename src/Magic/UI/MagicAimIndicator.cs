/*
 * Draws a small ring beside the crosshair that shows cooldowns and rejected casts for the local
 * player's magic. Casting code reports spells through Track and rejected casts through Failure.
 * For cooldown and low-mana rejections, Failure replaces the center-screen message with a shake
 * and a color flash on the ring. Update picks the spell to show, samples its cooldown and records
 * when a cooldown ends. OnGUI then paints the icon, a ring taken from a prebuilt strip of fill
 * steps, a countdown, barrier-life or mana marker, and a smaller ring for a second spell. State
 * lives in the single `_instance`, so Track and Failure do nothing while none exists.
 */
using System;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Resources;
using UnityEngine;
namespace PRIRONOR.Magic.UI
{
    internal sealed class MagicAimIndicator : MonoBehaviour
    {
        /// <summary>
        /// RingSteps is the number of fill increments in the ring strip, which has one extra cell
        /// for empty; Cell is the side, in pixels, of each square ring image.
        /// </summary>
        private const int RingSteps = 48, Cell = 48;
        private static MagicAimIndicator _instance;
        private Texture2D _rings; private GUIStyle _text;
        /// <summary>
        /// Whole-second labels from 0 to 3600 are built once in Awake, so OnGUI picks one by index
        /// instead of formatting a string on every repaint.
        /// </summary>
        private GUIContent[] _seconds;
        /// <summary>
        /// Barrier-life labels keyed by whole seconds, built on demand and cleared once more than
        /// 512 accumulate.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, GUIContent> _lifeLabels = new System.Collections.Generic.Dictionary<int, GUIContent>();
        /// <summary>
        /// Labels from 0.0 s to 10.0 s indexed by tenths of a second, used for cooldowns under ten
        /// seconds.
        /// </summary>
        private GUIContent[] _tenths;
        private IFocusService _focus;
        private MagicSpellDefinition _last, _shown;
        private Texture2D _icon;
        private Texture2D _manaIcon;
        private Player _player;
        /// <summary>
        /// Weapon in hand when a spell was last tracked; OnGUI hides the indicator once the player
        /// holds something else or this weapon's durability reaches zero.
        /// </summary>
        private ItemDrop.ItemData _focusWeapon;
        private float _remaining, _total, _lastSeenAt;
        /// <summary>
        /// A start of -10 puts these timestamps far in the past, so no shake or flash runs until a
        /// real event sets them.
        /// </summary>
        private float _pulseAt = -10f;
        private float _readyAt = -10f;
        private bool _wasCooling, _lowMana;
        private static readonly Color LifeColor = new Color(.55f, .8f, 1f, .95f);

        private void Awake()
        {
            _instance = this;
            MTFoundationPlugin.TryGetFocus(out _focus);
            _seconds = new GUIContent[3601];
            for (int s = 0; s < _seconds.Length; s++) _seconds[s] = new GUIContent(s + " s");
            _tenths = new GUIContent[101];
            for (int t = 0; t < _tenths.Length; t++) _tenths[t] = new GUIContent((t / 10f).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " s");
            _text = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            _text.normal.textColor = new Color(1f, .94f, .8f);
            _manaIcon = IconService.GetIcon("reserva");
            _text.font = MtFonts.Text();
            BuildRings();
        }

        /// <summary>
        /// Cell n of the strip holds an arc covering n/48 of the circle. Each pixel's offset from
        /// the cell center is normalized to -1..1, and alpha is kept only between radius .79 and
        /// .96. The two Clamp01 factors multiplied by Cell soften each edge over about one pixel.
        /// Atan2(nx, ny) measures the angle from the +y axis toward +x, and Repeat folds it into
        /// 0..1 so it can be compared with the fill fraction.
        /// </summary>
        private void BuildRings()
        {
            const int width = Cell * (RingSteps + 1);
            Color32[] pixels = new Color32[width * Cell];
            for (int fill = 0; fill <= RingSteps; fill++)
                for (int y = 0; y < Cell; y++)
                    for (int x = 0; x < Cell; x++)
                    {
                        float nx = (x + .5f) / Cell * 2 - 1, ny = (y + .5f) / Cell * 2 - 1;
                        float radius = Mathf.Sqrt(nx * nx + ny * ny);
                        float ring = Mathf.Clamp01((radius - .79f) * Cell) * Mathf.Clamp01((.96f - radius) * Cell);
                        byte alpha = Mathf.Repeat(Mathf.Atan2(nx, ny) / (2 * Mathf.PI), 1f) <= (float)fill / RingSteps ? (byte)(ring * 255) : (byte)0;
                        pixels[y * width + fill * Cell + x] = new Color32(255, 255, 255, alpha);
                    }
            _rings = new Texture2D(width, Cell, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            _rings.SetPixels32(pixels);
            // Passing true as the second argument uploads the pixels and drops the CPU-side copy,
            // so the texture can't be read back afterwards.
            _rings.Apply(false, true);
        }

        /// <summary>
        /// The timestamp keeps the ring visible for one second after a spell is tracked, even with
        /// no spell selected.
        /// </summary>
        internal static void Track(MagicSpellDefinition spell)
        {
            if (_instance == null || spell == null) return;
            _instance._last = spell; _instance._lastSeenAt = Time.unscaledTime;
            _instance._focusWeapon = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentWeapon() : null;
        }

        internal static void Failure(Player player, MagicSpellDefinition spell, string reason)
        {
            bool cooldown = reason == "magic_error_on_cooldown";
            bool mana = reason == "magic_error_low_mana";
            MagicAimIndicator instance = _instance;
            // Only cooldown and low-mana reasons are absorbed here, and only for the local player,
            // for a spell with an icon, and when CanShow allows drawing; every other case falls
            // through to a translated center message.
            if (instance != null && instance.isActiveAndEnabled && spell != null && IconService.GetActionSprite(spell.Id) != null && player == Player.m_localPlayer && instance.CanShow(player) && (cooldown || mana))
            {
                Track(spell);
                // Avoid restarting a spiral for every simulation tick while the learner mashes the button.
                if (Time.unscaledTime - instance._pulseAt >= .4f) instance._pulseAt = Time.unscaledTime;
                // Picks a blue failure tint and the mana marker under the ring for low mana; a
                // cooldown rejection gives a red tint instead.
                instance._lowMana = mana;
                return;
            }
            player?.Message(MessageHud.MessageType.Center, Tr.Get(reason));
        }

        private bool CanShow(Player player)
        {
            return player != null && !player.IsDead() && !player.IsTeleporting() && global::Hud.instance != null && global::Hud.instance.IsVisible() && !global::Hud.IsUserHidden() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !global::TextInput.IsVisible() && (_focus == null || !_focus.HasFocus) && (Chat.instance == null || !Chat.instance.HasFocus());
        }

        private void Update()
        {
            Player local = Player.m_localPlayer;
            if (local != _player || local == null || local.IsDead())
            {
                _player = local; _last = _shown = null; _icon = null;
                // Never replay stale failure/release feedback after Menu → different character.
                _pulseAt = _readyAt = -10f;
                _wasCooling = false; return;
            }
            PRIRONOR.Magic.Casting.CastController manager = MTMagicPlugin.Current?.CastCtrl;
            // For .65 s after a failure pulse the rejected spell stays on the ring even if another
            // is selected; otherwise the selected spell wins, falling back to the last tracked
            // one.
            MagicSpellDefinition shown = Time.unscaledTime - _pulseAt < .65f ? _last : manager?.SelectedSpell ?? _last;
            Sprite sprite = IconService.GetActionSprite(shown?.Id == "levitar" && WorldParityMovement.InFlight(local) ? "hechizo_aterrizar" : shown?.Id);
            _icon = sprite != null ? sprite.texture : null;
            // Switching spells forgets the previous cooling state, so moving from a cooling spell
            // to a ready one fires no ready flash.
            if (shown != _shown) { _shown = shown; _wasCooling = false; _readyAt = -10f; }
            bool cooling = !(shown?.Id == "levitar" && WorldParityMovement.InFlight(local)) && shown != null && manager != null && manager.State.IsOnCooldown(shown.Id, out _remaining, out _total);
            // The change from cooling to ready starts the .4 s green flash, but only while the
            // indicator could be seen.
            if (_wasCooling && !cooling && CanShow(local)) _readyAt = Time.unscaledTime;
            _wasCooling = cooling;
            // OnGUI treats _remaining > 0 as "on cooldown", so it is forced to zero whenever the
            // spell isn't cooling.
            if (!cooling) _remaining = 0;
        }

        private void OnGUI()
        {
            useGUILayout = false;
            if (Event.current.type != EventType.Repaint || _shown == null || _icon == null || !CanShow(_player)) return;
            if (_focusWeapon == null || _player.GetCurrentWeapon() != _focusWeapon || (_focusWeapon.m_shared.m_useDurability && _focusWeapon.m_durability <= 0)) return;
            float now = Time.unscaledTime;
            // Hidden when nothing is selected, no cooldown or barrier is running, and there was no
            // failure within .65 s, no ready edge within .4 s and no tracked spell within 1 s.
            if (MTMagicPlugin.Current?.CastCtrl?.SelectedSpell == null && _remaining <= 0 && !SupportStatusEffects.TryGetBarrierLife(_player, _shown.Id, out _, out _) && now - _pulseAt > .65f && now - _readyAt > .4f && now - _lastSeenAt > 1f) return;
            float scale = Mathf.Clamp(Screen.height / 1080f, .7f, 2f);
            // failure falls from 1 to 0 over .25 s after a pulse, and gained over .4 s after a
            // ready edge; for example, .1 s after a failure, failure = 1 - .1/.25 = .6.
            float failure = Mathf.Clamp01(1f - (now - _pulseAt) / .25f);
            float gained = Mathf.Clamp01(1f - (now - _readyAt) / .4f);
            // The horizontal shake is sin(65t) * failure * 2 * scale: at most 2 px at scale 1, and
            // it stops once failure reaches 0.
            float size = 44f * scale, shake = Mathf.Sin((now - _pulseAt) * 65f) * failure * 2f * scale;
            // The 44 px box sits 30 px right of and 62 px below screen center; every size is
            // scaled by screen height over 1080, clamped to .7–2.
            Rect area = new Rect(Screen.width * .5f + 30f * scale + shake, Screen.height * .5f + 62f * scale, size, size);
            Color previousColor = GUI.color; GUI.color = new Color(0, 0, 0, .25f); DrawRing(area, 1);
            IManaResource mana = MTMagicPlugin.Current?.CastCtrl?.Mana;
            bool landing = _shown.Id == "levitar" && WorldParityMovement.InFlight(_player);
            // noMana applies only when no cooldown is running and the cost exceeds current mana;
            // landing from levitation never counts.
            bool noMana = !landing && _remaining <= 0 && mana != null && _shown.ManaCost > 0 && mana.CurrentMana < _shown.ManaCost;
            GUI.color = _remaining > 0 || noMana ? new Color(.55f, .55f, .55f, .65f) : new Color(1, 1, 1, .85f);
            GUI.DrawTexture(new Rect(area.x + 8 * scale, area.y + 8 * scale, 28 * scale, 28 * scale), _icon, ScaleMode.ScaleToFit, true);
            Color steady = Color.Lerp(new Color(.9f, .76f, .48f, .85f), new Color(.65f, 1, .7f), gained);
            float lifeRemaining = 0f, lifeTotal = 0f;
            bool barrier = !landing && SupportStatusEffects.TryGetBarrierLife(_player, _shown.Id, out lifeRemaining, out lifeTotal);
            // The barrier ring shows remaining life over total; 6 of 20 s gives .3, drawn as step
            // 14.
            if (barrier) { GUI.color = Color.Lerp(LifeColor, new Color(1, .22f, .15f), failure); DrawRing(area, Mathf.Clamp01(lifeRemaining / lifeTotal)); }
            else if (noMana)
            {
                // Alpha is .55 + .45·sin²(7t), so it pulses between .55 and 1, and it never drops
                // below the failure fade. The fill is mana over cost; 15 of 40 gives .375, drawn
                // as step 18.
                float pulse = Mathf.Sin(now * 7); GUI.color = new Color(.25f, .65f, 1, Mathf.Max(.55f + .45f * pulse * pulse, failure)); DrawRing(area, Mathf.Clamp01(mana.CurrentMana / _shown.ManaCost));
            }
            else { GUI.color = Color.Lerp(steady, _lowMana ? new Color(.25f, .65f, 1f) : new Color(1, .22f, .15f), failure); DrawRing(area, _remaining > 0 && _total > 0 ? _remaining / _total : failure > 0 || gained > 0 ? 1 : 0); }
            CastController aimManager = MTMagicPlugin.Current?.CastCtrl;
            if (_shown.Id == "presa_gravitatoria" && aimManager?.GravityGraspActive == true)
            {
                string label = aimManager.GravityGraspLabel;
                if (label != null)
                {
                    Rect labelArea = new Rect(area.x - 90 * scale, area.yMax + 6 * scale, 220 * scale, 38 * scale);
                    GUI.color = Color.black; GUI.Label(new Rect(labelArea.x + scale, labelArea.y + scale, labelArea.width, labelArea.height), label, _text);
                    GUI.color = Color.white; GUI.Label(labelArea, label, _text);
                }
            }
            if (barrier)
            {
                // Rounded up, so 0.2 s of life still reads 1.
                int seconds = Mathf.CeilToInt(lifeRemaining);
                if (!_lifeLabels.TryGetValue(seconds, out GUIContent life))
                {
                    if (_lifeLabels.Count > 512) _lifeLabels.Clear();
                    life = new GUIContent(seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)); _lifeLabels[seconds] = life;
                }
                _text.fontSize = Mathf.RoundToInt(13f * scale);
                Rect lifeArea = new Rect(area.x - 6 * scale, area.yMax + 2 * scale, size + 12 * scale, 18 * scale);
                GUI.color = Color.black; GUI.Label(new Rect(lifeArea.x + scale, lifeArea.y + scale, lifeArea.width, lifeArea.height), life, _text);
                GUI.color = LifeColor; GUI.Label(lifeArea, life, _text);
            }
            else if (_remaining > 0)
            {
                // Under ten seconds tenths are shown, 3.42 s becoming index 35 and "3.5 s";
                // otherwise 42.1 s rounds up to "43 s".
                GUIContent label = _remaining < 10
                    ? _tenths[Mathf.Clamp(Mathf.CeilToInt(_remaining * 10), 0, 100)]
                    : _seconds[Mathf.Clamp(Mathf.CeilToInt(_remaining), 0, _seconds.Length - 1)];
                _text.fontSize = Mathf.RoundToInt(12f * scale);
                Rect labelArea = new Rect(area.x - 6 * scale, area.yMax + 2 * scale, size + 12 * scale, 18 * scale);
                // A black copy offset by one scaled pixel is drawn first as a drop shadow.
                GUI.color = Color.black; GUI.Label(new Rect(labelArea.x + scale, labelArea.y + scale, labelArea.width, labelArea.height), label, _text);
                GUI.color = Color.white; GUI.Label(labelArea, label, _text);
            }
            else if (noMana || (_lowMana && now - _pulseAt < .65f))
            {
                if (_manaIcon != null) { GUI.color = Color.white; GUI.DrawTexture(new Rect(area.center.x - 7 * scale, area.yMax, 14 * scale, 14 * scale), _manaIcon, ScaleMode.ScaleToFit, true); }
            }
            DrawSecondary(area, scale);
            GUI.color = previousColor;
        }

        /// <summary>
        /// The second ring shows the selected spell when the main ring shows another one, otherwise
        /// the last tracked spell if it differs. A spell that isn't selected appears only while it
        /// is cooling.
        /// </summary>
        private void DrawSecondary(Rect primary, float scale)
        {
            PRIRONOR.Magic.Casting.CastController manager = MTMagicPlugin.Current?.CastCtrl;
            if (manager == null) return;
            MagicSpellDefinition secondary = manager.SelectedSpell != _shown ? manager.SelectedSpell
                : _last != _shown ? _last : null;
            if (secondary == null) return;
            bool cooling = manager.State.IsOnCooldown(secondary.Id, out float remaining, out float total);
            if (!cooling && manager.SelectedSpell != secondary) return;
            Sprite icon = IconService.GetActionSprite(secondary.Id);
            if (icon == null) return;
            float size = 30f * scale;
            Rect area = new Rect(primary.xMax + 6 * scale, primary.y + 7 * scale, size, size);
            GUI.color = new Color(0, 0, 0, .25f); DrawRing(area, 1);
            GUI.color = cooling ? new Color(.65f, .65f, .65f, .65f) : new Color(1, 1, 1, .75f);
            GUI.DrawTexture(new Rect(area.x + 6 * scale, area.y + 6 * scale, 18 * scale, 18 * scale), icon.texture, ScaleMode.ScaleToFit, true);
            GUI.color = new Color(.9f, .76f, .48f, .8f); DrawRing(area, cooling && total > 0 ? remaining / total : 0);
        }

        private void DrawRing(Rect area, float fill)
        {
            // Maps fill to one strip cell; fill .25 gives step 12, u = 12/49 and width 1/49. Step
            // 0 draws nothing, so the empty cell is never sampled.
            int step = Mathf.Clamp(Mathf.RoundToInt(fill * RingSteps), 0, RingSteps);
            if (step == 0) return;
            GUI.DrawTextureWithTexCoords(area, _rings, new Rect(step / (float)(RingSteps + 1), 0, 1f / (RingSteps + 1), 1), true);
        }

        private void OnDisable()
        {
            // Clearing everything keeps a re-enabled indicator from drawing an old spell or
            // replaying an old flash.
            _last = _shown = null; _player = null; _focusWeapon = null; _icon = null; _wasCooling = false;
            _remaining = _total = 0;
            _pulseAt = _readyAt = -10f;
        }

        /// <summary>
        /// The static reference is cleared only if it still points here, and the runtime-built ring
        /// texture is destroyed with the component.
        /// </summary>
        private void OnDestroy() { if (_instance == this) _instance = null; if (_rings != null) Destroy(_rings); }
    }
}
