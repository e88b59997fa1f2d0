/*
 * Wraps the game's Minimap singleton. Private fields are read through Harmony field references
 * resolved once when the class is first used, and any of them may end up null so only the feature
 * that needs it switches off. On top of that it converts between world XZ positions and on-screen
 * GUI points of the large or small map image, using the map's world size and the image's uvRect.
 * It also finds the pin nearest a pointer, adds, removes and re-icons pins, and turns bearings and
 * distances into translated text with a per-language cache. Callers get a rect from RectGui first
 * and then pass that same image and rect to the conversion and lookup methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace PRIRONOR.Map
{
    /// <summary>
    /// Acceso al mapa del juego (pines, tamaño, desplazamiento) y conversión cuadro↔mundo.
    /// Si un campo del motor no existe, queda nulo y la parte afectada se apaga sola.
    /// </summary>
    internal static class MapaGeo
    {
        // ---------- acceso al motor, con respaldo apagable ----------
        static AccessTools.FieldRef<Minimap, T> Campo<T>(string nombre)
        {
            // A reference is returned only when the field exists and its type equals T exactly; a
            // missing field, a different type or an exception all end in the warning and null.
            try
            {
                FieldInfo f = AccessTools.Field(typeof(Minimap), nombre);
                if (f != null && f.FieldType == typeof(T)) return AccessTools.FieldRefAccess<Minimap, T>(f);
            } catch (Exception e) { MapPlugin.Log?.LogWarning($"MapaGeo:21: {e.Message}"); }
            MapPlugin.Log.LogWarning("Minimap." + nombre + " no encontrado: esa parte de PRIRONOR Mapa queda apagada.");
            return null;
        }

        public static Minimap M => Minimap.instance;

        /// <summary>
        /// Binds only a static, parameterless method returning bool. Anything else, including a
        /// lookup exception, yields null without logging.
        /// </summary>
        static Func<bool> Delegado(string nombre)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Minimap), nombre, null, null);
                return m != null && m.IsStatic && m.ReturnType == typeof(bool) && m.GetParameters().Length == 0
                    ? (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m)
                    : null;
            } catch { return null; }
        }
        /// <summary>
        /// Reads false whenever the delegate could not be bound.
        /// </summary>
        public static bool EnTexto => _enTexto != null && _enTexto();

        /// <summary>
        /// These initialisers run in textual order the first time the class is touched, so every
        /// missing field is reported once at that moment.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _pins = Campo<List<Minimap.PinData>>("m_pins");
        static readonly AccessTools.FieldRef<Minimap, int> _texTam = Campo<int>("m_textureSize");
        static readonly AccessTools.FieldRef<Minimap, float> _pixTam = Campo<float>("m_pixelSize");
        static readonly AccessTools.FieldRef<Minimap, Vector3> _offset = Campo<Vector3>("m_mapOffset");
        static readonly MethodInfo _quitarPin = AccessTools.Method(typeof(Minimap), "RemovePin", new[] { typeof(Minimap.PinData) }, null);
        static readonly Func<bool> _enTexto = Delegado("InTextInput");

        static readonly FieldInfo _sinMapa = AccessTools.Field(typeof(Game), "m_noMap");
        /// <summary>
        /// Starts at -1 so the first read always queries the game.
        /// </summary>
        static float _sinMapaHasta = -1f;
        static bool _sinMapaValor;
        public static bool SinMapa
        {
            get
            {
                // Se relee como mucho una vez por segundo.
                if (Time.unscaledTime < _sinMapaHasta) return _sinMapaValor;
                // The deadline is set before the read, so a failing read also keeps its false
                // result for a full second.
                _sinMapaHasta = Time.unscaledTime + 1f;
                // True only when the field exists, is static and currently holds true.
                try { _sinMapaValor = _sinMapa != null && _sinMapa.IsStatic && (bool)_sinMapa.GetValue(null); }
                catch { _sinMapaValor = false; }
                return _sinMapaValor;
            }
        }
        /// <summary>
        /// Gives the map's own list rather than a copy, which is what lets QuitarPin's fallback
        /// remove from it directly.
        /// </summary>
        public static List<Minimap.PinData> Pines => M != null && _pins != null ? _pins(M) : null;
        /// <summary>
        /// World edge length is the texture size times the metres per texture pixel, e.g. 1024 × 8
        /// = 8192. The fixed fallback is used when the map or either field is unavailable, or when
        /// the product is not above 1.
        /// </summary>
        public static float MundoTam
        {
            get
            {
                var m = M;
                if (m == null || _texTam == null || _pixTam == null) return 24576f;
                float t = _texTam(m) * _pixTam(m);
                return t > 1f ? t : 24576f;
            }
        }

        // ---------- tamaño ----------
        public static bool GrandeAbierto => M != null && Minimap.IsOpen();
        /// <summary>
        /// True only while the small map object is active and the large map is closed.
        /// </summary>
        public static bool MiniVisible => M != null && M.m_smallRoot != null
            && M.m_smallRoot.activeInHierarchy && !Minimap.IsOpen();

        public static RawImage ImagenGrande
        {
            get
            {
                var m = M;
                return m == null ? null : m.m_mapImageLarge;
            }
        }
        public static RawImage ImagenMini => M == null ? null : M.m_mapImageSmall;

        /// <summary>
        /// Overlay canvases must use a null camera with RectTransformUtility; other render modes
        /// use the root canvas's world camera.
        /// </summary>
        public static Camera CamaraDe(Component c)
        {
            var cv = c.GetComponentInParent<Canvas>();
            if (cv == null) return null;
            cv = cv.rootCanvas;
            return cv.renderMode == RenderMode.ScreenSpaceOverlay ? null : cv.worldCamera;
        }
        /// <summary>
        /// Produces the image rect in IMGUI coordinates, which grow downward, by flipping Unity's
        /// bottom-left screen Y against Screen.height. Corners 0 and 2 are opposite corners, and
        /// min/max keeps the rect valid even if the image is mirrored. A rect 4 px or smaller still
        /// fills r but returns false.
        /// </summary>
        public static bool RectGui(RawImage img, out Rect r)
        {
            r = default;
            if (img == null || !img.isActiveAndEnabled) return false;
            img.rectTransform.GetWorldCorners(_esq);
            var cam = CamaraDe(img);
            var p0 = RectTransformUtility.WorldToScreenPoint(cam, _esq[0]);
            var p2 = RectTransformUtility.WorldToScreenPoint(cam, _esq[2]);
            r = Rect.MinMaxRect(Mathf.Min(p0.x, p2.x), Screen.height - Mathf.Max(p0.y, p2.y),
                                Mathf.Max(p0.x, p2.x), Screen.height - Mathf.Min(p0.y, p2.y));
            return r.width > 4f && r.height > 4f;
        }
        /// <summary>
        /// A shared corner buffer, so RectGui allocates nothing per call.
        /// </summary>
        static readonly Vector3[] _esq = new Vector3[4];

        // ---------- conversión cuadro ↔ mundo ----------
        public static Vector2 MundoAGui(Vector3 w, RawImage img, Rect r)
        {
            // The world is centred on the origin, so x / tam + 0.5 is the texture coordinate 0..1.
            // Removing the uvRect offset and dividing by its width gives the fraction across the
            // visible image. Example: tam 8192, x 0, uv.x 0.25, width 0.5 gives (0.5 − 0.25) / 0.5
            // = 0.5, the horizontal centre. Points outside the visible area land outside r, since
            // nothing is clamped.
            float tam = MundoTam;
            var uv = img.uvRect;
            float fx = (w.x / tam + 0.5f - uv.x) / uv.width;
            float fz = (w.z / tam + 0.5f - uv.y) / uv.height;
            return new Vector2(r.x + fx * r.width, r.yMax - fz * r.height);
        }
        public static Vector3 GuiAMundo(Vector2 g, RawImage img, Rect r)
        {
            // The exact inverse of MundoAGui. Height is not recoverable, so Y is always 0.
            float tam = MundoTam;
            var uv = img.uvRect;
            float fx = uv.x + (g.x - r.x) / r.width * uv.width;
            float fz = uv.y + (r.yMax - g.y) / r.height * uv.height;
            return new Vector3((fx - 0.5f) * tam, 0f, (fz - 0.5f) * tam);
        }
        /// <summary>Metros del mundo que caben en un píxel de pantalla.</summary>
        public static float MetrosPorPixel(RawImage img, Rect r) => img.uvRect.width * MundoTam / Mathf.Max(1f, r.width);

        /// <summary>El pin más próximo al puntero dentro del radio dado en píxeles.</summary>
        public static Minimap.PinData PinEn(Vector2 g, RawImage img, Rect r, float radioPx)
        {
            var pins = Pines;
            if (pins == null) return null;
            var m = GuiAMundo(g, img, r);
            // The pixel radius becomes metres and is then squared, so the comparisons need no
            // square root.
            float radio = radioPx * MetrosPorPixel(img, r); radio *= radio;
            Minimap.PinData mejor = null;
            foreach (var p in pins)
            {
                if (p == null || !Elegible(p)) continue;
                float dx = p.m_pos.x - m.x, dz = p.m_pos.z - m.z;
                float d2 = dx * dx + dz * dz;
                // The radius shrinks to each better match, so the result is the nearest pin. Ties
                // keep the earlier pin, and null comes back if none lies inside the radius.
                if (d2 < radio) { radio = d2; mejor = p; }
            }
            return mejor;
        }

        // ---------- el criterio de «este no está en el mapa» ----------
        private static bool Elegible(Minimap.PinData p) => p.m_type != Minimap.PinType.None && p.m_type != Minimap.PinType.Shout;

        // ---------- desplazamiento del mapa ----------
        public static bool PuedeCentrar => _offset != null;
        public static Vector3 Desplazamiento
        {
            get => M != null && _offset != null ? _offset(M) : Vector3.zero;
            // Writes straight into the minimap's own offset. The write is silently ignored when
            // the field or map is missing, and the getter then gives zero.
            set { if (M != null && _offset != null) _offset(M) = value; }
        }

        // ---------- pines ----------
        public static Minimap.PinData PonerPin(Vector3 pos, Minimap.PinType tipo, string nombre)
        {
            if (M == null) return null;
            try
            {
                // Any exception from the game's AddPin is logged and turned into null.
                return M.AddPin(pos, tipo, nombre, true, false, 0L, default(Splatform.PlatformUserID));
            }
            catch (Exception e) { MapPlugin.Log.LogWarning($"No se pudo poner el pin: {e.Message}"); return null; }
        }

        /// <summary>
        /// Cambia el icono de un pin que ya existe, también en su elemento de interfaz si lo tiene.
        /// </summary>
        public static void CambiarIcono(Minimap.PinData pin, Sprite sprite)
        {
            // Skipping an unchanged sprite avoids touching the UI element. The element is updated
            // only when the field exists and holds an Image.
            if (pin == null || sprite == null || pin.m_icon == sprite) return;
            pin.m_icon = sprite;
            try
            {
                var img = _iconoUi?.GetValue(pin) as Image;
                if (img != null) img.sprite = sprite;
            } catch (Exception e) { MapPlugin.Log?.LogWarning($"MapaGeo:171: {e.Message}"); }
        }
        static readonly FieldInfo _iconoUi = AccessTools.Field(typeof(Minimap.PinData), "m_iconElement");

        /// <summary>Quita el pin del mapa.</summary>
        public static void QuitarPin(Minimap.PinData pin)
        {
            if (M == null || pin == null) return;
            try
            {
                // The game's RemovePin is preferred. Only when that method was not found is the
                // pin taken out of the list directly.
                if (_quitarPin != null) _quitarPin.Invoke(M, new object[] { pin });
                else                    Pines?.Remove(pin);
            }
            catch (Exception e) { MapPlugin.Log.LogWarning($"No se pudo quitar el pin: {e.Message}"); }
        }

        // ---------- direcciones ----------
        public static readonly string[] ClavesRumbo =
        {
            "mapa_dir_0", "mapa_dir_1", "mapa_dir_2", "mapa_dir_3",
            "mapa_dir_4", "mapa_dir_5", "mapa_dir_6", "mapa_dir_7",
        };

        // Metros y kilómetros ya traducidos, guardados por idioma.
        static readonly string[] _metros = new string[1000];
        /// <summary>
        /// Keyed by tenths of a kilometre.
        /// </summary>
        static readonly Dictionary<int, string> _kilometros = new Dictionary<int, string>();
        static string _idiomaDistancias;

        public static float DistXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
        /// <summary>
        /// Measured from +Z toward +X. A step to +X gives 90, to −Z gives 180, and to −X gives −90,
        /// which becomes 270.
        /// </summary>
        public static float Rumbo(Vector3 a, Vector3 b)   // 0..360, 0 es Z+
        {
            float ang = Mathf.Atan2(b.x - a.x, b.z - a.z) * Mathf.Rad2Deg;
            return ang < 0f ? ang + 360f : ang;
        }
        /// <summary>Giro en el plano de una dirección.</summary>
        public static float RumboDe(Vector3 forward)
        {
            float ang = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            return ang < 0f ? ang + 360f : ang;
        }
        /// <summary>
        /// Example: 350 / 45 = 7.78, which rounds to 8, and 8 % 8 = 0. The extra + 8 and % 8 keep
        /// negative input in range: −50 gives −1, which becomes 7.
        /// </summary>
        public static string Direccion(float rumbo) => Tr.Get(ClavesRumbo[((Mathf.RoundToInt(rumbo / 45f) % 8) + 8) % 8]);
        public static string Distancia(float m)
        {
            string idioma = Tr.Idioma;
            // Switching language discards every cached string so no text from the old language is
            // reused.
            if (!string.Equals(idioma, _idiomaDistancias, StringComparison.Ordinal))
            {
                _idiomaDistancias = idioma;
                Array.Clear(_metros, 0, _metros.Length);
                _kilometros.Clear();
            }
            // The 999.5 threshold matches the cache bound, because anything below it rounds to at
            // most 999.
            if (m < 999.5f)
            {
                int metros = Mathf.RoundToInt(m);
                // Negative rounded values are translated on each call and never cached.
                if (metros < 0 || metros >= _metros.Length) return Tr.Get("mapa_m", metros);
                return _metros[metros] ?? (_metros[metros] = Tr.Get("mapa_m", metros));
            }
            // Example: 1234 m rounds to 12 tenths and is shown with the parts 1 and 2.
            int decimas = Mathf.RoundToInt(m / 100f);
            if (_kilometros.TryGetValue(decimas, out string km)) return km;
            // Caps growth by emptying the whole cache once it holds 4096 entries.
            if (_kilometros.Count >= 4096) _kilometros.Clear();
            return _kilometros[decimas] = Tr.Get("mapa_km", decimas / 10, decimas % 10);
        }
    }
}
