/*
 * A MonoBehaviour drives the map overlay each frame. Update handles following, the panel state and
 * hotkeys. LateUpdate first hides or restores the game's small minimap according to modal focus,
 * then adjusts the panel's blocking and the circular minimap, and finally draws the minimap,
 * marker and compass layers onto its own overlay canvas, which is created the first time it is
 * needed. While the large map is open it enables a PanelMapaGui component on the same object
 * instead and hides the canvas. Most stages have their own try block, and their errors share one
 * throttle in Fallo.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using PRIRONOR.Foundation.Public.Diagnostics;
using PRIRONOR.Foundation.Public.Focus;

namespace PRIRONOR.Map
{
    /// <summary>
    /// La pintura: minimapa, marcadores y brújula, cada uno en su capa dentro de un lienzo propio.
    /// Con el mapa grande abierto pinta el panel aparte y oculta las capas.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    public class MapaHud : MonoBehaviour
    {
        GameObject _lienzo;
        Canvas _canvas;
        Capa _capaMinimapa, _capaMarcadores, _capaBrujula;
        /// <summary>
        /// Mirrors the canvas's enabled state so Mostrar writes only on a change. It stays false
        /// until CrearLienzo runs.
        /// </summary>
        bool _visible;
        PanelMapaGui _panel;

        // ---------- cadena segura ----------
        // Cada trozo va envuelto aparte, y los fallos se registran como mucho cada 10 s.
        static float _silencioHasta;
        void Awake()
        {
            // The pointer texture is built before any drawing can ask for it.
            MapPlayerMarker.Load();
        }
        void Start()
        {
            try { Estilo.Precargar(); }
            catch (Exception e) { Fallo("precarga", e); }
        }

        /// <summary>
        /// Brings back the small minimap's alpha so it does not stay invisible while this component
        /// is off.
        /// </summary>
        void OnDisable() { MapFocusOverlay.Restore(); }

        void OnDestroy()
        {
            MapFocusOverlay.Restore();
            MapPlayerMarker.Release();
            // The canvas and its layers live under their own object, so destroying it removes them
            // all.
            if (_lienzo != null) UnityEngine.Object.Destroy(_lienzo);
        }

        void Update()
        {
            // These share one try block, so an exception in Seguimiento also skips the panel and
            // hotkeys for that frame.
            try
            {
                Seguimiento.Actualizar();
                PanelMapa.Actualizar();
                Teclas();
            }
            catch (Exception e) { Fallo("Update", e); }
        }

        /// <summary>
        /// Drawing happens here, after the game's own Update work for the frame. Unlike the later
        /// stages, the focus refresh has no try block of its own.
        /// </summary>
        void LateUpdate()
        {
            MapFocusOverlay.Refresh();
            try { PanelMapa.AjustarBloqueo(); }
            catch (Exception e) { Fallo("bloqueo", e); }
            try { MinimapaCircular.Actualizar(); }
            catch (Exception e) { Fallo("circular", e); }
            try { Dibujar(); }
            catch (Exception e) { Fallo("dibujo", e); }
        }

        /// <summary>
        /// True while chat, the console or a text box has focus, or while the game reports text
        /// input, so hotkeys never fire while typing.
        /// </summary>
        static bool Escribiendo()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible()) return true;           // poner nombre a un pin
            return MapaGeo.EnTexto;
        }

        static void Teclas()
        {
            var p = Player.m_localPlayer;
            // Hotkeys are also ignored behind a menu or while another plugin holds modal focus.
            if (p == null || Escribiendo()
                || Menu.IsVisible()
                || MapFocusOverlay.HasModalFocus) return;

            if (Pulsada(MapPlugin.TeclaBrujula.Value))
            {
                // The toggle is stored in the configuration value itself, and a message confirms
                // the new state.
                MapPlugin.BrujulaActiva.Value = !MapPlugin.BrujulaActiva.Value;
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get(MapPlugin.BrujulaActiva.Value ? "mapa_msg_brujula_on" : "mapa_msg_brujula_off"), 0, null, false);
            }
            if (Pulsada(MapPlugin.TeclaDejarDeSeguir.Value)) Seguimiento.DejarTodo();
            if (Pulsada(MapPlugin.TeclaMarcarAqui.Value) && !p.IsDead()) Seguimiento.MarcarAqui();
        }
        /// <summary>
        /// A binding of KeyCode.None turns the key off.
        /// </summary>
        static bool Pulsada(KeyCode k) => k != KeyCode.None && ZInput.GetKeyDown(k, false);

        void CrearLienzo()
        {
            _lienzo = new GameObject("MT_Mapa_Lienzo", typeof(RectTransform));
            var t = _lienzo.transform;
            t.SetParent(transform, false);
            _canvas = _lienzo.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps this canvas above overlay canvases with lower orders.
            _canvas.sortingOrder = 30000;
            _canvas.pixelPerfect = false;
            _capaMinimapa = new Capa("Minimapa", t);
            _capaMarcadores = new Capa("Marcadores", t);
            _capaBrujula = new Capa("Brujula", t);
            _visible = true;
        }
        void Mostrar(bool v)
        {
            // Does nothing until the canvas exists, and it only enables or disables the canvas,
            // never the layers.
            if (_canvas == null || v == _visible) return;
            _visible = v;
            _canvas.enabled = v;
        }

        void Dibujar()
        {
            var p = Player.m_localPlayer;
            bool modal = MapFocusOverlay.HasModalFocus;
            // Modal focus, no player or no minimap hides everything, including the large-map path.
            if (p == null || MapaGeo.M == null || modal) { Mostrar(false); return; }

            // El grande lleva su propio panel y las capas se ocultan.
            if (MapaGeo.GrandeAbierto)
            {
                // The panel component is added once and then only re-enabled.
                if (_panel == null) _panel = gameObject.AddComponent<PanelMapaGui>();
                if (!_panel.enabled) _panel.enabled = true;
                Mostrar(false);
                return;
            }

            // With the large map closed, the layers are hidden when the player is dead, the HUD is
            // hidden, or a menu or the inventory is showing.
            if (p.IsDead() || global::Hud.instance == null || !global::Hud.instance.IsVisible() || global::Hud.IsUserHidden()
                || Menu.IsVisible()
                || InventoryGui.IsVisible()) { Mostrar(false); return; }
            if (_lienzo == null) CrearLienzo();
            Mostrar(true);

            bool sinMapa = MapaGeo.SinMapa;                                          // leer el estado una sola vez por frame
            var scope = PerfProbe.Begin(SeccionMinimapa);
            // Each layer's Comenzar and Terminar run even when its content is skipped.
            _capaMinimapa.Comenzar();
            if (!sinMapa) Minimapa.Dibujar(_capaMinimapa, p);
            _capaMinimapa.Terminar();
            PerfProbe.End(scope);

            var cam = Camera.main;
            scope = PerfProbe.Begin(SeccionMarcadores);
            _capaMarcadores.Comenzar();
            // Markers need both the map and a main camera. The compass is drawn even without a map
            // and is told about that state.
            if (!sinMapa && cam != null) Marcadores.Dibujar(_capaMarcadores, p, cam);
            _capaMarcadores.Terminar();
            PerfProbe.End(scope);

            scope = PerfProbe.Begin(SeccionBrujula);
            _capaBrujula.Comenzar();
            if (cam != null) Brujula.Dibujar(_capaBrujula, p, cam, sinMapa);
            _capaBrujula.Terminar();
            PerfProbe.End(scope);
        }

        internal static void Fallo(string donde, Exception e)
        {
            // A single shared deadline, so after one error every error from any source is dropped
            // for the next 10 s.
            if (Time.unscaledTime < _silencioHasta) return;                      // 10 s entre una y otra
            _silencioHasta = Time.unscaledTime + 10f;
            MapPlugin.Log.LogError($"PRIRONOR Mapa ({donde}): {e}");
        }
        static readonly int SeccionMinimapa = PerfProbe.Register("Map.OnGUI.Minimap");
        static readonly int SeccionMarcadores = PerfProbe.Register("Map.OnGUI.Markers");
        static readonly int SeccionBrujula = PerfProbe.Register("Map.OnGUI.Compass");
    }

    static class MapFocusOverlay
    {
        static GameObject _root;
        static CanvasGroup _group;
        static bool _hidden;
        static float _previousAlpha;
        /// <summary>
        /// Checks that the foundation plugin is loaded before calling ReadFocus, which is kept from
        /// inlining so its types are resolved only once that call actually runs.
        /// </summary>
        internal static bool HasModalFocus => Chainloader.PluginInfos.ContainsKey("elriren.mt.foundation") && ReadFocus();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool ReadFocus()
        {
            return PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetFocus(out IFocusService f) && f.HasFocus;
        }

        internal static void Refresh()
        {
            // When the minimap's small root changes or disappears, the previous one is restored
            // before the new CanvasGroup is fetched or added.
            var root = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
            if (root != _root)
            {
                Restore();
                _root = root;
                if (_root != null) _group = _root.GetComponent<CanvasGroup>() ?? _root.AddComponent<CanvasGroup>();
            }
            if (_group == null) return;
            bool modal = HasModalFocus;
            // Acts only when the focus state changes. The alpha at the moment of hiding is
            // remembered and put back when focus is released.
            if (modal == _hidden) return;
            if (modal)
            {
                _previousAlpha = _group.alpha;
                _group.alpha = 0f;
            }
            else _group.alpha = _previousAlpha;
            _hidden = modal;
        }

        internal static void Restore()
        {
            if (_hidden && _group != null) _group.alpha = _previousAlpha;
            _hidden = false;
            // Forgetting the root makes the next Refresh acquire it again.
            _root = null;
            _group = null;
        }
    }

    static class MapPanelVisuals
    {
        internal static void DrawFrame(Rect bounds, float scale)
        {
            // Lines are at least one pixel. The header band is 64 units tall and the separator
            // sits 3 units below it, both scaled.
            float line = Mathf.Max(1f, scale);
            Estilo.Marco(bounds, new Color(.13f, .095f, .065f, .98f), new Color(.43f, .33f, .22f), line);
            Estilo.Caja(new Rect(bounds.x + line, bounds.y + line, bounds.width - 2f * line, 64f * scale), new Color(.18f, .125f, .08f, .98f));
            Estilo.Caja(new Rect(bounds.x + 16f * scale, bounds.y + 67f * scale, bounds.width - 32f * scale, line), new Color(.48f, .37f, .24f, .65f));
        }
    }

    static class MapPlayerMarker
    {
        static Texture2D _pointer;
        internal static void Load()
        {
            // No texture is made when there is no graphics device.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            if (_pointer == null) _pointer = Estilo.Generar(48, PointerAlpha);
        }
        internal static void Release()
        {
            if (_pointer != null) UnityEngine.Object.Destroy(_pointer);
            _pointer = null;
        }
        /// <summary>
        /// Shape function for Estilo.Generar. It draws an arrow between y −0.55 and 0.85 that
        /// narrows toward 0.85, so at y 0 the half-width is 0.357, and it cuts a notch into the
        /// tail below y −0.12.
        /// </summary>
        static float PointerAlpha(float x, float y)
        {
            if (y < -.55f || y > .85f) return 0f;
            float width = (.85f - y) * .42f;
            if (Mathf.Abs(x) > width) return 0f;
            float notch = -.12f - y;
            return y < -.12f && Mathf.Abs(x) < notch * .65f ? 0f : 1f;
        }
        internal static void Draw(Capa ui, Vector2 center, Vector2 direction, float scale)
        {
            if (_pointer == null) return;
            // Y is negated because GUI Y grows downward, so a direction of (0, −1) gives angle 0
            // and (1, 0) gives 90.
            float angle = Mathf.Atan2(direction.x, -direction.y) * Mathf.Rad2Deg;
            float size = 18f * scale;
            // A larger dark copy drawn first, then a smaller light copy on top, gives the pointer
            // its outline.
            ui.Girado(new Rect(center.x - size / 2f, center.y - size / 2f, size, size), _pointer, angle, new Color(.08f, .06f, .04f, .95f));
            float mark = 14f * scale;
            ui.Girado(new Rect(center.x - mark / 2f, center.y - mark / 2f, mark, mark), _pointer, angle, new Color(1f, .94f, .77f));
        }
    }
}
