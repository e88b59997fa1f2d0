using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Map;

// Cabecera tipo compás: banda con los rumbos y, sobre ella, el objetivo principal y los secundarios rodeados de
// pines cercanos. Se dibuja en el HUD, así que se ve sin mapa abierto. Solo lee posiciones.
internal static class Brujula
{
    // Lo que se ve de un vistazo: más que eso son puntos que no se distinguen.
    const int MaxCerca = 32;
    // El cálculo recorre toda la lista, así que se hace cuatro veces por segundo, no por frame.
    static float _proximo;
    /// <summary>
    /// Shared between frames and replaced only by Recalcular, so the drawing loop never allocates.
    /// </summary>
    static readonly List<Minimap.PinData> _cerca = new List<Minimap.PinData>();
    // Los grados solo cambian una vez por grado del jugador: se evita un ToString por frame.
    static readonly string[] _grados = new string[360];
    // Repintar la línea principal son dos TextMeshPro.SetText por frame aunque el texto no cambie.
    static string _lineaNombre, _lineaDistancia, _lineaSinSenal, _linea;
    static bool _lineaSinSenalActiva;

    // 'soloRumbos': la cabecera se queda solo con los rumbos y la flecha del rumbo actual.
    public static void Dibujar(Capa ui, Player p, Camera cam, bool soloRumbos)
    {
        if (!MapPlugin.BrujulaActiva.Value) return;

        // Tamaño en proporción a la altura de pantalla, no el pixel fijo de siempre.
        float S = Estilo.S;
        // The band never exceeds the screen minus a 20-pixel margin on each side.
        float ancho = Mathf.Min(MapPlugin.BrujulaAncho.Value * S, Screen.width - 40f);
        float alto = 30f * S;
        // Más abajo si el HUD ya tiene otra brújula en ese sitio.
        float y = (MapPlugin.BrujulaY.Value + (MapPlugin.ConHudCompass ? 72f : 0f)) * S;
        float x = Screen.width / 2f;

        // The field is kept between 90 and 360 degrees and stored as a half-width: 180 gives 90
        // either side.
        float campo = Mathf.Clamp(MapPlugin.BrujulaCampo.Value, 90f, 360f) / 2f;
        float rumboYo = MapaGeo.RumboDe(cam.transform.forward);
        // Pixels per degree; 14 units are kept at each end so edge icons stay inside the band.
        float aPx = (ancho / 2f - 14f * S) / campo;
        Vector3 yo = p.transform.position;

        ui.Alfa = Mathf.Clamp(MapPlugin.BrujulaOpacidad.Value, 0.2f, 1f);

        Rect banda = new Rect(x - ancho / 2f, y, ancho, alto);
        Texture2D disco = Estilo.Banda;
        // Sin una banda propia: franja sólida con una línea dorada por arriba y otra más tenue por debajo.
        if (Estilo.BandaPropia) ui.Tex(banda, disco, Color.white);
        else
        {
            float raya = Mathf.Max(1f, 1.5f * S);
            ui.Tex(banda, disco, new Color(0.06f, 0.05f, 0.04f, 0.8f));
            ui.Tex(new Rect(banda.x, banda.y, ancho, raya), disco, new Color(Estilo.Oro.r, Estilo.Oro.g, Estilo.Oro.b, 0.85f));
            ui.Tex(new Rect(banda.x, banda.yMax - raya, ancho, raya), disco, new Color(Estilo.OroTenue.r, Estilo.OroTenue.g, Estilo.OroTenue.b, 0.9f));
        }

        // Marks every 15 degrees: cardinal letters on multiples of 90, smaller letters on the
        // other multiples of 45, ticks elsewhere.
        for (int g = 0; g < 360; g += 15)
        {
            float delta = Mathf.DeltaAngle(rumboYo, g);
            if (Mathf.Abs(delta) > campo) continue;
            float px = x + delta * aPx;
            // Fades toward the edges with a cubic falloff: half the field away still keeps 0.875
            // opacity, the edge reaches 0.
            float frente = 1f - Mathf.Pow(Mathf.Abs(delta) / campo, 3f);
            if (g % 90 == 0)
            {
                Color c = g == 0 ? Estilo.Naranja : Estilo.Oro;
                // g / 45 indexes the heading keys, so the table is expected to hold eight entries
                // starting at north.
                ui.Texto(new Rect(px - 24f * S, y, 48f * S, alto), Tr.Get(MapaGeo.ClavesRumbo[g / 45]), 19f * S,
                    new Color(c.r, c.g, c.b, frente), TextAnchor.MiddleCenter, true);
            }
            else if (g % 45 == 0)
                ui.Texto(new Rect(px - 24f * S, y, 48f * S, alto), Tr.Get(MapaGeo.ClavesRumbo[g / 45]), 13f * S,
                    new Color(Estilo.Claro.r, Estilo.Claro.g, Estilo.Claro.b, 0.85f * frente), TextAnchor.MiddleCenter, false);
            else
                ui.Caja(new Rect(px - 0.75f * S, y + alto * 0.6f, Mathf.Max(1f, 1.5f * S), alto * 0.26f),
                    new Color(Estilo.Gris.r, Estilo.Gris.g, Estilo.Gris.b, 0.8f * frente));
        }

        // Con solo rumbos basta la flecha del rumbo actual.
        if (soloRumbos)
        {
            ui.Girado(new Rect(x - 7f * S, y - 6f * S, 14f * S, 14f * S), Estilo.Flecha, 180f, Estilo.Oro);
            return;
        }

        // Los pines cercanos se recalculan cuatro veces por segundo.
        if (Time.time >= _proximo)
        {
            // The next refresh is scheduled before recalculating, so a slow pass still waits a
            // full quarter second.
            _proximo = Time.time + 0.25f;
            Recalcular(yo);
        }

        foreach (Minimap.PinData pin in _cerca)
        {
            // Tracked pins are skipped here because the target loop below draws them.
            if (pin == null || Seguimiento.Sigue(pin)) continue;
            float d = Mathf.DeltaAngle(rumboYo, MapaGeo.Rumbo(yo, pin.m_pos));
            if (Mathf.Abs(d) > campo) continue;
            float px = x + d * aPx;
            // Checked pins are drawn at about half the opacity of unchecked ones.
            float aTop = (1f - Mathf.Pow(Mathf.Abs(d) / campo, 3f)) * (pin.m_checked ? 0.45f : 0.85f);
            float lado = 16f * S;
            Vector2 c = new Vector2(px, y + alto / 2f);
            ui.Tex(new Rect(c.x - lado * 0.6f, c.y - lado * 0.6f, lado * 1.2f, lado * 1.2f),
                Estilo.Disco, new Color(0.05f, 0.04f, 0.03f, 0.6f * aTop));
            ui.Icono(new Rect(c.x - lado / 2f, c.y - lado / 2f, lado, lado), pin.m_icon, new Color(1f, 1f, 1f, aTop));
        }

        Objetivo principal = Seguimiento.Principal;
        foreach (Objetivo o in Seguimiento.Lista)
        {
            Vector3 pos = o.Donde;
            float d = Mathf.DeltaAngle(rumboYo, MapaGeo.Rumbo(yo, pos));
            bool fuera = Mathf.Abs(d) > campo;
            float signo = Mathf.Sign(d);
            // Out-of-field targets are clamped to the band edge on the side of their bearing.
            float px = x + (fuera ? signo * campo : d) * aPx;
            float a = o.SinSenal ? 0.5f : 1f;
            Vector2 c = new Vector2(px, y + alto / 2f);
            ui.IconoMarcado(c, (o == principal ? 22f : 19f) * S, o.Icono, o.Color, a, true);
            // Fuera del campo no se escapa: se pega al borde y lleva una flecha apuntando hacia ese lado.
            if (fuera) ui.FlechaHacia(new Vector2(px + signo * 17f * S, c.y), new Vector2(signo, 0f), 12f * S, new Color(o.Color.r, o.Color.g, o.Color.b, a));
            // The main target's distance goes in the line under the band, so only secondary
            // targets get a label here.
            if (o != principal)
            {
                Rect d1 = new Rect(px - 40f * S, banda.yMax + 1f * S, 80f * S, 16f * S);
                ui.Texto(d1, MapaGeo.Distancia(MapaGeo.DistXZ(yo, pos)), 12f * S,
                    new Color(o.Color.r, o.Color.g, o.Color.b, 0.9f * a), TextAnchor.UpperCenter, true);
            }
        }
        ui.Girado(new Rect(x - 7f * S, y - 6f * S, 14f * S, 14f * S), Estilo.Flecha, 180f, Estilo.Oro);

        // Columna bajo la banda: grados (opcional) y, si hay objetivo principal, su nombre y distancia,
        // con una flecha si está muy por encima o por debajo.
        float fila = banda.yMax + 1f * S;
        if (MapPlugin.BrujulaGrados.Value)
        {
            // Rounding can give 360, which the modulo turns into 0; a negative heading is
            // formatted each frame rather than cached.
            int gg = Mathf.RoundToInt(rumboYo) % 360;
            string gs = gg < 0 ? gg + "°" : _grados[gg] ?? (_grados[gg] = gg + "°");
            Rect d1 = new Rect(x - 40f * S, fila, 80f * S, 16f * S);
            ui.Texto(d1, gs, 12f * S, Estilo.Gris, TextAnchor.UpperCenter, false);
            fila += 15f * S;
        }

        if (principal != null)
        {
            Vector3 pos = principal.Donde;
            string linea = LineaPrincipal(principal.Nombre, MapaGeo.Distancia(MapaGeo.DistXZ(yo, pos)), principal.SinSenal);
            float tam = 14f * S;
            Vector2 m = ui.Medir(linea, tam, true);
            Rect nombre = new Rect(x - m.x / 2f, fila, m.x, m.y);
            ui.Texto(nombre, linea, tam, principal.Color, TextAnchor.UpperCenter, true);
            // A height of almost exactly zero is taken as no known height, so no vertical arrow is
            // drawn.
            if (Mathf.Abs(pos.y) > 0.01f && Mathf.Abs(pos.y - yo.y) > 12f)
                ui.FlechaHacia(new Vector2(nombre.xMax + 9f * S, nombre.y + m.y / 2f), new Vector2(0f, pos.y > yo.y ? -1f : 1f), 11f * S, principal.Color);
        }
    }

    // No rehace la línea mientras no cambie el texto: el nombre se compara por contenido y la distancia
    // por referencia.
    static string LineaPrincipal(string nombre, string distancia, bool sinSenal)
    {
        string vago = sinSenal ? Tr.Get("mapa_sin_senal") : null;
        // The distance is compared by reference, so the cached line only helps while its caller
        // returns the same string instance.
        if (_linea != null && string.Equals(nombre, _lineaNombre, System.StringComparison.Ordinal)
            && ReferenceEquals(distancia, _lineaDistancia) && sinSenal == _lineaSinSenalActiva
            && string.Equals(vago, _lineaSinSenal, System.StringComparison.Ordinal)) return _linea;
        _lineaNombre = nombre;
        _lineaDistancia = distancia;
        _lineaSinSenalActiva = sinSenal;
        _lineaSinSenal = vago;
        return _linea = nombre + "  ·  " + distancia + (sinSenal ? "  (" + vago + ")" : "");
    }

    static void Recalcular(Vector3 yo)
    {
        _cerca.Clear();
        var pines = MapaGeo.Pines;
        if (pines == null) return;
        float radio = MapPlugin.BrujulaRadioPines.Value;
        foreach (Minimap.PinData pin in pines)
        {
            if (Pines.Ignorar(pin)) continue;
            Categoria c = Pines.De(pin.m_type);
            // Player and ping pins depend only on their toggle and ignore the radius.
            if (c == Categoria.Jugadores || pin.m_type == Minimap.PinType.Ping)
            {
                if (MapPlugin.BrujulaJugadores.Value) _cerca.Add(pin);
                continue;
            }
            // Camas y tumbas se cuentan aunque estén lejos.
            if ((c == Categoria.Camas && MapPlugin.BrujulaCamaYTumba.Value)
                || (c == Categoria.Tumbas && MapPlugin.BrujulaCamaYTumba.Value)
                || (radio > 0f && MapaGeo.DistXZ(yo, pin.m_pos) <= radio))
                _cerca.Add(pin);
        }
        // Over the limit, the list is sorted by ground distance and only the 32 nearest are kept.
        if (_cerca.Count > MaxCerca)
        {
            _cerca.Sort((a, b) => MapaGeo.DistXZ(yo, a.m_pos).CompareTo(MapaGeo.DistXZ(yo, b.m_pos)));
            _cerca.RemoveRange(MaxCerca, _cerca.Count - MaxCerca);
        }
    }
}
