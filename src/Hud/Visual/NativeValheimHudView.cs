/*
 * Builds a row of ten skill slots from clones of the game's hotkey bar element prefab, plus a
 * Touki bar cloned from the Eitr bar, and repaints both on each Render call from action, Touki and
 * armor state. TryBuild lazily finds the HotkeyBar and its binding cache, and it creates the row
 * and the Touki clone only while they are missing. Render calls TryBuild first, so a caller only
 * needs to call Render every frame and call SetVisible or Destroy when hiding or tearing down.
 * Slots 1–8 show registry actions. Slots 9 and 10 show the step and the automatic ejection while
 * armor is worn; otherwise only the Touki step shows, and only when it is visible. Render also
 * rewrites the native bar's key labels, dims one row or the other depending on Alt, and pushes the
 * central and unlock messages below the row when they overlap it. SetVisible(false) restores the
 * labels, the message positions and the native bar's alpha.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Armor;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Resources;
using PRIRONOR.Hud.Audio;
using PRIRONOR.Hud.Bar;
using PRIRONOR.Hud.Kernel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Visual
{
    // =====================================================================
    // Embellecimiento de la barra nativa: el molde es una casilla de
    // HotkeyBar, lo que garantiza el tamaño, la fuente y la alineación oficiales.
    // Todo vive en un clon: la barra de Valheim y sus retratos no se tocan.
    // =====================================================================
    internal sealed class NativeValheimHudView
    {
        /// <summary>
        /// Indexes 0–7 hold registry actions, index 8 (VhPaso) holds the step and index 9 (VhManto)
        /// holds the ejection.
        /// </summary>
        private const int VhSlots = 10;
        private const int VhPaso = 8;      // paso mecánico, icono estático en el 9.º
        private const int VhManto = 9;     // expulsión automática, icono estático en el 10.º
        /// <summary>
        /// Extra horizontal gap placed before slot 9. With a spacing of 70, index 8 sits at 8*70+18
        /// = 578 instead of 560. It is also the fallback margin for the Touki bar width.
        /// </summary>
        private const float VhHuecoUtil = 18f;

        // =====================================================================
        // CONSTRUIR: clonar la barra oficial y estandarizar su cara.
        // =====================================================================

        private readonly GameObject[] _vhCasilla = new GameObject[VhSlots];
        /// <summary>
        /// Whether each action slot is equipped or selected. Render resets it in its first loop and
        /// reads it again in the dimming loop.
        /// </summary>
        private readonly bool[] _vhElegida = new bool[VhSlots];
        private readonly Image[] _vhIcono = new Image[VhSlots];
        /// <summary>
        /// Radial cooldown overlays, where fillAmount is the fraction of cooldown remaining. An
        /// entry stays null when its slot had no "icon" child.
        /// </summary>
        private readonly Image[] _vhEspera = new Image[VhSlots];
        private readonly TMP_Text[] _vhTecla = new TMP_Text[VhSlots];
        private readonly TMP_Text[] _vhCant = new TMP_Text[VhSlots];
        private readonly GameObject[] _vhEquipado = new GameObject[VhSlots];
        private readonly Image[] _vhModo = new Image[VhSlots];
        private readonly Image[] _vhMarcaToki = new Image[VhSlots];
        private readonly Image[] _vhMarco = new Image[VhSlots];
        /// <summary>
        /// Horizontal distance between slots. It is copied from the native bar's m_elementSpace
        /// when that is above 10, and is 70 otherwise. It drives slot positions, the row offset and
        /// the help text size.
        /// </summary>
        private float _vhEspacio = 70f;
        // Última lectura de qué casillas llevan arte: la reutiliza PonerTeclasValheim.
        private readonly bool[] _vhConArte = new bool[8];
        /// <summary>
        /// Scratch buffer for GetWorldCorners, shared by the message layout methods. Index 0 is
        /// bottom-left and index 1 is top-left, so [0].y is a bottom edge and [1].y a top edge.
        /// </summary>
        private readonly Vector3[] _vhEsquinas = new Vector3[4];

        /// <summary>
        /// Instance IDs of unlock message objects that have already been shifted, so each one is
        /// moved only once. The set is cleared once it grows past 64.
        /// </summary>
        private readonly HashSet<int> _desbloqueosMovidos = new HashSet<int>();
        /// <summary>
        /// Scale given to the selected slots while Alt is held.
        /// </summary>
        private static readonly Vector3 VhEscalaElegida = new Vector3(1.12f, 1.12f, 1f);
        private static readonly Color VhPergamino = new Color(0.86f, 0.76f, 0.58f, 0.92f);
        private static readonly Color VhMarcoNormal = new Color(0.2f, 0.12f, 0.06f, 0.85f);
        private static readonly Color VhMarcoPreparada = new Color(1f, 0.78f, 0.25f);
        private static readonly Color OroElegido = new Color(1f, 0.8f, 0.27f, 1f);
        /// <summary>
        /// Harmony accessor for GuiBar's private m_width, the full width of a bar. It is used to
        /// size the Touki clone against the real Eitr bar.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuiBar, float> AnchoGuiBar = AccessTools.FieldRefAccess<GuiBar, float>("m_width");

        private HotkeyBar _vhBarra;
        private HotbarBindingCache _vhBindingCache;
        private RectTransform _vhFila; // fila completa: casillas y ayuda
        private CanvasGroup _vhFilaGrupo;
        /// <summary>
        /// CanvasGroup on the native hotkey bar, added if missing. Render dims it to 0.85 and
        /// SetVisible(false) puts it back to 1.
        /// </summary>
        private CanvasGroup _vhBarraGrupo;
        private const float VhLadoModo = 28f;   // lado de la marca del modo de lanzamiento
        private const float VhLadoToki = 22f;   // lado de la marca de Touki
        private TMP_Text _vhAyuda;
        private RectTransform _vhToki;
        private RectTransform _vhEitr;
        private GuiBar _vhTokiRapida;
        private GuiBar _vhTokiLenta;
        private NativeToukiBarAppearance _toukiBarAppearance;
        private static readonly Color TokiColor = new Color(1f, 0.52f, 0.1f);
        private static readonly Color TokiLento = new Color(1f, 0.82f, 0.5f, 0.85f);
        private static readonly Color MkSlowTint = new Color(1f, 1f, 1f, 0.85f);
        private TMP_Text _vhTokiTexto;
        private CanvasGroup _vhTokiGrupo;
        private float _vhTokiOculta;
        /// <summary>
        /// Fade level of the Touki bar. It moves 0.35 toward its target per paint, so going from
        /// hidden to full takes three paints (0.35, 0.7, 1.0).
        /// </summary>
        private float _vhTokiAlfa;
        /// <summary>
        /// Alt state from the previous Render, used to detect a change and play the click once per
        /// change.
        /// </summary>
        private bool _altAntes;
        private RectTransform _vhMensaje;
        private RectTransform _vhIconoMensaje;
        /// <summary>
        /// Positions the message text and icon had when first seen. Each frame starts from these,
        /// so shifts never add up.
        /// </summary>
        private Vector2 _vhMensajeOriginal;
        private Vector2 _vhIconoOriginal;
        /// <summary>
        /// Entry i is the label for slot i+1. AltN carries the Alt prefix at 75% size, and NumN
        /// holds the plain digits that are restored on hide.
        /// </summary>
        private static readonly string[] AltN = { "<size=75%>Alt + 1</size>", "<size=75%>Alt + 2</size>", "<size=75%>Alt + 3</size>", "<size=75%>Alt + 4</size>", "<size=75%>Alt + 5</size>", "<size=75%>Alt + 6</size>", "<size=75%>Alt + 7</size>", "<size=75%>Alt + 8</size>" };
        private static readonly string[] NumN = { "1", "2", "3", "4", "5", "6", "7", "8" };

        /// <summary>
        /// Becomes true once the slot row exists, even if the Touki bar could not be made.
        /// </summary>
        public bool IsCreated => _vhFila != null;

        /// <summary>
        /// Safe to call repeatedly, because each step fills only what is missing. Returns false
        /// while Hud.instance, the HotkeyBar or its element prefab is unavailable. Returns true
        /// once the row exists, even when there is no Eitr root and so no Touki bar.
        /// </summary>
        public bool TryBuild()
        {
            var hud = global::Hud.instance;
            if (hud == null)
            {
                return false;
            }
            if (_vhBarra == null)
            {
                // Inactive children are included, so the bar is found even while it is hidden.
                _vhBarra = hud.GetComponentInChildren<HotkeyBar>(true);
            }
            if (_vhBarra == null || _vhBarra.m_elementPrefab == null)
            {
                return false;
            }
            if (_vhBindingCache == null)
            {
                // The cache may be absent. In that case native key labels are neither rewritten
                // nor restored.
                _vhBindingCache = _vhBarra.GetComponent<HotbarBindingCache>();
            }
            if (_vhFila == null)
            {
                CrearFilaValheim();
            }
            // Retried on every call until the HUD exposes an Eitr root.
            if (_vhToki == null && hud.m_eitrBarRoot != null)
            {
                CrearTokiValheim(hud);
            }
            return _vhFila != null;
        }


        // =====================================================================
        // CASILLAS: siguen fotograma a fotograma el tamaño, la posición
        // y la escala de la barra de Valheim.
        // =====================================================================

        private void CrearFilaValheim()
        {
            var barra = (RectTransform)_vhBarra.transform;
            _vhEspacio = _vhBarra.m_elementSpace > 10f ? _vhBarra.m_elementSpace : 70f;

            // The row shares the native bar's parent, anchors, pivot, size and scale, so the
            // anchoredPosition Render copies from the bar lands in the same space.
            var filaGo = new GameObject("MT_SkillRow",
                typeof(RectTransform), typeof(CanvasGroup));
            _vhFila = (RectTransform)filaGo.transform;
            _vhFila.SetParent(barra.parent, false);
            _vhFila.anchorMin = barra.anchorMin;
            _vhFila.anchorMax = barra.anchorMax;
            _vhFila.pivot = barra.pivot;
            _vhFila.sizeDelta = barra.sizeDelta;
            _vhFila.localScale = barra.localScale;
            _vhFilaGrupo = filaGo.GetComponent<CanvasGroup>();
            // The row neither blocks raycasts nor takes interaction, so mouse input passes through
            // to the game.
            _vhFilaGrupo.blocksRaycasts = false;
            _vhFilaGrupo.interactable = false;
            _vhBarraGrupo = _vhBarra.GetComponent<CanvasGroup>()
                            ?? _vhBarra.gameObject.AddComponent<CanvasGroup>();

            for (var i = 0; i < VhSlots; i++)
            {
                var casilla = Object.Instantiate(_vhBarra.m_elementPrefab, _vhFila);
                casilla.name = "MT_Skill_" + (i + 1);
                // Initial layout. For example, index 9 with spacing 70 sits at 630+18 = 648.
                // Render repositions indexes 8 and 9 every frame.
                var x = i * _vhEspacio + (i >= VhPaso ? VhHuecoUtil : 0f);
                casilla.transform.localPosition = new Vector3(x, 0f, 0f);

                // La casilla es informativa: sin botón Unity no compite con la
                // captura del juego.
                var button = casilla.GetComponent<Button>();
                if (button != null)
                {
                    var fondo = button.targetGraphic;
                    // The button's target graphic is captured first, so the background can still
                    // be tinted parchment and stop catching raycasts after the Button is gone.
                    Object.DestroyImmediate(button);
                    if (fondo != null)
                    {
                        fondo.CrossFadeColor(VhPergamino, 0f, true, true);
                        fondo.raycastTarget = false;
                    }
                }
                _vhCasilla[i] = casilla;
                // Children are found by name. If one is missing, its array entry stays null and
                // every later use of that entry is skipped.
                _vhIcono[i] = casilla.transform.Find("icon")?.GetComponent<Image>();
                _vhTecla[i] = casilla.transform.Find("binding")?.GetComponent<TMP_Text>();
                _vhCant[i] = casilla.transform.Find("amount")?.GetComponent<TMP_Text>();
                _vhEquipado[i] = casilla.transform.Find("equiped")?.gameObject;

                // The item-only markers of the prefab are switched off permanently.
                Apagar(casilla.transform.Find("durability"));
                Apagar(casilla.transform.Find("queued"));
                Apagar(casilla.transform.Find("selected"));

                // El oscurecimiento del enfriamiento se pinta encima del icono.
                if (_vhIcono[i] != null)
                {
                    // The overlay copies the icon's rect and is placed right after the icon among
                    // its siblings, so it draws over the icon. It fills radially from the top,
                    // counterclockwise, and is invisible at 0.
                    var fundidoGo = new GameObject("MT_Cooldown", typeof(RectTransform), typeof(Image));
                    var fundido = (RectTransform)fundidoGo.transform;
                    fundido.SetParent(_vhIcono[i].transform.parent, false);
                    var iconoRt = _vhIcono[i].rectTransform;
                    fundido.anchorMin = iconoRt.anchorMin;
                    fundido.anchorMax = iconoRt.anchorMax;
                    fundido.pivot = iconoRt.pivot;
                    fundido.anchoredPosition = iconoRt.anchoredPosition;
                    fundido.sizeDelta = iconoRt.sizeDelta;
                    fundido.SetSiblingIndex(_vhIcono[i].transform.GetSiblingIndex() + 1);
                    var img = fundidoGo.GetComponent<Image>();
                    img.sprite = HudSprites.White;
                    img.color = new Color(0, 0, 0, 0.62f);
                    img.raycastTarget = false;
                    img.type = Image.Type.Filled;
                    img.fillMethod = Image.FillMethod.Radial360;
                    img.fillOrigin = (int)Image.Origin360.Top;
                    img.fillClockwise = false;
                    img.fillAmount = 0f;
                    _vhEspera[i] = img;
                }
                if (_vhTecla[i] != null)
                {
                    // The prefab's placeholder texts are cleared; Render writes the labels.
                    _vhTecla[i].text = "";
                }
                if (_vhCant[i] != null)
                {
                    _vhCant[i].text = "";
                }
                if (_vhIcono[i] != null)
                {
                    // El borde vive debajo del icono y no aumenta la casilla; se
                    // vuelve dorado cuando la acción está preparada.
                    var marco = HijaImagen(casilla.transform, "MT_Frame", HudSprites.RoundedBorder,
                        Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                    marco.preserveAspect = false;
                    marco.type = Image.Type.Sliced;
                    marco.color = VhMarcoNormal;
                    // Sibling index 0 puts the frame behind every other part of the slot.
                    marco.transform.SetSiblingIndex(0);
                    _vhMarco[i] = marco;
                }

                // Cast mode mark: anchored at bottom-left with offsets 1 to 29, giving a 28-unit
                // square (VhLadoModo). Touki mark: anchored at top-right with offsets -23 to -1,
                // giving 22 units (VhLadoToki). Both start hidden.
                _vhModo[i] = HijaImagen(casilla.transform, "MT_CastMode", null,
                    Vector2.zero, Vector2.zero, new Vector2(1f, 1f), new Vector2(29f, 29f));
                _vhMarcaToki[i] = HijaImagen(casilla.transform, "MT_ToukiMark", null,
                    Vector2.one, Vector2.one, new Vector2(-23f, -23f), new Vector2(-1f, -1f));
                _vhModo[i].gameObject.SetActive(false);
                _vhMarcaToki[i].gameObject.SetActive(false);
            }

            // Ayuda de la fila: un clon del texto de tecla de la primera casilla.
            if (_vhTecla[0] != null)
            {
                // The help text is a clone of slot 1's key label, so it inherits that font. It is
                // pinned top-left and made eight slots wide.
                var ayuda = Object.Instantiate(_vhTecla[0].gameObject, _vhFila);
                ayuda.name = "MT_SkillRowHelp";
                _vhAyuda = ayuda.GetComponent<TMP_Text>();
                _vhAyuda.color = Color.white;
                _vhAyuda.fontStyle &= ~FontStyles.Bold;
                var r = (RectTransform)ayuda.transform;
                r.pivot = r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
                r.sizeDelta = new Vector2(8f * _vhEspacio, 20f);
                _vhAyuda.alignment = TextAlignmentOptions.TopLeft;
                _vhAyuda.textWrappingMode = TextWrappingModes.NoWrap;
                _vhAyuda.text = "";
            }
        }

        // =====================================================================
        // EITR: la barra oficial, clonada y adaptada al color de Touki.
        // =====================================================================

        private void CrearTokiValheim(global::Hud hud)
        {
            // The clone lives beside the Eitr root under the same parent. Its Animators are
            // removed so no animation plays on it.
            _vhEitr = hud.m_eitrBarRoot;
            var toki = Object.Instantiate(_vhEitr.gameObject, _vhEitr.parent);
            toki.name = "MT_ToukiBar";
            foreach (var anim in toki.GetComponentsInChildren<Animator>(true))
            {
                Object.DestroyImmediate(anim);
            }
            _vhToki = (RectTransform)toki.transform;
            // Scale is reset and every inner CanvasGroup is forced opaque. The root group then
            // starts at 0 and is raised by the fade in PintarBarraCuerpo.
            _vhToki.localScale = Vector3.one;
            foreach (var grupo in toki.GetComponentsInChildren<CanvasGroup>(true))
            {
                grupo.alpha = 1f;
            }
            _vhTokiGrupo = toki.GetComponent<CanvasGroup>() ?? toki.AddComponent<CanvasGroup>();
            _vhTokiGrupo.blocksRaycasts = false;
            _vhTokiGrupo.alpha = 0f;

            if (hud.m_eitrBarFast != null)
            {
                // The fast bar, slow bar and text are found in the clone by the same relative path
                // they have under the original Eitr root.
                _vhTokiRapida = toki.transform
                    .Find(Ruta(hud.m_eitrBarFast.transform, _vhEitr))?
                    .GetComponent<GuiBar>();
            }
            if (hud.m_eitrBarSlow != null)
            {
                _vhTokiLenta = toki.transform
                    .Find(Ruta(hud.m_eitrBarSlow.transform, _vhEitr))?
                    .GetComponent<GuiBar>();
            }
            if (hud.m_eitrText != null)
            {
                _vhTokiTexto = toki.transform
                    .Find(Ruta(hud.m_eitrText.transform, _vhEitr))?
                    .GetComponent<TMP_Text>();
            }
            _vhTokiRapida?.SetColor(TokiColor);
            _vhTokiLenta?.SetColor(TokiLento);
            // Either GuiBar may be null here, so the appearance helper receives whatever was
            // found.
            _toukiBarAppearance = new NativeToukiBarAppearance(_vhTokiRapida, _vhTokiLenta);
            foreach (var img in toki.GetComponentsInChildren<Image>(true))
            {
                img.raycastTarget = false;
            }
        }

        // =====================================================================
        // REPINTAR: lee el estado de las acciones y de Touki y escribe
        // exactamente los componentes que Valheim ya usa para estos datos.
        // =====================================================================

        public void Render(Player player, IActionRegistry actions)
        {
            // Nothing is drawn until the row exists and there is a player.
            if (!TryBuild() || player == null)
            {
                return;
            }
            // Reactivates the row after SetVisible(false) has hidden it.
            if (!_vhFila.gameObject.activeSelf)
            {
                _vhFila.gameObject.SetActive(true);
            }

            // La fila sigue a la barra oficial en posición y escala; el bloque es suyo.
            var barra = (RectTransform)_vhBarra.transform;
            // The row sits one slot spacing plus 14 units below the native bar. With a spacing of
            // 70, that is 84 units.
            _vhFila.anchoredPosition = barra.anchoredPosition - new Vector2(0f, _vhEspacio + 14f);

            // Alt se pregunta a ZInput y también directamente a UnityEngine.
            var altMod = ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false)
                         || UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt);
            // Config switch that decides whether the labels show Alt+N on skills and what the Alt
            // hint says.
            var skillsWithAlt = MTHudPlugin.SkillsWithAlt != null && MTHudPlugin.SkillsWithAlt.Value;
            // True when any of slots 1–8 holds an action. It gates the Alt click, the native label
            // rewrite, the dimming, the help text and the message shifting.
            var ocupada = false;

            var weapon = player.GetCurrentWeapon();
            var armed = HotbarInputHelper.IsPlayerArmed(player);
            for (var i = 0; i < VhPaso; i++)
            {
                // Starts as an empty state so that estado is defined when the condition below
                // short-circuits.
                var estado = ActionSlotState.Empty(i);
                var conArte = armed
                              && actions != null
                              && actions.TryGetActiveSlotState(i, out estado)
                              && !estado.IsEmpty;
                _vhConArte[i] = conArte;
                _vhElegida[i] = false;
                ocupada |= conArte;
                // A slot with no action is hidden whole, and the rest of its state is left as it
                // was.
                Activar(_vhCasilla[i], conArte);
                if (conArte)
                {
                    if (_vhIcono[i] != null)
                    {
                        Activar(_vhIcono[i].gameObject, conArte);
                        var spriteAccion = IconService.GetActionSprite(estado.IconAssetOverride ?? estado.ActionId);
                        if (_vhIcono[i].sprite != spriteAccion)
                        {
                            _vhIcono[i].sprite = spriteAccion;
                        }
                        // The icon is grey while cooling down, darker when unavailable and white
                        // when ready.
                        _vhIcono[i].color = estado.CooldownRemaining > 0f ? new Color(0.5f, 0.5f, 0.5f, 0.8f)
                                         : estado.IsAvailable ? Color.white : new Color(0.35f, 0.35f, 0.35f, 0.7f);
                    }
                    if (_vhEspera[i] != null)
                    {
                        // Remaining over total cooldown, with the total floored at 0.1. For
                        // example, 3 s left of 12 s gives 0.25.
                        _vhEspera[i].fillAmount = estado.CooldownRemaining > 0f
                            ? Mathf.Clamp01(estado.CooldownRemaining / Mathf.Max(0.1f, estado.CooldownTotal))
                            : 0f;
                    }
                    // A slot counts as chosen when its action is equipped or matches the pack's
                    // selected action ID in an ordinal comparison.
                    var elegida = estado.IsEquipped || (actions != null && actions.Packs != null
                        && string.Equals(estado.ActionId, actions.Packs.GetSelectedActionId(), System.StringComparison.Ordinal));
                    PonerColorMarco(i, elegida);
                    _vhElegida[i] = elegida;
                    if (actions != null && actions.Packs != null
                        && actions.Packs.TryGetDescriptor(estado.ActionId, out var descriptor))
                    {
                        var modo = IconService.GetIcon(CastModeIcons.GetModeIconId(actions.Packs, descriptor));
                        if (modo != null)
                        {
                            // A new Sprite is created only when the texture changes, not every
                            // frame.
                            if (_vhModo[i].sprite == null || _vhModo[i].sprite.texture != modo)
                            {
                                _vhModo[i].sprite = Sprite.Create(modo, new Rect(0, 0, modo.width, modo.height), new Vector2(0.5f, 0.5f));
                            }
                            _vhModo[i].gameObject.SetActive(true);
                        }
                        else
                        {
                            _vhModo[i].gameObject.SetActive(false);
                        }
                        // The Touki mark needs both the descriptor's marker flag and a Touki cost.
                        // When no descriptor is found, both marks keep their previous state.
                        if (descriptor.ShowResourceMarker && CastModeIcons.RequiresTouki(descriptor))
                        {
                            var toki = IconService.GetIcon("modo_toki");
                            if (toki != null)
                            {
                                if (_vhMarcaToki[i].sprite == null || _vhMarcaToki[i].sprite.texture != toki)
                                {
                                    _vhMarcaToki[i].sprite = Sprite.Create(toki, new Rect(0, 0, toki.width, toki.height), new Vector2(0.5f, 0.5f));
                                }
                                _vhMarcaToki[i].gameObject.SetActive(true);
                            }
                            else
                            {
                                _vhMarcaToki[i].gameObject.SetActive(false);
                            }
                        }
                        else
                        {
                            _vhMarcaToki[i].gameObject.SetActive(false);
                        }
                    }
                    // The clone's label reads "Alt + N" when skills use Alt, and the slot number
                    // otherwise.
                    PonerTmp(_vhTecla[i], skillsWithAlt ? AltN[i] : (i + 1).ToString());
                    if (_vhTecla[i] != null)
                    {
                        _vhTecla[i].alpha = conArte ? 1f : 0.45f;
                    }
                }
            }

            var mk = MkRegistry.Current;
            // Servoarmadura: las casillas 9 y 10 pasan a ser del paso mecánico
            // y de la expulsión automática.
            var armadura = mk != null && mk.IsWearingArmor;

            // --- Casillas 9 y 10: paso y expulsión automática ---
            IToukiResource t = ToukiRegistry.Current;
            var delPaso = false;
            var delManto = false;
            // While armor is worn, slots 9 and 10 always show. The step counts as ready only with
            // no cooldown left and power on.
            if (armadura)
            {
                delPaso = true;
                Activar(_vhCasilla[8], true);
                var listo = mk.StepCooldownFraction <= 0f && mk.IsPowered;
                // The icon falls back from the armor step sprite to the generic step sprite to
                // plain white.
                var icono = HudSprites.Get("mk_step", 0f) ?? HudSprites.Get("hud_step_icon", 0f) ?? HudSprites.White;
                PonerIcono(VhPaso, icono, listo ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.9f));
                if (_vhEspera[VhPaso] != null)
                {
                    _vhEspera[VhPaso].fillAmount = listo ? 0f : mk.StepCooldownFraction;
                }
                PonerTmp(_vhTecla[VhPaso], mk.StepKeyLabel);

                delManto = true;
                Activar(_vhCasilla[VhManto], true);
                var activo = mk.IsAutomaticEjectionActive;
                var iconoManto = HudSprites.Get("mk_expulsion", 0f) ?? HudSprites.White;
                PonerIcono(VhManto, iconoManto, activo
                    ? Color.white : new Color(0.6f, 0.6f, 0.6f, 0.75f));
                if (_vhEspera[VhManto] != null)
                {
                    _vhEspera[VhManto].fillAmount = 0f;
                }
                // El mismo color dorado de la acción preparada: indica sin texto
                // extra que el pulso automático está en marcha.
                PonerColorMarco(VhManto, activo);
                PonerTmp(_vhTecla[VhManto], mk.EjectionKeyLabel);
            }
            else
            {
                // Without armor, slot 9 shows only when the Touki resource exposes the step, and
                // slot 10 is hidden.
                delPaso = t != null && t.IsStepVisible;
                Activar(_vhCasilla[VhPaso], delPaso);
                if (delPaso)
                {
                    var listo = t.StepCooldownFraction <= 0f;
                    var icono = ToukiHudAppearance.Step(t) ?? HudSprites.Get("hud_step_icon", 0f) ?? HudSprites.White;
                    PonerIcono(VhPaso, icono, listo ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.9f));
                    if (_vhEspera[VhPaso] != null)
                    {
                        _vhEspera[VhPaso].fillAmount = listo ? 0f : t.StepCooldownFraction;
                    }
                    PonerTmp(_vhTecla[VhPaso], "F");
                }
                delManto = false;
                Activar(_vhCasilla[VhManto], false);
            }

            // Slots 9 and 10 sit after the eight action columns plus the gap, one spacing apart.
            // With a spacing of 70 that gives 578 and 648. Their height is the native bar's
            // position in the row's local space, not the row's own line.
            var x = VhPaso * _vhEspacio + VhHuecoUtil;
            var altura = _vhFila.InverseTransformPoint(barra.position).y;
            if (delPaso)
            {
                _vhCasilla[VhPaso].transform.localPosition = new Vector3(x, altura, 0f);
                x += _vhEspacio;
            }
            if (delManto)
            {
                _vhCasilla[VhManto].transform.localPosition = new Vector3(x, altura, 0f);
            }

            // --- Cambio de Alt: clic de aviso si la fila tiene arte ---
            if (altMod != _altAntes)
            {
                // The stored state is updated even when the row is empty, so a later occupied
                // frame does not click for an old change.
                _altAntes = altMod;
                if (ocupada)
                {
                    HudSoundFeedback.PlayAltClick(altMod);
                }
            }

            // Teclas: el nativo las escribe cada fotograma, y se rehacen juntas.
            PonerTeclasValheim(ocupada ? _vhConArte : null, skillsWithAlt);

            // --- Atenuación: con Alt, las casillas no elegidas quedan tenues;
            // sin Alt, la barra nativa queda al 85% ---
            var alfaCasillaTenue = ocupada && altMod ? 0.4f : 1f;
            var alfaBarraTenue = ocupada && !altMod ? 0.85f : 1f;
            if (_vhBarraGrupo != null)
            {
                _vhBarraGrupo.alpha = alfaBarraTenue;
            }
            for (var i = 0; i < VhPaso; i++)
            {
                if (_vhCasilla[i] == null)
                {
                    continue;
                }
                // Chosen slots stay opaque and scale up to 1.12 only while Alt is held.
                var elegida = altMod && _vhElegida[i];
                SetAlfa(_vhCasilla[i], elegida ? 1f : alfaCasillaTenue);
                var escala = elegida ? VhEscalaElegida : Vector3.one;
                if (_vhCasilla[i].transform.localScale != escala)
                {
                    _vhCasilla[i].transform.localScale = escala;
                }
            }

            // Pistas de la fila: la cadena Alt sustituye la de Q.
            if (_vhAyuda != null)
            {
                Activar(_vhAyuda.gameObject, ocupada);
                ((RectTransform)_vhAyuda.transform).anchoredPosition = new Vector2(0f, -_vhEspacio + 2f);
                var ayudaAlt = skillsWithAlt ? "1–8: objetos   ·   Alt: habilidades"
                                            : "1–8: habilidades   ·   Alt: objetos";
                var ayudaBase = "Q: Rueda";
                // While Alt is held only the Alt line shows. Otherwise the wheel hint is prefixed
                // to it.
                PonerTmp(_vhAyuda, altMod ? ayudaAlt
                                   : ayudaBase + "   ·   " + ayudaAlt);
            }

            PintarBarraCuerpo(BodyBarSource.Read(t, mk), t);
            // Slots 9 and 10 alone are enough to keep messages below the row.
            MensajesBajoFila(ocupada || delPaso || delManto);
        }

        // Borde dorado cuando la acción de la casilla está preparada o elegida.
        private void PonerColorMarco(int i, bool dorado)
        {
            var marco = _vhMarco[i];
            if (marco == null)
            {
                return;
            }
            var color = dorado ? VhMarcoPreparada : VhMarcoNormal;
            if (marco.color != color)
            {
                marco.color = color;
            }
            // The parent of the frame is the slot itself, so the outer selection border follows
            // the same gold state.
            Elegido(marco.transform.parent, dorado);
        }
        // Borde oro propio de cada casilla: encierra el slot elegido como marca.
        private static void Elegido(Transform casilla, bool on)
        {
            if (casilla == null)
            {
                return;
            }
            var marco = casilla.Find("MT_Selected");
            if (marco == null)
            {
                if (!on)
                {
                    return;
                }
                // Created lazily the first time it is switched on. It extends 6 units past each
                // slot edge.
                var img = HijaImagen(casilla, "MT_Selected", HudSprites.SelectedBorder,
                    Vector2.zero, Vector2.one, new Vector2(-6f, -6f), new Vector2(6f, 6f));
                img.preserveAspect = false;
                img.type = Image.Type.Sliced;
                img.color = OroElegido;
                marco = img.transform;
            }
            if (marco.gameObject.activeSelf != on)
            {
                marco.gameObject.SetActive(on);
                if (on)
                {
                    // Moved to the last sibling each time it turns on, so it draws over the slot
                    // content.
                    marco.SetAsLastSibling();
                }
            }
        }

        /// <summary>
        /// Rewrites the native hotbar's labels for slots 1–8. When slot 3 holds an action and
        /// skills do not use Alt, the label becomes "Alt + 3"; in every other case it is "3".
        /// No-wrap and overflow keep the longer label on one uncut line.
        /// </summary>
        private void PonerTeclasValheim(bool[] conArte, bool skillsWithAlt)
        {
            if (_vhBindingCache == null)
            {
                return;
            }
            for (var i = 0; i < VhPaso; i++)
            {
                var tecla = _vhBindingCache.BindingAt(i);
                if (tecla == null)
                {
                    continue;
                }
                var txt = conArte != null && conArte[i] && !skillsWithAlt ? AltN[i] : NumN[i];
                if (tecla.text != txt)
                {
                    tecla.text = txt;
                }
                if (tecla.textWrappingMode != TextWrappingModes.NoWrap)
                {
                    tecla.textWrappingMode = TextWrappingModes.NoWrap;
                }
                if (tecla.overflowMode != TextOverflowModes.Overflow)
                {
                    tecla.overflowMode = TextOverflowModes.Overflow;
                }
            }
        }

        // =====================================================================
        // BARRA DE CUERPO: la de Touki, o la de integridad con la servoarmadura
        // puesta; se reposiciona y se pinta en cada fotograma.
        // =====================================================================

        private void PintarBarraCuerpo(BodyBarState barra, IToukiResource touki)
        {
            if (_vhToki == null || _vhEitr == null)
            {
                return;
            }
            // When the plugin replaces the Valheim bars, the clone is hidden and left unpainted.
            if (MTHudPlugin.ReplaceValheim != null && MTHudPlugin.ReplaceValheim.Value)
            {
                if (_vhToki.gameObject.activeSelf)
                {
                    _vhToki.gameObject.SetActive(false);
                }
                return;
            }

            var mk = barra.Kind == BodyBarKind.MkIntegrity;
            var valor = barra.Value;
            // A non-positive maximum falls back to 100.
            var max = barra.Max > 0f ? barra.Max : 100f;
            _vhTokiOculta = 0f;
            var debeVerse = barra.Visible;
            // Fades toward 1 or 0, and deactivates the bar once it is nearly transparent.
            _vhTokiAlfa = Mathf.MoveTowards(_vhTokiAlfa, debeVerse ? 1f : 0f, 0.35f);
            var activa = _vhTokiAlfa > 0.01f;
            if (_vhToki.gameObject.activeSelf != activa)
            {
                _vhToki.gameObject.SetActive(activa);
            }
            if (!activa)
            {
                return;
            }
            _vhTokiGrupo.alpha = _vhTokiAlfa;

            var player = Player.m_localPlayer;
            var maxEitr = player != null ? player.GetMaxEitr() : 0f;
            var hudAct = global::Hud.instance;
            var eitrBarFast = hudAct != null ? hudAct.m_eitrBarFast : null;
            var anchuraBarraEitr = eitrBarFast != null
                ? AnchoGuiBar(eitrBarFast)  // m_width privado de GuiBar: el ancho completo de una barra Eitr real.
                : 0f;
            // The width scales with the ratio of Touki maximum to Eitr maximum, clamped to
            // 0.3–1.5. For example, with an Eitr bar 200 wide, maxEitr 100 and max 50, the width
            // is 100; max 400 gives 300. With no reference, max 100 gives 128.
            var anchuraToki = maxEitr > 1f && anchuraBarraEitr > 1f
                ? anchuraBarraEitr * Mathf.Clamp(max / maxEitr, 0.3f, 1.5f)
                : max / 25f * 32f;    // sin barra Eitr de referencia: 25 de máximo valen 32 de ancho
            // Lo que la raíz Eitr mide de más sobre su GuiBar se conserva en el clon.
            var holdura = anchuraBarraEitr > 1f ? _vhEitr.rect.width - anchuraBarraEitr : VhHuecoUtil;
            // The extra width is clamped at 0 before being added back to the root.
            _vhToki.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, anchuraToki + Mathf.Max(0f, holdura));
            _vhTokiRapida?.SetWidth(anchuraToki);
            _vhTokiLenta?.SetWidth(anchuraToki);
            // Placed under the Eitr root, separated by its height plus 4 units.
            _vhToki.anchoredPosition = _vhEitr.anchoredPosition
                                       - new Vector2(0f, _vhEitr.rect.height + 4f);

            // The maximum is floored at 0.01 before dividing, and the result is clamped to 0–1.
            var fraccion = Mathf.Clamp01(valor / Mathf.Max(0.01f, max));
            _vhTokiRapida?.SetValue(fraccion);
            _vhTokiLenta?.SetValue(fraccion);

            // The mastered look applies only to Touki, never to armor integrity.
            var conTope = !mk && ToukiHudAppearance.Mastered(touki);
            var color = mk ? Color.white : ToukiHudAppearance.BarColor(touki, TokiColor);
            _toukiBarAppearance?.Apply(conTope, mk);
            // While pulsing, the fast bar blends toward white by 0.2 to 0.4. PingPong over doubled
            // time completes one full swing per second.
            var latido = barra.Pulse ? Color.Lerp(color, Color.white,
                0.2f + 0.2f * Mathf.PingPong(Time.unscaledTime * 2f, 1f)) : color;
            _vhTokiRapida?.SetColor(latido);
            // The slow bar uses a translucent white for armor, a lightened bar color when
            // mastered, and the pale orange otherwise.
            _vhTokiLenta?.SetColor(mk ? MkSlowTint : conTope ? Color.Lerp(color, Color.white, 0.3f) : TokiLento);

            // The value is rounded up, so 12.1 shows as 13.
            PonerTmp(_vhTokiTexto, Mathf.CeilToInt(valor).ToString());
        }

        // =====================================================================
        // MENSAJES EN PANTALLA: el mensaje central y los desbloqueos bajan
        // bajo la fila cuando se solapan con ella.
        // =====================================================================

        private static readonly FieldInfo CampoTextoMensaje =
            AccessTools.Field(typeof(MessageHud), "m_messageText");
        private static readonly FieldInfo CampoIconoMensaje =
            AccessTools.Field(typeof(MessageHud), "m_messageIcon");
        private static readonly FieldInfo CampoDesbloqueos =
            AccessTools.Field(typeof(MessageHud), "m_unlockMessages");

        private void MensajesBajoFila(bool fila)
        {
            var msg = MessageHud.instance;
            var campo = msg != null && CampoTextoMensaje != null
                ? CampoTextoMensaje.GetValue(msg) as Component : null;
            if (campo == null)
            {
                return;
            }
            var rt = (RectTransform)campo.transform;

            // El icono del mensaje se mueve junto con su texto.
            var campoIcono = msg != null && CampoIconoMensaje != null
                ? CampoIconoMensaje.GetValue(msg) as Image : null;
            var iconoRt = campoIcono != null ? campoIcono.rectTransform : null;

            // Original positions are captured again whenever a different message text object
            // appears.
            if (rt != _vhMensaje)
            {
                _vhMensaje = rt;
                _vhMensajeOriginal = rt.anchoredPosition;
                _vhIconoMensaje = iconoRt;
                if (iconoRt != null)
                {
                    _vhIconoOriginal = iconoRt.anchoredPosition;
                }
            }

            // Cada fotograma parte de la posición original: el desplazamiento no se acumula.
            rt.anchoredPosition = _vhMensajeOriginal;
            if (iconoRt != null)
            {
                iconoRt.anchoredPosition = _vhIconoOriginal;
            }
            if (!fila || _vhFila == null)
            {
                return;
            }

            // El hueco se mide bajo la última línea visible de la fila.
            var suelo = SueloFila();
            rt.GetWorldCorners(_vhEsquinas);
            // Top edge of the message in world space, raised to the icon's top edge when the icon
            // is higher.
            var borde = _vhEsquinas[1].y;
            if (iconoRt != null)
            {
                iconoRt.GetWorldCorners(_vhEsquinas);
                borde = Mathf.Max(borde, _vhEsquinas[1].y);
            }
            // The overlap is converted from world to local units by dividing by the scale. For
            // example, a top edge at 500 over a floor at 480 needs 26 world units, which is 13
            // local units at scale 2.
            if (borde > suelo && rt.lossyScale.y > 0f)
            {
                var hueco = borde - suelo + 6f;
                rt.anchoredPosition = _vhMensajeOriginal - new Vector2(0f, hueco / rt.lossyScale.y);
                if (iconoRt != null && iconoRt.lossyScale.y > 0f)
                {
                    iconoRt.anchoredPosition = _vhIconoOriginal - new Vector2(0f, hueco / iconoRt.lossyScale.y);
                }
            }
            // Unlock messages are handled even when the central message does not overlap.
            DesbloqueosBajo(suelo);
        }

        // Se mide en la ayuda de Q solo si de verdad se ve; en otro caso
        // vale la casilla 1, que tiene el borde inferior de la fila propia.
        private float SueloFila()
        {
            // Index 0 of the corners is bottom-left, so this returns the lower edge of the chosen
            // element.
            var marco = _vhAyuda != null && _vhAyuda.gameObject.activeInHierarchy
                ? (RectTransform)_vhAyuda.transform
                : (RectTransform)_vhCasilla[0].transform;
            marco.GetWorldCorners(_vhEsquinas);
            return _vhEsquinas[0].y;
        }

        // Cada desbloqueo se baja una sola vez, según su hueco en la lista.
        private void DesbloqueosBajo(float suelo)
        {
            var msg = MessageHud.instance;
            if (msg == null || CampoDesbloqueos == null)
            {
                return;
            }
            if (!(CampoDesbloqueos.GetValue(msg) is List<GameObject> lista))
            {
                return;
            }
            for (var i = 0; i < lista.Count; i++)
            {
                var go = lista[i];
                if (go == null || !_desbloqueosMovidos.Add(go.GetInstanceID()))
                {
                    continue; // null = hueco libre; ya tratado = ya movido
                }
                // The list index is passed so the shift accounts for the message's stacked slot.
                BajarDesbloqueo((RectTransform)go.transform, i, suelo);
            }
            // Clearing keeps the set bounded.
            if (_desbloqueosMovidos.Count > 64)
            {
                _desbloqueosMovidos.Clear();
            }
        }

        private void BajarDesbloqueo(RectTransform rt, int hueco, float suelo)
        {
            if (rt == null || rt.lossyScale.y <= 0f)
            {
                return;
            }
            rt.GetWorldCorners(_vhEsquinas);
            // The stacking step is the MessageHud unlock spacing, or 110 when there is no
            // instance, converted to world units by the scale.
            var paso = (MessageHud.instance != null ? MessageHud.instance.m_maxUnlockMsgSpace : 110)
                       * rt.lossyScale.y;
            // Predicted top edge of the message at its slot. For example, a top at 400 in slot 1
            // with a step of 110 gives 510. Over a floor at 480, it moves down (510-480+8) = 38
            // world units, divided by the scale.
            var borde = _vhEsquinas[1].y + hueco * paso;
            if (borde > suelo)
            {
                rt.anchoredPosition -= new Vector2(0f, (borde - suelo + 8f) / rt.lossyScale.y);
            }
        }

        // =====================================================================
        // VISIBILIDAD Y DESTRUCCIÓN.
        // =====================================================================

        public void SetVisible(bool visible)
        {
            // Showing only reactivates the row. The Touki bar comes back through the next Render
            // fade.
            if (_vhFila != null && _vhFila.gameObject.activeSelf != visible)
            {
                _vhFila.gameObject.SetActive(visible);
            }
            if (_vhToki != null && !visible && _vhToki.gameObject.activeSelf)
            {
                _vhToki.gameObject.SetActive(false);
            }
            if (_vhBarraGrupo != null && !visible)
            {
                _vhBarraGrupo.alpha = 1f;
            }
            // Hiding undoes every change made to game-owned objects: message positions and native
            // key labels.
            if (!visible)
            {
                if (_vhMensaje != null)
                {
                    _vhMensaje.anchoredPosition = _vhMensajeOriginal;
                }
                if (_vhIconoMensaje != null)
                {
                    _vhIconoMensaje.anchoredPosition = _vhIconoOriginal;
                }
                RestaurarTeclasValheim();
            }
        }

        /// <summary>
        /// Writes back the plain digit on each native label that differs from it.
        /// </summary>
        private void RestaurarTeclasValheim()
        {
            if (_vhBindingCache == null)
            {
                return;
            }
            for (var i = 0; i < VhPaso; i++)
            {
                var tecla = _vhBindingCache.BindingAt(i);
                if (tecla != null && tecla.text != NumN[i])
                {
                    tecla.text = NumN[i];
                }
            }
        }

        public void Destroy()
        {
            // Native state is restored before the clones are destroyed. Clearing the references
            // makes the next TryBuild rebuild everything from scratch.
            SetVisible(false);
            if (_vhFila != null)
            {
                Object.Destroy(_vhFila.gameObject);
                _vhFila = null;
            }
            if (_vhToki != null)
            {
                Object.Destroy(_vhToki.gameObject);
                _vhToki = null;
            }
            _vhBarra = null;
            _vhBindingCache = null;
        }

        private static void Apagar(Transform t)
        {
            if (t != null)
            {
                t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private static void Activar(GameObject go, bool on)
        {
            if (go != null && go.activeSelf != on)
            {
                go.SetActive(on);
            }
        }

        /// <summary>
        /// Writes only on change. A null string is stored as empty.
        /// </summary>
        private static void PonerTmp(TMP_Text t, string s)
        {
            if (t != null && t.text != s)
            {
                t.text = s ?? "";
            }
        }

        private static void SetAlfa(GameObject go, float a)
        {
            // A CanvasGroup is added to the slot on first use.
            var cg = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
            if (cg.alpha != a)
            {
                cg.alpha = a;
            }
        }

        private void PonerIcono(int i, Sprite s, Color c)
        {
            if (_vhIcono[i] == null)
            {
                return;
            }
            // Sin sprite, el icono de la casilla se oculta.
            Activar(_vhIcono[i].gameObject, s != null);
            if (s != null && _vhIcono[i].sprite != s)
            {
                _vhIcono[i].sprite = s;
            }
            if (_vhIcono[i].color != c)
            {
                _vhIcono[i].color = c;
            }
        }

        /// <summary>
        /// Offsets are relative to the given anchors. preserveAspect defaults to true, and callers
        /// turn it off for sliced frames.
        /// </summary>
        private static Image HijaImagen(Transform padre, string nombre, Sprite sprite,
            Vector2 anclaMin, Vector2 anclaMax, Vector2 desdeMin, Vector2 desdeMax)
        {
            var go = new GameObject(nombre, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(padre, false);
            rt.anchorMin = anclaMin;
            rt.anchorMax = anclaMax;
            rt.offsetMin = desdeMin;
            rt.offsetMax = desdeMax;
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        // Camino desde la raíz del árbol de la barra original hasta el nodo:
        // es el camino que trasladado al clon localiza su imagen equivalente.
        private static string Ruta(Transform t, Transform raiz)
        {
            // Builds the path from the node up to, but not including, the root. A node at
            // root/Bar/Fast yields "Bar/Fast", which Transform.Find resolves in the clone.
            var ruta = t.name;
            while (t.parent != null && t.parent != raiz)
            {
                t = t.parent;
                ruta = t.name + "/" + ruta;
            }
            return ruta;
        }
    }
}
