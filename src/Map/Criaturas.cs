/*
 * Draws dots for nearby creatures on the square and round minimaps from a cached list of world
 * positions. Renovar_ rebuilds that list at most every 0.25 s of unscaled time: it gathers
 * neighbours within the configured radius, drops players, the dead and anything outside the
 * horizontal circle, and classifies the rest, keeping enemies only once CreatureDiscovery reports
 * them seen. Cuadrado projects positions into the map rect, while Redondo places them by
 * horizontal distance and bearing around a centre. Both do nothing while the creatures option is
 * off.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Map;

/// <summary>Puntos de criaturas cercanas, leídos del mundo.</summary>
internal static class Criaturas
{
    private enum Clase { Enemigo, Npc, Animal }
    private struct Punto { public Vector3 Donde; public Clase Clase; }

    // Las criaturas del último refresco y la lista de vecinas que llena el
    // índice de cercanía.
    private static readonly List<Punto> Puntos = new(64);
    private static readonly List<Character> Cerca = new(64);

    /// <summary>Segundos entre dos refrescos de la lista.</summary>
    private const float Renovar = 0.25f;
    private static float _siguiente;

    /// <summary>Vacía los puntos; el próximo dibujo vuelve a leer el mundo.</summary>
    internal static void Reset()
    {
        Puntos.Clear();
        Cerca.Clear();
        // Zero makes the next draw rebuild immediately.
        _siguiente = 0f;
    }

    /// <summary>Reúne las criaturas del radio; los enemigos sólo si ya se han visto.</summary>
    private static void Renovar_(Player p)
    {
        // Runs before the throttle check, so a player change resets the list and the rebuild
        // happens in that same call.
        CreatureDiscovery.UsePlayer(p);
        if (Time.unscaledTime < _siguiente) return;
        // Example: a refresh at 10.0 s leaves the list untouched until 10.25 s, so dots can lag
        // that much.
        _siguiente = Time.unscaledTime + Renovar;
        Puntos.Clear();
        float radio = MapPlugin.MinimapaCriaturasRadio.Value;
        // Squared comparison avoids a square root; radius 50 gives 2500.
        float max2 = radio * radio;
        Vector3 centro = p.transform.position;
        NpcNeighborhood.Gather(centro, radio, Cerca);
        // Must run before any IsDiscovered call so the camera is current and dead entries are
        // pruned.
        CreatureDiscovery.BeginRefresh();
        List<Character> cerca = Cerca;
        for (int i = 0; i < cerca.Count; i++)
        {
            Character c = cerca[i];
            if (c == null || c == p || c.IsPlayer() || c.IsDead()) continue;
            Vector3 d = c.transform.position - centro;
            if (d.x * d.x + d.z * d.z > max2) continue; // fuera del radio en el plano horizontal
            bool enemigo = BaseAI.IsEnemy(p, c);
            if (enemigo && !CreatureDiscovery.IsDiscovered(c)) continue;
            // Enemy wins first; a non-enemy humanoid or tamed creature is Npc, everything else
            // Animal.
            Clase clase = enemigo ? Clase.Enemigo : c is Humanoid || c.IsTamed() ? Clase.Npc : Clase.Animal;
            Puntos.Add(new Punto { Donde = c.transform.position, Clase = clase });
        }
    }

    // ----------------------------------------------------------- el color

    private static Color ColorDe(Clase c)
    {
        switch (c)
        {
            case Clase.Npc: return Estilo.Mana;
            case Clase.Enemigo: return Estilo.Rojo;
            default: return new Color(Estilo.Claro.r, Estilo.Claro.g, Estilo.Claro.b, 0.8f);
        }
    }

    /// <summary>
    /// With S = 2, enemies are 16 px and others 14 px.
    /// </summary>
    private static float TamDe(Clase c, float S) => (c == Clase.Enemigo ? 8f : 7f) * S;

    // ------------------------------------------------- mapa fijo con borde

    public static void Cuadrado(Capa ui, Player p, RawImage img, Rect r, float S)
    {
        if (!MapPlugin.MinimapaCriaturas.Value) return;
        Renovar_(p);
        for (int i = 0; i < Puntos.Count; i++)
        {
            Vector2 g = MapaGeo.MundoAGui(Puntos[i].Donde, img, r);
            if (r.Contains(g)) Dibujar(ui, g, Puntos[i].Clase, S);
        }
    }

    // ----------------------------------------------------- mapa de seguir

    public static void Redondo(Capa ui, Player p, Vector2 centro, float radioPx, float metrosPorPixel, float S)
    {
        if (!MapPlugin.MinimapaCriaturas.Value) return;
        Renovar_(p);
        Vector3 pp = p.transform.position;
        for (int i = 0; i < Puntos.Count; i++)
        {
            // Example: 30 m at 0.5 m per pixel is 60 px, skipped when radioPx is 50.
            float d = MapaGeo.DistXZ(pp, Puntos[i].Donde) / metrosPorPixel;
            if (d >= radioPx) continue;
            Vector2 g = centro + MinimapaCircular.DirPantalla(MapaGeo.Rumbo(pp, Puntos[i].Donde)) * d;
            Dibujar(ui, g, Puntos[i].Clase, S);
        }
    }

    private static void Dibujar(Capa ui, Vector2 g, Clase clase, float S)
    {
        float t = TamDe(clase, S);
        // The dark disc is 2·S larger and drawn first, leaving a rim around the coloured dot.
        float te = t + 2f * S;
        ui.Tex(new Rect(g.x - te / 2f, g.y - te / 2f, te, te), Estilo.Disco, new Color(0, 0, 0, 0.7f));
        ui.Tex(new Rect(g.x - t / 2f, g.y - t / 2f, t, t), Estilo.Disco, ColorDe(clase));
    }
}
