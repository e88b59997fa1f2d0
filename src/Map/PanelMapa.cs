using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Map
{
    // Side panel of the large map: a searchable, filterable list of the discovered pins
    // with buttons to follow them, the on-map markers for followed targets, and a small
    // note by the cursor.
    internal static class PanelMapa
    {
        private enum Filtro
        {
            Todos,
            Marcas,
            Jefes,
            Tumbas,
            Jugadores,
            Otros,
            Siguiendo
        }

        private static readonly Filtro[] Orden = {
            Filtro.Todos, Filtro.Marcas, Filtro.Jefes, Filtro.Tumbas, Filtro.Jugadores, Filtro.Otros, Filtro.Siguiendo
        };

        private const string CampoBuscar = "MT_Mapa_Buscar";

        private static Filtro _filtro = Filtro.Todos;
        private static string _buscar = "";
        private static float _scroll;

        private class Fila
        {
            public Minimap.PinData Pin;
            public string Nombre;
            public string Sub;
            public float Dist;
            public bool Seguido;
            public bool Tachado;
            public Color Color;
        }

        private static readonly List<Fila> _filas = new List<Fila>();
        private static readonly List<Fila> _reserva = new List<Fila>();
        private static readonly int[] _cuentas = new int[Orden.Length];
        private static float _refrescar;
        private static Rect _panel, _pestana, _rectBuscar;
        private static bool _hayPanel;

        private static bool _arrastrando;
        private static float _arrastreY, _arrastreScroll;

        // Pin just jumped to, glowing on the map for a moment.
        private static Minimap.PinData _resaltado;
        private static float _resaltadoDesde = -10f;

        // Smooth trip to a map pin; dropped as soon as the large map closes.
        private static float _centrarDesde = -1f;
        private static Vector3 _desde, _hacia;

        // Invisible blocker on the map's canvas under the panel.
        private static GameObject _bloqueo;

        public static void Actualizar()
        {
            // A negative _centrarDesde means no trip is running. Both Centrar and the end of a
            // trip use this to mark idle.
            if (_centrarDesde < 0f) return;
            if (Player.m_localPlayer == null || !MapaGeo.GrandeAbierto)
            {
                _centrarDesde = -1f;
                return;
            }
            // Eases over 0.35 s with smoothstep, s = t²(3 − 2t): at t = 0.25, s ≈ 0.156, and at t
            // = 0.5, s = 0.5. This starts and ends slowly. The value is clamped to [0,1], so a
            // late frame lands exactly on _hacia.
            float t = Mathf.Clamp01((Time.unscaledTime - _centrarDesde) / 0.35f);
            float s = t * t * (3f - 2f * t);
            MapaGeo.Desplazamiento = Vector3.Lerp(_desde, _hacia, s);
            if (t >= 1f) _centrarDesde = -1f;
        }

        private static void Centrar(Vector3 pos, Player p)
        {
            if (!MapaGeo.PuedeCentrar || p == null) return;
            _desde = MapaGeo.Desplazamiento;
            // The target is stored as an offset from the player's position, the same frame
            // MapaGeo.Desplazamiento uses. Height is zeroed so only the map plane moves.
            _hacia = pos - p.transform.position;
            _hacia.y = 0f;
            _centrarDesde = Time.unscaledTime;
        }

        // Name of the modifier key the player chose for map clicks.
        public static string ModNombre => MapPlugin.ModificadorClic.Value.ToString();

        private static bool ModificadorEvento(Event e)
        {
            switch (MapPlugin.ModificadorClic.Value)
            {
                case Modificador.Alt: return e.alt;
                case Modificador.Shift: return e.shift;
                default: return e.control;
            }
        }

        public static bool ModificadorPulsado()
        {
            switch (MapPlugin.ModificadorClic.Value)
            {
                case Modificador.Alt: return ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
                case Modificador.Shift: return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
                default: return ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
            }
        }

        // Map closed: forget panel hit-tests so nothing still claims this frame, and
        // drop keyboard focus if the search box was still open so it cannot carry over.
        public static void Cerrado()
        {
            if (Escribiendo)
            {
                GUI.FocusControl(null);
                GUIUtility.keyboardControl = 0;
            }
            _arrastrando = RatonEncima = Escribiendo = false;
            _hayPanel = false;
            _refrescar = 0f;
        }

        // True while the panel or its toggle tab is under the cursor, so a click near
        // it opens/closes the menu instead of setting a destination behind the menu.
        public static bool RatonEncima;

        // True while the search box owns the keyboard. Set at the end of every
        // frame pass — AFTER the panel and its TextField have had a chance to
        // receive/claim focus — so the map input handler always sees the fresh value.
        public static bool Escribiendo;

        // All of the map's screen drawing happens here: the panel, the list, the
        // per-pin overlays and the cursor note.
        public static void OnGUI(Player p)
        {
            RawImage img = MapaGeo.ImagenGrande;
            Rect mapa;
            if (!MapaGeo.RectGui(img, out mapa))
            {
                Cerrado();
                return;
            }

            float s = Estilo.S;
            Event e = Event.current;
            Vector2 raton = e.mousePosition;
            // The map's window, clamped to the screen. The panel is pinned a margin from
            // the chosen edge, at most 390x780; the folded tab sits in the same corner.
            Rect win = Rect.MinMaxRect(
                Mathf.Max(mapa.xMin, 0f), Mathf.Max(mapa.yMin, 0f),
                Mathf.Min(mapa.xMax, Screen.width), Mathf.Min(mapa.yMax, Screen.height));
            bool derecha = MapPlugin.PanelLado.Value == Lado.Derecha;
            const float margen = 18f;
            const float mitadWin = 0.45f;
            // Width is capped at 390 scaled pixels or 45% of the visible map, whichever is
            // smaller, so the map stays usable on narrow windows.
            float pw = Mathf.Min(390f * s, win.width * mitadWin);
            float ph = Mathf.Min(win.height - 150f * s, 780f * s);
            float py = win.y + 20f * s;
            _panel = new Rect(derecha ? win.xMax - pw - margen * s : win.x + margen * s, py, pw, ph);
            string lblOpen = (derecha ? "« " : "") + Tr.Get("mapa_desplegar") + (derecha ? "" : " »");
            float lblOpenW = Estilo.Medir(lblOpen, 14f * s, true).x;
            float tabPad = 12f * s;
            float tw = lblOpenW + tabPad * 2f;
            _pestana = new Rect(derecha ? win.xMax - tw - margen * s : win.x + margen * s, py, tw, 30f * s);
            // The panel is dropped entirely when fewer than 200 scaled pixels of height are left
            // for it.
            _hayPanel = MapPlugin.PanelActivo.Value && ph > 200f * s;
            bool plegado = MapPlugin.PanelPlegado.Value;
            // The hit area follows the fold state, so a folded panel only claims its tab.
            RatonEncima = _hayPanel && (plegado ? _pestana : _panel).Contains(raton);

            // A modified click on the map sets or drops a destination.
            if (e.type == EventType.MouseDown && e.button == 0 && mapa.Contains(raton) && !RatonEncima && ModificadorEvento(e))
            {
                ClicMapa(raton, img, mapa);
                e.Use();
            }

            // Click OUTSIDE the search box to give the keyboard back, and hit
            // Enter/Esc to do the same.
            if (Escribiendo
                && (e.type == EventType.MouseDown && !_rectBuscar.Contains(raton)
                    || (e.type == EventType.KeyDown &&
                        (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))))
            {
                GUI.FocusControl(null);
                GUIUtility.keyboardControl = 0;
                // Only key presses are consumed. A mouse press that leaves the box still goes on
                // to whatever it landed on.
                if (e.type == EventType.KeyDown) e.Use();
            }

            if (e.type == EventType.Repaint) SobreElMapa(p, img, mapa);

            if (_hayPanel)
            {
                if (plegado)
                {
                    if (GUI.Button(_pestana, lblOpen, Estilo.Boton(14f * s)))
                        MapPlugin.PanelPlegado.Value = false;
                }
                else Panel(p);
            }

            // Sample AFTER Panel() ran, so the result reflects the current frame and
            // not the one before.
            Escribiendo = _hayPanel && !plegado && GUI.GetNameOfFocusedControl() == CampoBuscar;

            // Note by the cursor while it is over the map itself.
            if (e.type == EventType.Repaint && MapPlugin.InfoCursor.Value
                && mapa.Contains(raton) && !RatonEncima)
                InfoCursor(p, img, mapa, raton);
        }

        private static void ClicMapa(Vector2 raton, RawImage img, Rect mapa)
        {
            Minimap.PinData exacto = MapaGeo.PinEn(raton, img, mapa, 14f * Estilo.S);
            if (exacto != null) Seguimiento.Alternar(exacto);
            else Seguimiento.PonerDestino(MapaGeo.GuiAMundo(raton, img, mapa));
            _refrescar = 0f;
        }

        // On-map markers for every tracked pin: a line from the player's own dot to it,
        // each in its own colour, a turning ring on it, and an arrow pinned to the
        // window's edge for any that have wandered off the board.
        private static void SobreElMapa(Player p, RawImage img, Rect mapa)
        {
            float s = Estilo.S;
            Vector2 desde = MapaGeo.MundoAGui(p.transform.position, img, mapa);
            Objetivo principal = Seguimiento.Principal;
            float borde = 16f * s;
            Rect campo = new Rect(mapa.x + borde, mapa.y + borde,
                                  mapa.width - 2f * borde, mapa.height - 2f * borde);
            foreach (Objetivo o in Seguimiento.Lista)
            {
                Vector2 quien = MapaGeo.MundoAGui(o.Donde, img, mapa);
                Color c = o.Color;
                float fuera = o.SinSenal ? 0.5f : 1f;
                Vector2 hasta = quien - desde;
                // Lines are skipped within 30 px. The 14 px and 18 px insets would otherwise cross
                // or swallow a short line.
                if (MapPlugin.LineasMapa.Value && hasta.magnitude > 30f * s)
                {
                    // Run the lines from one dot's edge to the other's, so you can see a
                    // direction without staring at the two dots overlapping.
                    Estilo.LineaDiscontinua(desde + hasta.normalized * 14f * s,
                                            quien - hasta.normalized * 18f * s,
                                            Mathf.Max(1.5f, 2.5f * s), 10f * s, 7f * s,
                                            new Color(c.r, c.g, c.b, 0.75f * fuera), campo);
                }

                if (campo.Contains(quien))
                {
                    float d = (o == principal ? 46f : 38f) * s;
                    Estilo.Girado(new Rect(quien.x - d / 2f, quien.y - d / 2f, d, d),
                                  Estilo.Circulo, Time.unscaledTime * 25f % 360f,
                                  new Color(c.r, c.g, c.b, 0.95f * fuera));
                    continue;
                }

                // Off the board: an arrow on the window's edge, pointing the way.
                Vector2 from = quien - campo.center;
                // A target on the centre has no direction to point, and normalizing a zero vector
                // would give nothing useful.
                if (from.sqrMagnitude < 1f) continue;
                // This scales the offset from the centre until it first touches an edge of campo.
                // For an 800×600 campo and from = (800,100): tx = 400/800 = 0.5 and ty = 300/100 =
                // 3. The smaller value, 0.5, puts the arrow on the right edge at (400,50) from the
                // centre.
                float tx = campo.width / 2f / Mathf.Max(0.001f, Mathf.Abs(from.x));
                float ty = campo.height / 2f / Mathf.Max(0.001f, Mathf.Abs(from.y));
                Estilo.FlechaHacia(campo.center + from * Mathf.Min(tx, ty), from.normalized,
                                   22f * s, new Color(c.r, c.g, c.b, fuera));
            }

            // The glow lasts 1.6 s. The -10 start value keeps pulso above 1, so nothing glows
            // before the first jump.
            float pulso = (Time.unscaledTime - _resaltadoDesde) / 1.6f;
            if (_resaltado != null && pulso >= 0f && pulso < 1f)
            {
                Vector2 c = MapaGeo.MundoAGui(_resaltado.m_pos, img, mapa);
                // The ring shrinks from 110 to 40 along a square root, so it closes fast at first.
                // At pulso = 0.25 it is already 75.
                float r = Mathf.Lerp(110f, 40f, Mathf.Sqrt(pulso)) * s;
                Estilo.Girado(new Rect(c.x - r / 2f, c.y - r / 2f, r, r), Estilo.Circulo,
                              -Time.unscaledTime * 60f % 360f,
                              new Color(Estilo.Oro.r, Estilo.Oro.g, Estilo.Oro.b, 1 - pulso * 0.7f));
            }
        }

        // A small note by the cursor: where it points, and what pressing the mod's
        // click on the map would do right now.
        private static void InfoCursor(Player p, RawImage img, Rect mapa, Vector2 raton)
        {
            float s = Estilo.S;
            Vector3 desde = p.transform.position;
            Minimap.PinData bajo = MapaGeo.PinEn(raton, img, mapa, 14f * s);
            Vector3 hacia = bajo != null ? bajo.m_pos : MapaGeo.GuiAMundo(raton, img, mapa);
            string nombre = bajo != null ? Pines.Nombre(bajo) : null;
            string linea = MapaGeo.Distancia(MapaGeo.DistXZ(desde, hacia)) + "  ·  " +
                           MapaGeo.Direccion(MapaGeo.Rumbo(desde, hacia));
            string pista = bajo != null
                ? Tr.Get(Seguimiento.Sigue(bajo) ? "mapa_cursor_dejar" : "mapa_cursor_seguir", ModNombre)
                : Tr.Get("mapa_cursor_destino", ModNombre);

            float fTit = 15f * s, fCuerpo = 13f * s, fPista = 12f * s, alto = 18f * s;
            float ancho = Mathf.Max(Estilo.Medir(linea, fCuerpo, false).x,
                                    Estilo.Medir(pista, fPista, false).x);
            if (nombre != null) ancho = Mathf.Max(ancho, Estilo.Medir(nombre, fTit, true).x);
            ancho += 20f * s;
            float alto2 = alto * (nombre != null ? 3f : 2f) + 10f * s;
            float x = raton.x + 22f * s, y = raton.y + 18f * s;
            // When the note would run off the right or bottom edge, it flips to the other side of
            // the cursor.
            if (x + ancho > Screen.width - 4f) x = raton.x - ancho - 12f * s;
            if (y + alto2 > Screen.height - 4f) y = raton.y - alto2 - 8f * s;
            Estilo.Marco(new Rect(x, y, ancho, alto2), new Color(0.085f, 0.067f, 0.05f, 0.88f),
                         new Color(Estilo.OroTenue.r, Estilo.OroTenue.g, Estilo.OroTenue.b, 0.9f), 1f);
            float yy = y + 5f * s;
            if (nombre != null)
            {
                Estilo.Texto(new Rect(x + 10f * s, yy, ancho, alto), nombre, fTit, Estilo.Oro, TextAnchor.MiddleLeft, true);
                yy += alto;
            }

            Estilo.Texto(new Rect(x + 10f * s, yy, ancho, alto), linea, fCuerpo, Estilo.Claro, TextAnchor.MiddleLeft);
            yy += alto;
            Estilo.Texto(new Rect(x + 10f * s, yy, ancho, alto), pista, fPista, Estilo.Gris, TextAnchor.MiddleLeft);
        }

        private static Filtro FiltroDe(Minimap.PinType t)
        {
            switch (Pines.De(t))
            {
                case Categoria.Marcas: return Filtro.Marcas;
                case Categoria.Jefes: return Filtro.Jefes;
                case Categoria.Tumbas: return Filtro.Tumbas;
                case Categoria.Jugadores: return Filtro.Jugadores;
                default: return Filtro.Otros;
            }
        }

        private static string Etiqueta(Filtro f)
        {
            switch (f)
            {
                case Filtro.Marcas: return Tr.Get("mapa_cat_marcas");
                case Filtro.Jefes: return Tr.Get("mapa_cat_jefes");
                case Filtro.Tumbas: return Tr.Get("mapa_cat_tumbas");
                case Filtro.Jugadores: return Tr.Get("mapa_cat_jugadores");
                case Filtro.Otros: return Tr.Get("mapa_cat_otros");
                case Filtro.Siguiendo: return Tr.Get("mapa_cat_siguiendo");
                default: return Tr.Get("mapa_cat_todos");
            }
        }

        // Rebuild the visible list from the game's own discovered-pin list, filtered by
        // category and the free-text search. The pin list is small; this is cheap.
        private static void Reconstruir(Player p)
        {
            // Keep the old rows' objects for reuse instead of allocating new ones.
            _reserva.AddRange(_filas);
            _filas.Clear();
            Array.Clear(_cuentas, 0, _cuentas.Length);
            List<Minimap.PinData> mios = MapaGeo.Pines;
            if (mios == null) return;
            string filtro = (_buscar ?? "").Trim().ToLowerInvariant();
            Vector3 desde = p.transform.position;
            foreach (Minimap.PinData pin in mios)
            {
                if (Pines.Ignorar(pin)) continue;
                string nombre = Pines.Nombre(pin);
                if (filtro.Length > 0 && nombre.ToLowerInvariant().IndexOf(filtro, StringComparison.Ordinal) < 0) continue;
                Filtro f = FiltroDe(pin.m_type);
                Objetivo o = Seguimiento.De(pin);
                // Counts are taken before the category test below, so every filter button shows
                // how many pins match the search alone. This does not depend on which filter is
                // active.
                _cuentas[0]++;
                _cuentas[(int)f]++;
                if (o != null) _cuentas[(int)Filtro.Siguiendo]++;
                if (_filtro != Filtro.Todos && _filtro != f && (_filtro != Filtro.Siguiendo || o == null)) continue;
                float dist = MapaGeo.DistXZ(desde, pin.m_pos);
                Fila fila;
                if (_reserva.Count > 0)
                {
                    fila = _reserva[_reserva.Count - 1];
                    _reserva.RemoveAt(_reserva.Count - 1);
                }
                else
                {
                    fila = new Fila();
                }
                fila.Pin = pin;
                fila.Nombre = nombre;
                fila.Dist = dist;
                fila.Seguido = o != null;
                fila.Tachado = pin.m_checked;
                fila.Color = o != null ? o.Color : Pines.Color(pin.m_type, false);
                fila.Sub = MapaGeo.Distancia(dist) + "  ·  " +
                           MapaGeo.Direccion(MapaGeo.Rumbo(desde, pin.m_pos)) +
                           (pin.m_checked ? "  ·  " + Tr.Get("mapa_tachado") : "");
                _filas.Add(fila);
            }

            // Nearest first. Pins at equal distance have no fixed order between rebuilds.
            _filas.Sort((a, b) => a.Dist.CompareTo(b.Dist));
        }

        // The title, the summary, the search box and the type buttons stack down from the
        // top, the action buttons sit at the bottom, and the list fills what is left
        // inside a clipped group, so its rows move together.
        private static void Panel(Player p)
        {
            float s = Estilo.S;
            Event e = Event.current;
            Rect v = _panel;
            // Rebuilds only on Repaint (PanelMapaGui turns the layout pass off, so no Layout event
            // comes), at most every 0.3 s, so the clicks after it hit the rows that were drawn.
            // Setting _refrescar to 0 forces a rebuild on the next Repaint.
            if (e.type == EventType.Repaint && Time.unscaledTime >= _refrescar)
            {
                _refrescar = Time.unscaledTime + 0.3f;
                Reconstruir(p);
            }

            if (e.type == EventType.Repaint)
            {
                MapPanelVisuals.DrawFrame(v, s);
                Estilo.Caja(new Rect(v.x + 6f * s, v.y + 6f * s, v.width - 12f * s, 1f),
                            new Color(Estilo.Oro.r, Estilo.Oro.g, Estilo.Oro.b, 0.25f));
            }

            float x = v.x + 14f * s, w = v.width - 28f * s;
            float y = v.y + 12f * s;

            // Title and fold button
            Estilo.Texto(new Rect(x, y, w - 34f * s, 26f * s), Tr.Get("mapa_titulo"), 19f * s,
                         Estilo.Oro, TextAnchor.MiddleLeft, true, true);
            if (GUI.Button(new Rect(v.xMax - 14f * s - 28f * s, y, 28f * s, 26f * s),
                           new GUIContent(MapPlugin.PanelLado.Value == Lado.Izquierda ? "»" : "«", Tr.Get("mapa_plegar")),
                           Estilo.Boton(15f * s)))
                MapPlugin.PanelPlegado.Value = true;
            y += 27f * s;
            Estilo.Texto(new Rect(x, y, w, 18f * s), Tr.Get("mapa_resumen", _cuentas[0], Seguimiento.Lista.Count),
                         12f * s, Estilo.Gris, TextAnchor.MiddleLeft);
            y += 24f * s;

            // Search
            _rectBuscar = new Rect(x, y, w - 34f * s, 30f * s);
            GUI.SetNextControlName(CampoBuscar);
            string buscar = GUI.TextField(_rectBuscar, _buscar ?? "", 40, Estilo.Campo(14f * s));
            // A new search text forces a rebuild and returns the list to the top, since the old
            // scroll offset may point past the new rows.
            if (buscar != _buscar) { _buscar = buscar; _refrescar = 0f; _scroll = 0f; }
            if (string.IsNullOrEmpty(_buscar) && GUI.GetNameOfFocusedControl() != CampoBuscar)
                Estilo.Texto(new Rect(_rectBuscar.x + 9f * s, _rectBuscar.y, _rectBuscar.width - 12f * s, _rectBuscar.height),
                             Tr.Get("mapa_buscar"), 13f * s, new Color(0.5f, 0.46f, 0.4f), TextAnchor.MiddleLeft, false, true);
            // The clear button is disabled while there is nothing to clear.
            GUI.enabled = !string.IsNullOrEmpty(_buscar);
            if (GUI.Button(new Rect(_rectBuscar.xMax + 4f * s, y, 30f * s, 30f * s), "×", Estilo.Boton(16f * s)))
            { _buscar = ""; _refrescar = 0f; GUI.FocusControl(null); }
            GUI.enabled = true;
            y += 38f * s;

            // Type filters, wrapped onto as many rows as the width needs
            float fx = x, fh = 24f * s;
            foreach (Filtro f in Orden)
            {
                string lbl = Etiqueta(f) + "  " + _cuentas[(int)f];
                float bw = Estilo.Medir(lbl, 12f * s, false).x + 16f * s;
                // The fx > x test keeps at least one button on every row, even one wider than the
                // panel, so wrapping cannot loop on an empty row.
                if (fx + bw > x + w && fx > x)
                {
                    fx = x;
                    y += fh + 5f * s;
                }

                if (GUI.Button(new Rect(fx, y, bw, fh), lbl, Estilo.Boton(12f * s, _filtro == f)))
                {
                    _filtro = f;
                    _refrescar = 0f;
                    _scroll = 0f;
                }

                fx += bw + 5f * s;
            }

            y += fh + 10f * s;

            // Action buttons pinned to the bottom; the free list fills what is left between.
            float botonesH = 176f * s;
            float by = v.yMax - botonesH;
            if (GUI.Button(new Rect(x, by, w, 32f * s), Tr.Get("mapa_centrar"), Estilo.Boton(13f * s)))
                Centrar(p.transform.position, p);
            by += 38f * s;
            if (GUI.Button(new Rect(x, by, w, 32f * s), Tr.Get("mapa_marcar_aqui"), Estilo.Boton(13f * s)))
            { Seguimiento.MarcarAqui(); _refrescar = 0f; }
            by += 38f * s;
            GUI.enabled = Seguimiento.Lista.Count > 0;
            if (GUI.Button(new Rect(x, by, w, 30f * s), Tr.Get("mapa_dejar_todo", Seguimiento.Lista.Count), Estilo.Boton(13f * s)))
            { Seguimiento.DejarTodo(); _refrescar = 0f; }
            GUI.enabled = true;
            by += 36f * s;
            Estilo.Parrafo(new Rect(x, by, w, v.yMax - by - 6f * s), Tr.Get("mapa_ayuda", ModNombre),
                           12f * s, Estilo.Gris);

            // The list takes whatever height is left between the filters and the fixed 176 px
            // button block. Lista gives up when that is under 40.
            Lista(new Rect(x - 4f * s, y, w + 8f * s, v.yMax - botonesH - 8f * s - y), p);
        }

        private static void Lista(Rect lista, Player p)
        {
            if (lista.height < 40f) return;
            float s = Estilo.S;
            Event e = Event.current;
            float alto = 46f * s;
            float total = _filas.Count * alto;
            float max = Mathf.Max(0f, total - lista.height);
            bool desborda = max > 0f;
            float ancho = desborda ? 6f * s : 0f;
            if (e.type == EventType.ScrollWheel && lista.Contains(e.mousePosition))
            {
                _scroll += e.delta.y * 16f * s;
                e.Use();
            }
            if (e.type == EventType.Repaint) Estilo.Caja(lista, new Color(0, 0, 0, 0.25f));

            if (desborda)
            {
                Rect barra = new Rect(lista.xMax - ancho, lista.y, ancho, lista.height);

                // Thumb: its size is how much of the list is on screen, its place how far down it is.
                float largo = Mathf.Max(24f * s, lista.height * lista.height / total);
                // Kept at least 1 so the divisions below never divide by zero when the thumb fills
                // the bar.
                float rueda = Mathf.Max(1f, barra.height - largo);
                float yPulgar = barra.y + rueda * Mathf.Clamp01(_scroll / max);
                Rect pulgar = new Rect(barra.x, yPulgar, ancho, largo);

                if (e.type == EventType.MouseDown && e.button == 0 && barra.Contains(e.mousePosition))
                {
                    if (!pulgar.Contains(e.mousePosition))
                        _scroll = (e.mousePosition.y - barra.y - largo / 2f) / rueda * max;
                    _arrastrando = true;
                    _arrastreY = e.mousePosition.y;
                    // The drag baseline is clamped, so a jump past either end does not offset the
                    // drag.
                    _arrastreScroll = Mathf.Clamp(_scroll, 0f, max);
                    e.Use();
                }
                else if (_arrastrando && e.type == EventType.MouseDrag)
                {
                    _scroll = _arrastreScroll + (e.mousePosition.y - _arrastreY) / rueda * max;
                    e.Use();
                }
                if (e.type == EventType.Repaint)
                {
                    Estilo.Caja(barra, new Color(0, 0, 0, 0.35f));
                    Estilo.Caja(pulgar, _arrastrando || pulgar.Contains(e.mousePosition) ? Estilo.Oro : Estilo.OroTenue);
                }
            }
            // rawType catches the release even when another control has already used the event, so
            // a drag never stays stuck on.
            if (e.rawType == EventType.MouseUp) _arrastrando = false;
            // Every change above, from the wheel, a jump or a drag, is brought back into [0, max]
            // here, once per event.
            _scroll = Mathf.Clamp(_scroll, 0f, max);

            GUI.BeginGroup(lista);
            if (_filas.Count == 0)
                Estilo.Texto(new Rect(0f, 12f * s, lista.width, 24f * s), Tr.Get("mapa_vacio"),
                             13f * s, Estilo.Gris, TextAnchor.UpperCenter);

            // Only rows that intersect the view are drawn. The +1 covers a row cut at both the top
            // and the bottom.
            int primera = Mathf.Max(0, Mathf.FloorToInt(_scroll / alto));
            int ultima = Mathf.Min(_filas.Count, primera + Mathf.CeilToInt(lista.height / alto) + 1);
            for (int i = primera; i < ultima; i++)
                DibujarFila(_filas[i], new Rect(0f, i * alto - _scroll, lista.width - ancho - 2f * s, alto - 2f * s), i, p);
            GUI.EndGroup();
        }

        private static void DibujarFila(Fila f, Rect rf, int i, Player p)
        {
            float s = Estilo.S;
            Event e = Event.current;
            bool raton = rf.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                Color fondo = f.Seguido
                    ? new Color(f.Color.r, f.Color.g, f.Color.b, 0.14f)
                    : i % 2 == 0 ? new Color(1, 1, 1, 0.035f) : new Color(0, 0, 0, 0);
                if (raton) fondo = new Color(1, 1, 1, 0.09f);
                Estilo.Caja(rf, fondo);
                if (f.Seguido)
                {
                    Estilo.Caja(new Rect(rf.x, rf.y, 3f * s, rf.height), f.Color);
                }
            }

            float lado = 28f * s;
            Rect ic = new Rect(rf.x + 9f * s, rf.y + (rf.height - lado) / 2f, lado, lado);
            Rect bt = new Rect(rf.xMax - 86f * s, rf.y + (rf.height - 26f * s) / 2f, 80f * s, 26f * s);
            // While tracking, the same button doubles as the stop.
            string btlbl = f.Seguido ? Tr.Get(bt.Contains(e.mousePosition) ? "mapa_dejar" : "mapa_siguiendo") : Tr.Get("mapa_seguir");
            if (GUI.Button(bt, btlbl, Estilo.Boton(12f * s, f.Seguido)))
            { Seguimiento.Alternar(f.Pin); f.Seguido = !f.Seguido; _refrescar = 0f; }

            if (e.type == EventType.Repaint)
            {
                Estilo.Icono(ic, f.Pin.m_icon, new Color(1, 1, 1, f.Tachado ? 0.45f : 1f));
                float tx = ic.xMax + 9f * s, tw = bt.x - tx - 6f * s;
                Estilo.Texto(new Rect(tx, rf.y + 4f * s, tw, 21f * s), f.Nombre, 14f * s,
                             f.Tachado ? Estilo.Gris : (f.Seguido ? f.Color : Estilo.Claro), TextAnchor.MiddleLeft, true, true);
                Estilo.Texto(new Rect(tx, rf.y + 24f * s, tw, 18f * s), f.Sub, 12f * s,
                             Estilo.Gris, TextAnchor.MiddleLeft, false, true);
            }

            // Clicking the row itself travels to the pin and makes it glow for a moment.
            if (GUI.Button(rf, GUIContent.none, Estilo.Invisible))
            {
                Centrar(f.Pin.m_pos, p);
                _resaltado = f.Pin;
                _resaltadoDesde = Time.unscaledTime;
            }
        }

        // Keeps a transparent raycast target on the large map's canvas exactly under the
        // panel (or its folded tab), so clicks there do not also reach the map behind it.
        public static void AjustarBloqueo()
        {
            Minimap m = MapaGeo.M;
            if (m == null || m.m_largeRoot == null) return;
            // The blocker is rebuilt whenever the map root is replaced, since the old one would
            // sit on a different canvas.
            if (_bloqueo == null || _bloqueo.transform.parent != m.m_largeRoot.transform)
            {
                if (_bloqueo != null) UnityEngine.Object.Destroy(_bloqueo);
                _bloqueo = new GameObject("MT_Mapa_Bloqueo", typeof(RectTransform));
                _bloqueo.transform.SetParent(m.m_largeRoot.transform, false);
                Image imagen = _bloqueo.AddComponent<Image>();
                imagen.color = new Color(0f, 0f, 0f, 0f);
                imagen.raycastTarget = true;
            }

            Rect zona = MapPlugin.PanelPlegado.Value ? _pestana : _panel;
            // Nothing is blocked while the panel is hidden, the large map is closed, or the zone
            // has no width yet.
            bool activo = _hayPanel && MapaGeo.GrandeAbierto && zona.width > 1f;
            if (_bloqueo.activeSelf != activo) _bloqueo.SetActive(activo);
            if (!activo) return;

            RectTransform rt = (RectTransform)_bloqueo.transform;
            RectTransform padre = rt.parent as RectTransform;
            if (padre == null) return;
            // As the last sibling it is raycast ahead of the map image under it.
            if (rt.GetSiblingIndex() != padre.childCount - 1) rt.SetAsLastSibling();

            // GUI rects run top-down, screen points bottom-up.
            Camera cam = MapaGeo.CamaraDe(padre);
            // GUI y grows downward and screen y grows upward, so the panel's bottom edge becomes
            // the lower screen point.
            Vector2 abajo = new Vector2(zona.xMin, Screen.height - zona.yMax);
            Vector2 arriba = new Vector2(zona.xMax, Screen.height - zona.yMin);
            Vector2 desde;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(padre, abajo, cam, out desde)) return;
            Vector2 hasta;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(padre, arriba, cam, out hasta)) return;
            // With the anchors at the parent's pivot and a bottom-left pivot, anchoredPosition
            // equals the local point. The rect then spans exactly from desde to hasta.
            rt.anchorMin = rt.anchorMax = padre.pivot;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = desde;
            rt.sizeDelta = hasta - desde;
        }
    }
}
