using UnityEngine;

namespace PRIRONOR.Map
{
    // ============================================================
    //  Marcadores del mundo: un marcador fijo sobre cada cosa que sigues
    //  y flechas en los bordes de la pantalla.
    // ============================================================

    /// <summary>Marcadores sobre lo que se sigue: icono + nombre + distancia, y una flecha en el borde
    /// de la pantalla si está fuera de la vista.</summary>
    internal static class Marcadores
    {
        /// <summary>
        /// Called every GUI frame with the local player and the active camera; draws nothing when
        /// markers are off or nothing is followed.
        /// </summary>
        public static void Dibujar(Capa ui, Player p, Camera cam)
        {
            if (!MapPlugin.MarcadoresActivos.Value || Seguimiento.Lista.Count == 0) return;
            // Example: S = 1.5 and Size = 2 give k = 3, so the edge margin becomes 210 px.
            float k = Estilo.S * Mathf.Clamp(MapPlugin.MarcadoresTamano.Value, 0.5f, 2f);
            Vector3 desde = p.transform.position, ojo = cam.transform.position;
            float llegada = MapPlugin.DistanciaLlegada.Value;
            float borde = 70 * k;
            var centro = new Vector2(Screen.width / 2f, Screen.height / 2f);

            foreach (var d in Seguimiento.Lista)
            {
                Vector3 donde = d.Donde;
                float dist = MapaGeo.DistXZ(desde, donde);
                // Points that lost their signal are still drawn even when close, since their
                // position may no longer be exact.
                if (dist < llegada * 0.6f && !d.SinSenal) continue;   // ya llegaste: no hace falta marcar
                // Height comes from the point itself (terrain or object) and is lifted 2.2 m so
                // the icon sits above what it marks.
                donde.y = d.Altura(desde, ojo.y) + 2.2f;              // un poco por encima de lo que marca

                Vector3 enCam = cam.transform.InverseTransformPoint(donde);
                // WorldToScreenPoint mirrors points behind the camera onto the screen, so the
                // camera-space z is used to tell front from back.
                bool delante = enCam.z > 0.1f;
                Vector3 sc = cam.WorldToScreenPoint(donde);
                // GUI coordinates count y from the top, the reverse of screen coordinates.
                float sx = sc.x, sy = Screen.height - sc.y;           // y de pantalla desde arriba

                Color col = d.Color;
                float fade = d.SinSenal ? 0.5f : 1f;                  // lo que se perdió de la señal se ve más transparente
                string distTxt = MapaGeo.Distancia(dist);

                // Dentro de la vista y delante: marcador flotante.
                if (delante && sx >= borde && sx <= Screen.width - borde)
                {
                    // Vertical clamping keeps points above or below the view on the screen instead
                    // of dropping them to an arrow.
                    float mx = 85 * k;                 // para que la etiqueta no quede cortada arriba
                    float abajo = Screen.height - 95 * k;   // encima de la barra de accesos rápidos
                    var c = new Vector2(sx, Mathf.Clamp(sy, mx, abajo));
                    // Example: at 30 m or less the icon is 30 px, at 600 m or more 22 px, scaled
                    // by k.
                    float tam = Mathf.Lerp(30f, 22f, Mathf.InverseLerp(30f, 600f, dist)) * k;  // encoge de lejos

                    // Cerca del punto de llegada se ve más tenue, además de la transparencia por perder la señal.
                    fade *= Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(llegada * 0.6f, llegada * 2.5f, dist));
                    ui.IconoMarcado(c, tam, d.Icono, col, fade, true);
                    float y = c.y + tam * 0.85f;
                    if (MapPlugin.MarcadoresNombre.Value)
                    {
                        ui.Texto(new Rect(c.x - 120 * k, y, 240 * k, 18 * k), d.Nombre, 14 * k,
                            new Color(col.r, col.g, col.b, fade), TextAnchor.UpperCenter, true);
                        y += 16 * k;
                    }
                    ui.Texto(new Rect(c.x - 80 * k, y, 160 * k, 18 * k), distTxt, 13 * k,
                        new Color(Estilo.Claro.r, Estilo.Claro.g, Estilo.Claro.b, fade), TextAnchor.UpperCenter, false);
                    continue;
                }

                // Fuera de la vista o a los lados: una flecha en el borde señala por dónde.
                if (!MapPlugin.MarcadoresBorde.Value) continue;
                Vector2 pos; Vector2 dir;
                if (delante)   // delante pero fuera por un lado: al borde de ese lado
                {
                    float y2 = Mathf.Clamp(sy, 95 * k, Screen.height - 95 * k);
                    // Testing enCam.x too catches points that are slightly behind the camera plane
                    // but still marked as in front.
                    if (sx < borde || enCam.x < 0f) { pos = new Vector2(borde, y2); dir = new Vector2(-1, 0); }
                    else { pos = new Vector2(Screen.width - borde, y2); dir = new Vector2(1, 0); }
                }
                else            // detrás de ti: en el borde inferior, hacia el lado por donde girar
                {
                    // Sideways offset in camera space; 30 m or more to one side pins the arrow at
                    // 75% of the way to that edge.
                    float lado = Mathf.Clamp(enCam.x / 30f, -0.75f, 0.75f);
                    pos = new Vector2(centro.x + lado * (centro.x - borde), Screen.height - borde);
                    dir = new Vector2(enCam.x < 0 ? -0.7f : 0.7f, 0.7f).normalized;   // diagonal, no recta al suelo
                }
                float pTam = 22 * k;
                // Pushed 4·k outward so the arrow sits clear of the icon drawn just inside it.
                ui.FlechaHacia(pos + dir * (4 * k), dir, 20 * k, new Color(col.r, col.g, col.b, 0.95f * fade));
                Vector2 cc = pos - dir * (24 * k);   // a un poco de distancia, hacia dentro, para no tapar la flecha
                ui.IconoMarcado(cc, pTam, d.Icono, col, fade, false);
                ui.Texto(new Rect(cc.x - 60 * k, cc.y + pTam * 0.75f, 120 * k, 16 * k), distTxt, 12 * k,
                    new Color(Estilo.Claro.r, Estilo.Claro.g, Estilo.Claro.b, fade), TextAnchor.UpperCenter, true);
            }
        }
    }
}
