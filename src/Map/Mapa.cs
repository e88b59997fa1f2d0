using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PRIRONOR.Map
{
    // ============================================================
    //  PanelMapaGui — el panel como un componente nuestro.
    //
    //  Dibuja el panel mientras el mapa grande esté abierto; si no,
    //  lo cierra y se desactiva.
    // ============================================================
    internal sealed class PanelMapaGui : MonoBehaviour
    {
        private void Awake()
        {
            // With layout off, Unity skips the layout pass before each repaint, so only absolute
            // GUI calls work here; GUILayout calls would fail.
            useGUILayout = false;   // se dibuja a mano, sin el motor de layout
        }

        private void OnGUI()
        {
            try
            {
                Player jugador = Player.m_localPlayer;

                // Con un diálogo encima, sin jugador o con el mapa grande
                // cerrado, no se dibuja.
                if (MapFocusOverlay.HasModalFocus || jugador == null || MapaGeo.M == null || !MapaGeo.GrandeAbierto)
                {
                    // Closing before disabling clears any half-built state, so the next time the
                    // map opens the panel starts fresh instead of resuming mid-edit.
                    PanelMapa.Cerrado();   // por si quedó algo armado
                    // Once disabled, OnGUI no longer runs; whatever reopens the panel has to
                    // enable the component again.
                    enabled = false;
                    return;
                }

                PanelMapa.OnGUI(jugador);
            }
            catch (Exception e)
            {
                // Caught so that an error in one GUI pass is reported instead of breaking every
                // later frame.
                MapaHud.Fallo("OnGUI", e);
            }
        }
    }

    // ============================================================
    //  Harmony
    // ============================================================
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.InTextInput))]
    internal static class EscribiendoPatch
    {
        private static void Postfix(ref bool __result)
        {
            // While the panel has a text field focused, the game is told text is being typed, so
            // key presses stay with the field instead of acting as map controls.
            if (PanelMapa.Escribiendo) __result = true;
        }
    }

    // La rueda no acerca ni aleja el mapa mientras el puntero esté
    // sobre el panel.
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class RuedaPatch
    {
        private static void Postfix(ref float __result)
        {
            // Zeroing the wheel value for every caller only while the big map is open keeps
            // scrolling working everywhere else.
            if (PanelMapa.RatonEncima && Minimap.IsOpen()) __result = 0f;
        }
    }

    // Con el modificador pulsado, el clic no llega al mapa del juego.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    internal static class ClicPatch
    {
        /// <summary>
        /// Returning false skips the game's own click handler, so while the modifier is held the
        /// click goes only to the panel.
        /// </summary>
        private static bool Prefix() { return !PanelMapa.ModificadorPulsado(); }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
    internal static class DobleClicPatch
    {
        /// <summary>
        /// Also skipped while the pointer is over the panel, so a double click on the panel never
        /// reaches the map underneath.
        /// </summary>
        private static bool Prefix() { return !PanelMapa.ModificadorPulsado() && !PanelMapa.RatonEncima; }
    }

    // ============================================================
    //  Pines — qué hay en el mapa, en bonito
    // ============================================================
    internal static class Pines
    {
        public static Categoria De(Minimap.PinType t)
        {
            switch (t)
            {
                case Minimap.PinType.Icon0:
                case Minimap.PinType.Icon1:
                case Minimap.PinType.Icon2:
                case Minimap.PinType.Icon3:
                case Minimap.PinType.Icon4:
                    return Categoria.Marcas;
                case Minimap.PinType.Boss:
                    return Categoria.Jefes;
                case Minimap.PinType.Death:
                    return Categoria.Tumbas;
                case Minimap.PinType.Bed:
                    return Categoria.Camas;
                case Minimap.PinType.Player:
                    return Categoria.Jugadores;
                case Minimap.PinType.Shout:
                case Minimap.PinType.RandomEvent:
                case Minimap.PinType.Ping:
                case Minimap.PinType.EventArea:
                    return Categoria.Eventos;
                default:
                    return Categoria.Otros;
            }
        }

        // Los gritos y los pines sin tipo no se listan: no son un sitio.
        public static bool Ignorar(Minimap.PinData p)
        {
            // A null pin is ignored as well, so callers can pass whatever the map hands them.
            return p == null || p.m_type == Minimap.PinType.None || p.m_type == Minimap.PinType.Shout;
        }

        // El nombre que muestra: el del juego si tiene uno, y si no el
        // de la categoría ("Jefe", "Tumba"…).
        // Se traduce al idioma del jugador.
        public static string Nombre(Minimap.PinType tipo, string nombre)
        {
            string juego = Tr.Juego(nombre);
            // A name that is empty or only spaces falls through to the category name, so a pin is
            // never listed without a label.
            if (!string.IsNullOrEmpty(juego) && juego.Trim().Length > 0) return juego.Trim();

            switch (tipo)
            {
                case Minimap.PinType.Boss:      return Tr.Get("mapa_nombre_jefe");
                case Minimap.PinType.Death:     return Tr.Get("mapa_nombre_tumba");
                case Minimap.PinType.Bed:       return Tr.Get("mapa_nombre_cama");
                case Minimap.PinType.Player:    return Tr.Get("mapa_nombre_jugador");
                case Minimap.PinType.Ping:      return Tr.Get("mapa_nombre_ping");
                case Minimap.PinType.RandomEvent:
                case Minimap.PinType.EventArea: return Tr.Get("mapa_nombre_evento");
            }
            // Any type not named above ends up as a mark or as "other", following De.
            return De(tipo) == Categoria.Marcas ? Tr.Get("mapa_nombre_marca") : Tr.Get("mapa_nombre_otro");
        }
        public static string Nombre(Minimap.PinData p) { return p != null ? Nombre(p.m_type, p.m_name) : ""; }

        // El color de la celda dice qué es de un vistazo: oro es un sitio,
        // verde otro jugador, rojo una tumba, naranja algo que está
        // pasando, morado el destino activo.
        public static Color Color(Minimap.PinType tipo, bool destino)
        {
            // The destination colour wins over the category, so a destination placed as a mark
            // shows purple, not gold.
            if (destino) return Estilo.Mana;
            switch (De(tipo))
            {
                case Categoria.Jugadores: return Estilo.Verde;
                case Categoria.Tumbas:    return Estilo.Rojo;    // advertencia
                case Categoria.Eventos:   return Estilo.Naranja;
                default:                  return Estilo.Oro;     // marcas, jefes…: sitios del mapa
            }
        }
    }

    // ============================================================
    //  Objetivo y Seguimiento — los puntos que se siguen
    // ============================================================
    internal class Objetivo
    {
        public Minimap.PinType Tipo;
        public Vector3 Pos;            // último lugar conocido
        public string NombrePin = "";  // para reencontrarlo y para pintarlo
        public bool Destino;           // el punto del rumbo

        // el pin del juego, si todavía existe (puede ser distinto al que
        // se marcó — ver Enlazar)
        public Minimap.PinData Pin;

        public float PerdidoDesde = -1f;   // desde cuándo falta
        public bool Armado;                 // para contar una sola vez la llegada
        public float Suelo = float.NaN;     // altura del terreno, cacheada
        public float SueloHasta;

        public string Nombre { get { return Pines.Nombre(Tipo, Pin != null ? Pin.m_name : NombrePin); } }

        public Vector3 Donde { get { return Pin != null ? Pin.m_pos : Pos; } }

        // El destino muestra su símbolo. Los otros, el del juego.
        public Sprite Icono { get { return Destino && Estilo.SpriteDestino != null ? Estilo.SpriteDestino : (Pin != null ? Pin.m_icon : null); } }

        public Color Color { get { return Pines.Color(Tipo, Destino); } }
        /// <summary>
        /// A player pin with no live map pin means that player is out of range; their point is kept
        /// but shows as having no signal.
        /// </summary>
        public bool SinSenal { get { return Pin == null && Tipo == Minimap.PinType.Player; } }

        // a qué altura está — para saber si da al mismo piso, más arriba
        // o más abajo. Si el pin no trae altura (y=0), se la bajamos
        // del terreno.
        public float Altura(Vector3 jugador, float camaraY)
        {
            Vector3 p = Donde;
            // A y within 0.01 of zero counts as "no height", so a pin lying at exactly sea level
            // is also sent to the terrain lookup.
            if (Mathf.Abs(p.y) > 0.01f) return p.y;                 // trae su altura
            // Beyond 140 m the terrain may not be loaded; returning the camera height makes the
            // pin read as level with the view.
            if (MapaGeo.DistXZ(jugador, p) > 140f) return camaraY;  // muy lejos: misma referencia (la cámara)
            // The ground height is looked up at most once per second per point; NaN forces the
            // first lookup.
            if (Time.time > SueloHasta || float.IsNaN(Suelo))
            {
                SueloHasta = Time.time + 1f;
                try { Suelo = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : jugador.y; }
                catch { Suelo = jugador.y; }
                // Heights below 0.5 or above 2000 are taken as bad readings and replaced by the
                // player's own height.
                if (Suelo < 0.5f || Suelo > 2000f) Suelo = jugador.y;  // cargando, bajo el agua o cielo
            }
            return Suelo;
        }
    }

    internal static class Seguimiento
    {
        public static readonly List<Objetivo> Lista = new List<Objetivo>();
        private static readonly HashSet<long> _tumbasConocidas = new HashSet<long>();

        private const string Prefijo = "MT_Mapa_Seguir_";
        private static Player _jugador;   // el jugador dueño de la lista
        private static string _clave;     // el de ESTE personaje y ESTE mundo
        private static string _personaje; // con qué personaje está cargado
        private static bool _sucio;
        private static float _proximo;
        private static float _listoDesde;  // antes de esto no se juzga si un pin falta

        // el último mensaje, por si llega antes de que el jugador exista
        private static string _pendiente;

        // El que manda es el último agregado a la lista.
        public static Objetivo Principal { get { return Lista.Count > 0 ? Lista[Lista.Count - 1] : null; } }

        public static bool Sigue(Minimap.PinData pin) { return De(pin) != null; }

        public static Objetivo De(Minimap.PinData pin)
        {
            if (pin == null) return null;
            foreach (Objetivo o in Lista)
                if (o.Pin == pin || (o.Pin == null && o.Tipo == pin.m_type && Coincide(o, pin))) return o;
            return null;
        }

        // Los jugadores se mueven: se reconocen por el nombre. Los demás,
        // por DÓNDE estaban.
        private static bool Coincide(Objetivo o, Minimap.PinData p)
        {
            // Player pins match by exact name only, so a renamed player is no longer recognised.
            if (o.Tipo == Minimap.PinType.Player) return p.m_name == o.NombrePin;
            float dx = p.m_pos.x - o.Pos.x, dz = p.m_pos.z - o.Pos.z;
            // Squared distance on the ground plane only: 4 = 2 m squared, and height is ignored.
            return dx * dx + dz * dz < 4f;   // dos metros
        }

        // La tecla de uno solo juega como interruptor: si el pin ya se
        // sigue, se lo suelta; si no, se lo toma.
        public static void Alternar(Minimap.PinData pin)
        {
            Objetivo ya = De(pin);
            if (ya != null) Dejar(ya, true);
            else Seguir(pin, false, true);
        }

        // Agrega un punto más a la bolsa — NO reemplaza los que ya
        // estaban.
        public static Objetivo Seguir(Minimap.PinData pin, bool destino, bool avisar)
        {
            if (pin == null || Pines.Ignorar(pin)) return null;
            Objetivo existente = De(pin);
            if (existente != null) return existente;

            Objetivo o = new Objetivo
            {
                Tipo = pin.m_type, Pos = pin.m_pos,
                NombrePin = pin.m_name ?? "", Destino = destino, Pin = pin
            };

            // Ya está en el lugar: no "llega" en el primer segundo.
            Player p = Player.m_localPlayer;
            // Starts disarmed when the player is already within 1.5 times the arrival radius; for
            // example, with a 10 m radius it arms only after going beyond 15 m.
            o.Armado = p == null || MapaGeo.DistXZ(p.transform.position, o.Pos) > MapPlugin.DistanciaLlegada.Value * 1.5f;

            Lista.Add(o);

            // The config value is clamped to 1..10, so a 0 or negative setting still allows one
            // point.
            int max = Mathf.Clamp(MapPlugin.MaxSeguidos.Value, 1, 10);
            if (Lista.Count > max)
            {
                // Only one entry is dropped, which is enough because each call adds only one.
                Dejar(Lista[0], false);
                Mensaje(MessageHud.MessageType.TopLeft, Tr.Get("mapa_msg_max", max));
            }

            _sucio = true;
            if (avisar && p != null)
            {
                float d = MapaGeo.DistXZ(p.transform.position, o.Pos);
                Mensaje(MessageHud.MessageType.TopLeft, Tr.Get(destino ? "mapa_msg_destino" : "mapa_msg_siguiendo",
                    o.Nombre, MapaGeo.Distancia(d), MapaGeo.Direccion(MapaGeo.Rumbo(p.transform.position, o.Pos))));
            }
            return o;
        }

        public static void Dejar(Objetivo o, bool avisar)
        {
            // Returns without doing anything for a point that is no longer in the list, so calling
            // it twice is harmless.
            if (o == null || !Lista.Remove(o)) return;
            // Only destination pins are removed from the map, since this mod created them; other
            // followed pins belong to the game or the player.
            if (o.Destino && o.Pin != null) MapaGeo.QuitarPin(o.Pin);
            _sucio = true;
            if (avisar) Mensaje(MessageHud.MessageType.TopLeft, Tr.Get("mapa_msg_dejar", o.Nombre));
        }

        public static void DejarTodo()
        {
            if (Lista.Count == 0)
            {
                Mensaje(MessageHud.MessageType.TopLeft, Tr.Get("mapa_msg_ninguno"));
                return;
            }
            // Iterates over a copy because Dejar removes from Lista.
            foreach (Objetivo o in Lista.ToArray()) Dejar(o, false);
            Mensaje(MessageHud.MessageType.TopLeft, Tr.Get("mapa_msg_dejar_todo"));
        }

        // El destino es el que guía: un pin propio con su símbolo, que se
        // sigue como los demás.
        public static void PonerDestino(Vector3 pos)
        {
            if (MapPlugin.DestinoUnico.Value)
                foreach (Objetivo o in Lista.ToArray()) if (o.Destino) Dejar(o, false);

            Minimap.PinData pin = MapaGeo.PonerPin(pos, Minimap.PinType.Icon3, Tr.Get("mapa_destino"));
            if (pin == null) return;
            MapaGeo.CambiarIcono(pin, Estilo.SpriteDestino);
            Seguir(pin, true, true);
        }

        // Pone una marca donde está parado el jugador, con el nombre del
        // bioma.
        public static void MarcarAqui()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            // El bioma — localizado al idioma; si no se pudo, se deja nomás.
            string nombre = null;
            try
            {
                string bioma = p.GetCurrentBiome().ToString().ToLowerInvariant();
                nombre = Tr.Juego("$biome_" + bioma);
                // A result still starting with "$" or "[" means the game had no text for that key,
                // so the generic mark name is used instead.
                if (string.IsNullOrEmpty(nombre) || nombre.StartsWith("$") || nombre.StartsWith("[")) nombre = null;
            }
            catch { nombre = null; }

            Minimap.PinData pin = MapaGeo.PonerPin(p.transform.position, Minimap.PinType.Icon3, nombre ?? Tr.Get("mapa_nombre_marca"));
            if (pin != null) Mensaje(MessageHud.MessageType.TopLeft, Tr.Get("mapa_msg_marca", Pines.Nombre(pin)));
        }

        // Si el jugador está muerto o todavía no apareció, no hay donde
        // asomar el aviso: se guarda para después.
        private static void Mensaje(MessageHud.MessageType tipo, string texto)
        {
            Player p = Player.m_localPlayer;
            if (p != null && !p.IsDead()) p.Message(tipo, texto, 0, null);
            else _pendiente = texto;   // se muestra cuando vuelva a estar
        }

        // ----- los tres trabajos --------------------------------------
        public static void Actualizar()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Nothing runs until a world id exists, so points are never loaded or saved under the
            // wrong key.
            if (!Sincronizar(p)) return;

            if (_pendiente != null && !p.IsDead())
            {
                // The saved message is shown in the centre, even if it was first meant for the top
                // left.
                p.Message(MessageHud.MessageType.Center, _pendiente, 0, null);
                _pendiente = null;
            }

            if (Time.time >= _proximo)
            {
                // Relinking and arrival checks run every 0.5 s; saving still runs every frame
                // whenever something changed.
                _proximo = Time.time + 0.5f;
                Enlazar();
                if (!p.IsDead()) Llegadas(p);
            }

            // Guardar clears _sucio first, so each change is written once.
            if (_sucio) Guardar(p);
        }

        // Sincroniza el personaje y el mundo: los puntos son de cada uno,
        // no se comparten entre personajes ni entre mundos.
        private static bool Sincronizar(Player p)
        {
            string m = MundoId();
            if (m == null) return false;   // todavía no hay mundo

            string clave = Prefijo + m;
            string nombre = p.GetPlayerName();
            // A new character or world reloads the list; the same name on a new Player object (for
            // example after respawn) only rebinds it and marks the list to be saved again.
            if (clave != _clave || nombre != _personaje)
            {
                _clave = clave; _personaje = nombre; _jugador = p;
                Cargar(p);
                // For 6 s after loading, missing pins are not removed and graves are not treated
                // as new, leaving time for the game's pins to appear.
                _listoDesde = Time.time + 6f;
                // Clearing the known graves means existing ones are recorded again during the
                // grace period without being followed.
                _tumbasConocidas.Clear();   // las tumbas se vuelven a conocer
            }
            else if (p != _jugador) { _jugador = p; _sucio = true; }
            return true;
        }

        // El IDENTIFICADOR del mundo como clave de datos, no el nombre.
        private static string MundoId()
        {
            long uid = 0;
            try { if (ZNet.instance != null) uid = ZNet.instance.GetWorldUID(); } catch { uid = 0; }
            // A uid of 0 is read as "no world yet".
            if (uid == 0) return null;
            return uid.ToString(CultureInfo.InvariantCulture);
        }

        // Reconcilia los pines: si se movieron los sigue, y si hace
        // rato que desaparecieron los suelta.
        private static void Enlazar()
        {
            List<Minimap.PinData> pines = MapaGeo.Pines;
            if (pines == null) return;
            bool listo = Time.time >= _listoDesde;

            foreach (Objetivo o in Lista.ToArray())
            {
                // The linked pin is kept only while it is still on the map and still matches by
                // position or name; otherwise a new pin is searched for.
                Minimap.PinData encontrado = o.Pin != null && pines.Contains(o.Pin) && Coincide(o, o.Pin) ? o.Pin : null;
                if (encontrado == null)
                    foreach (Minimap.PinData p in pines)
                    {
                        if (p == null || p.m_type != o.Tipo || !Coincide(o, p)) continue;
                        encontrado = p; break;
                    }

                if (encontrado != null)
                {
                    if (o.Destino) MapaGeo.CambiarIcono(encontrado, Estilo.SpriteDestino);   // el juego no lo repinta
                    // Position and name follow the pin, so a moving pin or a renamed player stays
                    // tracked.
                    o.Pin = encontrado; o.Pos = encontrado.m_pos; o.NombrePin = encontrado.m_name ?? "";
                    o.PerdidoDesde = -1f;
                    continue;
                }

                o.Pin = null;
                if (o.PerdidoDesde < 0f) o.PerdidoDesde = Time.time;

                // Los jugadores no están atados a un pin del juego.
                if (o.Tipo == Minimap.PinType.Player) continue;
                // A missing non-player point is dropped only once the grace period is over and it
                // has been gone for more than 3 s.
                if (listo && Time.time - o.PerdidoDesde > 3f)
                {
                    Lista.Remove(o);
                    _sucio = true;
                }
            }

            // Tumba nueva: el pin aparece EN ESE MOMENTO y se sigue una
            // sola vez.
            _tumbasNuevas.Clear();
            foreach (Minimap.PinData pin in pines)
            {
                if (pin == null || pin.m_type != Minimap.PinType.Death) continue;
                // The key combines the rounded x (high 32 bits) and z (low bits); for example, (5,
                // 7) gives (5<<32)^7. Graves less than a metre apart share a key.
                long clave = ((long)Mathf.RoundToInt(pin.m_pos.x) << 32) ^ (uint)Mathf.RoundToInt(pin.m_pos.z);
                // Add runs first, so a grave seen during the grace period or with the setting off
                // is remembered and never followed later.
                if (_tumbasConocidas.Add(clave) && listo && MapPlugin.SeguirTumba.Value && !MapaGeo.SinMapa)
                    _tumbasNuevas.Add(pin);
            }
            // Graves are followed after the scan so that Seguir never changes pines while it is
            // being iterated.
            foreach (Minimap.PinData p in _tumbasNuevas)
                if (Seguir(p, false, false) != null) Mensaje(MessageHud.MessageType.Center, Tr.Get("mapa_msg_tumba"));
        }
        private static readonly List<Minimap.PinData> _tumbasNuevas = new List<Minimap.PinData>();

        // Cuando llega a un punto suyo, avisa y, según la configuración,
        // lo suelta.
        private static void Llegadas(Player p)
        {
            float radio = MapPlugin.DistanciaLlegada.Value;
            Vector3 pos = p.transform.position;

            foreach (Objetivo o in Lista.ToArray())
            {
                if (o.Tipo == Minimap.PinType.Player) continue;
                float d = MapaGeo.DistXZ(pos, o.Pos);

                // A disarmed point re-arms only beyond 1.5 times the radius, so standing on the
                // edge of the radius can't fire the arrival again and again.
                if (!o.Armado) { if (d > radio * 1.5f) o.Armado = true; continue; }
                if (d > radio) continue;

                o.Armado = false;
                p.Message(MessageHud.MessageType.Center, Tr.Get("mapa_msg_llegada", o.Nombre), 0, null);
                // A destination is removed if either setting is on; clearing Destino first keeps
                // the second branch from deleting the destination's own pin.
                if (o.Destino && MapPlugin.BorrarDestinoAlLlegar.Value) Dejar(o, false);
                else if (MapPlugin.QuitarAlLlegar.Value) { o.Destino = false; Dejar(o, false); }
            }
        }

        // ----- guardado ------------------------------------------------
        private static void Guardar(Player p)
        {
            _sucio = false;
            if (p == null || _clave == null) return;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Objetivo o in Lista)
            {
                // Player points are not saved because they can't be matched again after
                // reconnecting.
                if (o.Tipo == Minimap.PinType.Player) continue;   // no sobrevive al re-conectar
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(o.Tipo).Append('|')
                  .Append(o.Pos.x.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                  .Append(o.Pos.y.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                  .Append(o.Pos.z.ToString("0.##", CultureInfo.InvariantCulture)).Append('|')
                  .Append(o.Destino ? '1' : '0').Append('|')
                  .Append(Uri.EscapeDataString(o.NombrePin ?? ""));
            }
            // An empty list removes the key instead of storing an empty string.
            if (sb.Length == 0) { p.m_customData.Remove(_clave); return; }
            p.m_customData[_clave] = sb.ToString();
        }

        private static void Cargar(Player p)
        {
            Lista.Clear();
            _sucio = false;

            string raw;
            if (!p.m_customData.TryGetValue(_clave, out raw) || string.IsNullOrEmpty(raw)) return;

            foreach (string fila in raw.Split('\n'))
            {
                string[] t = fila.Split('|');
                // Rows with fewer than 6 fields are skipped; a row that fails to parse is logged
                // and skipped without dropping the others.
                if (t.Length < 6) continue;
                try
                {
                    Objetivo o = new Objetivo
                    {
                        Tipo = (Minimap.PinType)Enum.Parse(typeof(Minimap.PinType), t[0]),
                        Pos = new Vector3(
                            float.Parse(t[1], CultureInfo.InvariantCulture),
                            float.Parse(t[2], CultureInfo.InvariantCulture),
                            float.Parse(t[3], CultureInfo.InvariantCulture)),
                        Destino = t[4] == "1",
                        NombrePin = Uri.UnescapeDataString(t[5]),
                        // no está ligado a un pin: nace en ausencia y espera a Enlazar
                        Armado = false
                    };
                    Lista.Add(o);
                }
                catch (Exception e) { MapPlugin.Log.LogWarning("Punto seguido ilegible («" + fila + "»): " + e.Message); }
            }
        }
    }
}

// ================================================================
//
//  Tr — TEXTOS DEL MOD SEGÚN EL IDIOMA DEL JUEGO
//
//    - El idioma se lee del propio juego (Localization.GetSelectedLanguage).
//    - La tabla sale del recurso embebido en el dll: Translations/<idioma>.txt.
//    - Si falta una clave, cae al inglés. Si falta todo, se muestra la clave.
//    - Los textos con claves del juego ($clave) se resuelven con
//      Localization.Localize.
//
//  Uso:   Tr.Get("clave")            → "Pinned"
//         Tr.Get("clave", a, b)      → "Following X — 42 m NE"
//
// ================================================================
namespace PRIRONOR.Map
{
    internal static class Tr
    {
        private const string Fallback = "English";

        // El juego llama distinto a algunos idiomas que los ficheros de
        // traducciones.
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            { "Portuguese_European", "Portuguese_Brazilian" },
            { "Portuguese",          "Portuguese_Brazilian" },
            { "Chinese_Simplified",  "Chinese" },
            { "Chinese_Traditional", "Chinese_Trad" },
            { "ChineseTraditional",  "Chinese_Trad" }
        };

        private static readonly Dictionary<string, Dictionary<string, string>> Cache =
            new Dictionary<string, Dictionary<string, string>>();

        // El idioma se pregunta una vez por cuadro y se guarda.
        private static string _idioma;
        private static int _idiomaFrame = -1;

        // La clase del juego se busca por reflexión.
        private static MethodInfo _get, _localize;
        private static FieldInfo _instance;

        // =====================================================
        //  API pública
        // =====================================================
        public static string Get(string key)
        {
            string s;
            // Lookup order: the current language, then English, then the key itself, so a missing
            // text shows its key.
            if (Table(Idioma).TryGetValue(key, out s)) return s;
            if (Table(Fallback).TryGetValue(key, out s)) return s;
            return key;
        }

        public static string Get(string key, params object[] args)
        {
            string s = Get(key);
            // Bad placeholders in a translation return the raw text instead of throwing.
            try { return string.Format(CultureInfo.CurrentCulture, s, args); }
            catch (FormatException) { return s; }
        }

        // El idioma del juego ya en el nombre que usan los ficheros:
        // "Spanish", "German", "French_French", "Russian", etc.
        public static string Idioma
        {
            get
            {
                int frame = Time.frameCount;
                // Caching per frame keeps reflection calls to one per frame while still picking up
                // a language change on the next frame.
                if (_idioma != null && frame == _idiomaFrame) return _idioma;

                string raw = Seleccionado() ?? Fallback;
                _idiomaFrame = frame;

                string alias;
                string idioma = Aliases.TryGetValue(raw, out alias) ? alias : raw;
                _idioma = idioma;
                return idioma;
            }
        }

        // =====================================================
        //  Reflexión sobre la clase del juego
        // =====================================================
        private static bool _buscado;

        private static object Loc()
        {
            if (!_buscado)
            {
                // The reflection lookup runs only once, even if it fails, so a missing member is
                // never searched for again.
                _buscado = true;
                try
                {
                    Type t = AccessTools.TypeByName("Localization");
                    _get       = AccessTools.Method(t, "GetSelectedLanguage");
                    _localize  = AccessTools.Method(t, "Localize", new Type[] { typeof(string) });
                    _instance  = AccessTools.Field(t, "m_instance");
                }
                catch (Exception e)
                {
                    MapPlugin.Log?.LogWarning("Mapa.Tr:68: " + e.Message);
                }
            }
            try { return _instance?.GetValue(null); }
            catch { return null; }
        }

        private static string Seleccionado()
        {
            try
            {
                object loc = Loc();
                return loc != null && _get != null ? (string)_get.Invoke(loc, null) : null;
            }
            catch { return null; }
        }

        // Resuelve un texto con $claves de localización del juego.
        public static string Juego(string texto)
        {
            // Text with no '$' is returned as is without calling the game; null and empty also
            // come back unchanged.
            if (string.IsNullOrEmpty(texto) || texto.IndexOf('$') < 0) return texto;   // sin claves: nada que resolver
            try
            {
                object loc = Loc();
                return loc != null && _localize != null ? (string)_localize.Invoke(loc, new object[] { texto }) : texto;
            }
            catch { return texto; }
        }

        // =====================================================
        //  Carga del recurso embebido
        // =====================================================
        private static Dictionary<string, string> Table(string lang)
        {
            Dictionary<string, string> t;
            // Each language is read once; a language with no resource is cached as an empty table.
            if (Cache.TryGetValue(lang, out t)) return t;
            t = new Dictionary<string, string>();

            using (Stream s = ModuleResources.Open(Assembly.GetExecutingAssembly(), "Translations/" + lang + ".txt"))
            {
                if (s != null)
                    using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            line = line.Trim();
                            if (line.Length == 0 || line[0] == '#') continue;
                            int eq = line.IndexOf('=');
                            // Lines without '=', or with '=' first, are skipped; a later duplicate
                            // key overwrites the earlier one.
                            if (eq <= 0) continue;
                            // A literal "\n" in the file becomes a real line break.
                            t[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
                        }
                    }
            }

            Cache[lang] = t;
            return t;
        }
    }

    // Acceso a los recursos embebidos (Translations/*.txt) de este
    // módulo, con el prefijo del módulo delante.
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.Map/";

        internal static Stream Open(Assembly assembly, string name)
        {
            return Embedded.ResourceReader.Open(assembly, name, Prefix);
        }

        internal static string[] Names(Assembly assembly)
        {
            return Embedded.ResourceReader.Names(assembly, Prefix);
        }
    }
}
