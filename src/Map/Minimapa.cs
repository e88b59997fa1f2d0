using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Map
{
    /// <summary>Panel de seguimiento sobre el minimapa vanilla: marco, rumbos, tú, objetivos y criaturas.</summary>
    internal static class Minimapa
    {
        private static Heightmap.Biome _bioma;
        private static string _nombreBioma;

        public static void Dibujar(Capa ui, Player p)
        {
            if (!MapaGeo.MiniVisible) return;
            if (MinimapaCircular.Activo)
            {
                Circular(ui, p);
                return;
            }

            RawImage img = MapaGeo.ImagenMini;
            if (!MapaGeo.RectGui(img, out Rect r)) return;
            float S = Estilo.S;

            if (MapPlugin.MinimapaMarco.Value && !InventoryGui.IsVisible())
                MarcoCuadrado(ui, r, S);

            if (MapPlugin.MinimapaCardinales.Value)
            {
                float f = 12f * S, o = 9f * S;
                ui.Texto(new Rect(r.center.x - 20 * S, r.y + 1f * S, 40 * S, 2f * o),
                    Tr.Get(MapaGeo.ClavesRumbo[0]), f + 2 * S, Estilo.Naranja, TextAnchor.MiddleCenter, true);
                ui.Texto(new Rect(r.xMax - 2f * o - 22 * S, r.center.y - o, 2f * o + 20 * S, 2f * o),
                    Tr.Get(MapaGeo.ClavesRumbo[2]), f, Estilo.Claro, TextAnchor.MiddleRight, true);
                ui.Texto(new Rect(r.center.x - 20 * S, r.yMax - 2f * o - 1 * S, 40 * S, 2f * o),
                    Tr.Get(MapaGeo.ClavesRumbo[4]), f, Estilo.Claro, TextAnchor.MiddleCenter, true);
                ui.Texto(new Rect(r.x + 3 * S, r.center.y - o, 2f * o + 20 * S, 2f * o),
                    Tr.Get(MapaGeo.ClavesRumbo[6]), f, Estilo.Claro, TextAnchor.MiddleLeft, true);
            }

            if (MapPlugin.MinimapaMarcadorJugador.Value)
            {
                Vector2 yo = MapaGeo.MundoAGui(p.transform.position, img, r);
                float rad = MapaGeo.RumboDe(p.transform.forward) * Mathf.Deg2Rad;
                Vector2 proa = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
                DibujarMarcadorJugador(ui, yo, proa, S);
            }

            Criaturas.Cuadrado(ui, p, img, r, S);

            if (!MapPlugin.MinimapaFlechas.Value || Seguimiento.Lista.Count == 0) return;
            float margen = 10f * S;
            Rect dentro = new Rect(r.x + margen, r.y + margen, r.width - 2 * margen, r.height - 2 * margen);
            foreach (Objetivo o in Seguimiento.Lista)
            {
                Vector2 pp = MapaGeo.MundoAGui(o.Donde, img, r);
                Color c = o.Color;
                float a = o.SinSenal ? 0.5f : 1f;
                if (dentro.Contains(pp))
                {
                    float d = 20f * S;
                    ui.Girado(new Rect(pp.x - d / 2, pp.y - d / 2, d, d), Estilo.Circulo,
                        Time.unscaledTime * 25f % 360f, new Color(c.r, c.g, c.b, 0.9f * a));
                    continue;
                }
                Vector2 dir = pp - dentro.center;
                // A target on the rect centre has no usable direction, so no arrow is drawn.
                if (dir.sqrMagnitude < 1f) continue;
                // The direction is scaled until it first hits either half-extent, which lands on
                // the rect edge. For example, dir (200,50) in a 100×100 rect gives k=min(0.25,1),
                // so the point is (50,12.5). The 0.001 floor avoids dividing by zero on an axis.
                float kx = dentro.width / 2f / Mathf.Max(0.001f, Mathf.Abs(dir.x));
                float ky = dentro.height / 2f / Mathf.Max(0.001f, Mathf.Abs(dir.y));
                Vector2 borde = dentro.center + dir * Mathf.Min(kx, ky);
                ui.FlechaHacia(borde, dir.normalized, 14f * S, new Color(c.r, c.g, c.b, a));
            }
        }

        private static void Circular(Capa ui, Player p)
        {
            if (!MinimapaCircular.RectGui(out Rect r)) return;
            float S = Estilo.S;
            Vector2 c = r.center;
            // The circle radius comes from the shorter side, so a non-square rect still gives a
            // circle.
            float rad = Mathf.Min(r.width, r.height) / 2f;
            if (!MinimapaCircular.ConMascara)
                // 1.42R queda fuera del marco: el relieve descansa sobre la piedra y no se ve el borde del imagen.
                ui.Tex(new Rect(c.x - rad * 1.42f, c.y - rad * 1.42f, rad * 2.84f, rad * 2.84f), Placa, Estilo.Fondo);

            Texture2D marco = MarcoRedondo;
            if (marco != null)
            {
                // The frame art is larger than the map hole. With HuecoRedondo 0.8, a 100 px map
                // circle needs a 250 px frame.
                float lado = 2f * rad / HuecoRedondo;
                ui.Tex(new Rect(c.x - lado / 2, c.y - lado / 2, lado, lado), marco, Color.white);
            }
            else
            {
                // Marco generado: la piedra es semitransparente y se veía el borde cuadrado del mapa detrás.
                float grosor = Mathf.Max(2f, 3f * S);
                ui.Tex(new Rect(c.x - rad - grosor, c.y - rad - grosor, 2 * (rad + grosor), 2 * (rad + grosor)),
                    Anillo, new Color(0.03f, 0.025f, 0.02f, 0.85f));
                ui.Tex(new Rect(c.x - rad, c.y - rad, 2 * rad, 2 * rad),
                    Anillo, new Color(Estilo.Oro.r, Estilo.Oro.g, Estilo.Oro.b, 0.9f));
            }

            if (MapPlugin.MinimapaRumbosCirculo.Value)
            {
                for (int g = 0; g < 360; g += 45)
                {
                    Vector2 d = MinimapaCircular.DirPantalla(g);
                    // Multiples of 90 are the four main headings. Index g/45 picks one of eight
                    // keys, and north (g==0) is larger and orange.
                    bool principal = g % 90 == 0;
                    float tam = (principal ? (g == 0 ? 17f : 14f) : 10f) * S;
                    float pos = (principal ? 11f : 9f) * S;              // más hacia dentro y más gordo arriba
                    Vector2 q = c + d * (rad - pos);
                    float lado = tam * 1.25f;
                    if (principal)   // disquito detrás para que no se vea el mapa detrás de la letra
                        ui.Tex(new Rect(q.x - lado / 2, q.y - lado / 2, lado, lado), Estilo.Disco,
                            new Color(0.05f, 0.04f, 0.03f, 0.75f));
                    Color col = g == 0 ? Estilo.Naranja : (principal ? Estilo.Claro : new Color(Estilo.Claro.r, Estilo.Claro.g, Estilo.Claro.b, 0.7f));
                    ui.Texto(new Rect(q.x - 20 * S, q.y - 12 * S, 40 * S, 24 * S),
                        Tr.Get(MapaGeo.ClavesRumbo[g / 45]), tam, col, TextAnchor.MiddleCenter, principal);
                }
                ui.FlechaHacia(c + MinimapaCircular.DirPantalla(0) * (rad + 6f * S),
                    MinimapaCircular.DirPantalla(0), 10f * S, Estilo.Naranja);
            }

            NombreBioma(ui, p, new Rect(c.x - rad - 30 * S, c.y + rad + 6f * S, 2 * rad + 60 * S, 22f * S), S);

            if (MapPlugin.MinimapaGirar.Value)
                ui.Girado(new Rect(c.x - 6 * S, r.y - 9 * S, 12 * S, 12 * S), Estilo.Flecha, 180f, Estilo.Oro);

            if (MapPlugin.MinimapaMarcadorJugador.Value)
            {
                Vector2 proa = MinimapaCircular.DirPantalla(MapaGeo.RumboDe(p.transform.forward));
                DibujarMarcadorJugador(ui, c, proa, S);
            }

            RawImage img = MapaGeo.ImagenMini;
            if (img == null) return;
            // World metres per GUI pixel: the visible uv width times the world size, spread over
            // the circle's diameter. The Max(1) keeps a tiny rect from dividing by zero.
            float mpp = img.uvRect.width * MapaGeo.MundoTam / Mathf.Max(1f, 2f * rad);
            Criaturas.Redondo(ui, p, c, rad - 6f * S, mpp, S);

            if (!MapPlugin.MinimapaFlechas.Value || Seguimiento.Lista.Count == 0) return;
            Vector3 yoPos = p.transform.position;
            float tope = rad - 12f * S;
            foreach (Objetivo o in Seguimiento.Lista)
            {
                Vector2 d = MinimapaCircular.DirPantalla(MapaGeo.Rumbo(yoPos, o.Donde));
                float dist = MapaGeo.DistXZ(yoPos, o.Donde) / mpp;
                Color col = o.Color;
                float a = o.SinSenal ? 0.5f : 1f;
                // Targets inside the inner radius are drawn at their true position. Farther ones
                // become an edge arrow at radius tope.
                if (dist < tope)
                {
                    Vector2 pcentro = c + d * dist;
                    float t = 20f * S;
                    ui.Girado(new Rect(pcentro.x - t / 2, pcentro.y - t / 2, t, t), Estilo.Circulo,
                        Time.unscaledTime * 25f % 360f, new Color(col.r, col.g, col.b, 0.9f * a));
                }
                else ui.FlechaHacia(c + d * tope, d, 14f * S, new Color(col.r, col.g, col.b, a));
            }
        }

        private static void NombreBioma(Capa ui, Player p, Rect r, float S)
        {
            Heightmap.Biome b = p.GetCurrentBiome();
            // The localized name is only looked up again when the biome changes. The null check
            // forces a lookup the first time.
            if (b != _bioma || _nombreBioma == null)
            {
                _bioma = b;
                _nombreBioma = Tr.Juego("$biome_" + b.ToString().ToLowerInvariant());
            }
            // Nothing is shown for the None biome or for an empty translation.
            if (string.IsNullOrEmpty(_nombreBioma) || b == Heightmap.Biome.None) return;
            // A black copy offset by 1 px, drawn first, acts as a drop shadow behind the light
            // text.
            ui.Texto(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), _nombreBioma, 14f * S,
                new Color(0f, 0f, 0f, 0.85f), TextAnchor.MiddleCenter, true);
            ui.Texto(r, _nombreBioma, 14f * S, Estilo.Claro, TextAnchor.MiddleCenter, true);
        }

        private static bool _marcoBuscado;
        private static Texture2D _marcoRedondo;
        private static Texture2D _anillo;
        private static Texture2D _placa;
        private const float HuecoRedondo = 0.8f;   // el mapa ocupa el 0.8R del marco redondo

        /// <summary>Arte del marco redondo, si existe; se busca una sola vez.</summary>
        private static Texture2D MarcoRedondo
        {
            get
            {
                // The flag is set before the lookup, so missing art is searched for only once and
                // not every frame.
                if (!_marcoBuscado)
                {
                    _marcoBuscado = true;
                    _marcoRedondo = Estilo.Arte("minimapa_marco_redondo");
                }
                return _marcoRedondo;
            }
        }

        private static Texture2D Anillo
        {
            get
            {
                // The Unity bool check also catches a destroyed texture and rebuilds it.
                if (_anillo) return _anillo;
                return _anillo = Estilo.Generar(256, (x, y) =>
                {
                    float d = Mathf.Sqrt(x * x + y * y);
                    // This is a thin ring between normalized radii 0.955 and 1. The factor 40
                    // gives each edge a soft 1/40-wide ramp.
                    return Mathf.Clamp01((d - 0.955f) * 40f) * Mathf.Clamp01((1f - d) * 40f);
                });
            }
        }

        private static Texture2D Placa
        {
            get
            {
                if (_placa) return _placa;
                return _placa = Estilo.Generar(256, (x, y) =>
                    Mathf.Clamp01((Mathf.Sqrt(x * x + y * y) - 0.704f) * 60f));   // tapa del marco redondo
            }
        }

        private static void DibujarMarcadorJugador(Capa ui, Vector2 centro, Vector2 dir, float S)
            => MapPlayerMarker.Draw(ui, centro, dir, S);

        /// <summary>Arte de pared (tiras al exterior): el mapa mostraba sus esquinas cuadradas detrás.</summary>
        private static void MarcoCuadrado(Capa ui, Rect r, float S)
        {
            // The stone sprite is stretched outward by its border insets, so the frame sits around
            // the map and does not cover it.
            if (MapPlugin.MinimapaMarcoPiedra.Value && Estilo.MarcoMinimapaFino(out Sprite m, out Rect b))
                ui.Corte(new Rect(r.x - b.x, r.y - b.y, r.width + b.x + b.width, r.height + b.y + b.height), m);
            else
            {
                float grosor = Mathf.Max(1f, 2f * S);
                float tam = 12f * S;
                Color piedra = new Color(0.025f, 0.02f, 0.015f, 0.82f);
                Color oro = new Color(Estilo.Oro.r, Estilo.Oro.g, Estilo.Oro.b, 0.9f);
                ui.Tex(new Rect(r.x, r.y, r.width, grosor), Estilo.Blanco, piedra);
                ui.Tex(new Rect(r.x, r.yMax - grosor, r.width, grosor), Estilo.Blanco, piedra);
                ui.Tex(new Rect(r.x, r.y, grosor, r.height), Estilo.Blanco, piedra);
                ui.Tex(new Rect(r.xMax - grosor, r.y, grosor, r.height), Estilo.Blanco, piedra);
                ui.Tex(new Rect(r.x, r.y, tam, grosor), Estilo.Blanco, oro);
                ui.Tex(new Rect(r.x, r.y, grosor, tam), Estilo.Blanco, oro);
                ui.Tex(new Rect(r.xMax - tam, r.yMax - grosor, tam, grosor), Estilo.Blanco, oro);
                ui.Tex(new Rect(r.xMax - grosor, r.yMax - tam, grosor, tam), Estilo.Blanco, oro);
            }
        }
    }

    /// <summary>
    /// Minimapa REDONDO: saca el RawImage de su hueco cuadrado, le pone un Mask al lado y lo
    /// mete dentro de un hijo girable. Los pines y la imagen se axis-alinean entonces, así
    /// que junto cambian tamaño, posición y dirección: ningún otro script nuestro se entera,
    /// y dentro de la máscara las criaturas cuadran solas con lo que se ve.
    /// </summary>
    internal static class MinimapaCircular
    {
        // Rumbo actual (grados). NaN = todavía no se ha aplicado a nada: se fija en el montaje
        // y también al reabrirse (ver donde se pone a NaN).
        private static float _angulo = float.NaN;

        // Conteo de pines visibles de la última pasada: con uno más o menos el rumbo no ha
        // cambiado pero hay un pin nuevo sin rotar (-1 es su valor de centinela inicial).
        private static int _pinesContados = -1;
        public static bool Activo => _montado && MapPlugin.MinimapaCircular.Value;
        public static bool ConMascara => _conMascara;

        public static float Angulo => !float.IsNaN(_angulo) ? _angulo : 0f;

        private static readonly Vector3[] _esq = new Vector3[4];
        private static readonly string[] _stencil =
            { "_Stencil", "_StencilComp", "_StencilOp", "_StencilReadMask", "_StencilWriteMask", "_ColorMask" };
        private static readonly float[] _stencilValor = new float[6];

        // Etiqueta del bioma del minimapa pequeño del juego.
        private static readonly System.Reflection.FieldInfo CampoBioma = typeof(Minimap).GetField("m_biomeNameSmall");

        /// <summary>Actualiza la imagen rotada. Se llama antes del early-out del Update de Minimap.</summary>
        public static void Actualizar()
        {
            Minimap m = MapaGeo.M;
            bool quiero = MapPlugin.MinimapaCircular.Value && m != null && !MapaGeo.SinMapa;
            // Si el Minimap se ha recreado por debajo, nuestro envoltorio apunta a basura: fuera.
            if (_montado && (!quiero || _de != m || _img == null)) Desmontar();
            if (!quiero || m == null) return;
            if (!_montado && !Montar(m)) return;

            // Al volver a verse el panel se olvida el rumbo aplicado, para fijarlo de nuevo.
            bool vivo = MapaGeo.MiniVisible;
            // Setting NaN forces rumboNuevo on the first visible frame, so the rotation and the
            // pin counter-rotation are applied again after the panel reopens.
            if (vivo && !_visibleAntes) _angulo = float.NaN;
            _visibleAntes = vivo;

            if (!vivo) return;

            Camera cam = Camera.main;
            Player p = Player.m_localPlayer;
            if (cam == null || p == null) return;
            float rumbo = MapPlugin.MinimapaGirar.Value ? MapaGeo.RumboDe(cam.transform.forward) : 0f;
            // El rumbo se aplica solo cuando CAMBIA: fijar el mismo valor cada cuadro hace el
            // Canvas rehacer el layout de TODOS los pines y un pin grande se comía la CPU.
            bool rumboNuevo = float.IsNaN(_angulo) || Mathf.Abs(Mathf.DeltaAngle(rumbo, _angulo)) > 0.2f;
            if (rumboNuevo)
            {
                _angulo = rumbo;
                _giro.localRotation = Quaternion.Euler(0f, 0f, rumbo);
            }

            // La punta VERDE (m_smallMarker) deja de ser proa nuestra y pasa a ser el norte: vive
            // en el padre común, fuera del giro, así que gira aparte. A cero, apunta arriba y fijo.
            if (m.m_smallMarker != null)
            {
                float proa = MapPlugin.MinimapaGirar.Value ? p.transform.rotation.eulerAngles.y
                                                           : cam.transform.rotation.eulerAngles.y;
                // The marker sits outside the rotating child, so it is set in world rotation. With
                // rotation on, rumbo is the camera heading and the marker shows the player's turn
                // relative to it.
                m.m_smallMarker.rotation = Quaternion.Euler(0f, 0f, rumbo - proa);
            }
            if (m.m_windMarker != null && m.m_windMarker.IsChildOf(m.m_smallRoot.transform))
            {
                Vector3 viento = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
                // The wind arrow is only rotated while it hangs under the small root, and it uses
                // the same rumbo offset so it stays consistent with the turned map.
                m.m_windMarker.rotation = Quaternion.Euler(0f, 0f, rumbo - MapaGeo.RumboDe(viento));
            }
            SincronizarMaterial();
            List<Minimap.PinData> pines = MapaGeo.Pines;
            int nPines = pines != null ? pines.Count : 0;
            // Al montar 'rumbo' vale 0 y, con el mapa en rotación fija, la rama de arriba no
            // pasa nunca para los pines: sin esto salían y LOS RESTANTES SE QUEDABAN MIRANDO
            // HACIA EL NORTE de verdad hasta reabrir el mapa y refrescarlos.
            if (rumboNuevo || nPines != _pinesContados)
            {
                _pinesContados = nPines;
                // Pins and names live inside the child turned by +rumbo, so -rumbo cancels it and
                // their icons and labels stay upright on screen.
                Quaternion contra = Quaternion.Euler(0f, 0f, -rumbo);
                if (pines != null)
                    for (int i = 0; i < pines.Count; i++)
                    {
                        // Only pins still parented under the rotating child get the
                        // counter-rotation, so a pin element the game moved elsewhere keeps its
                        // own rotation.
                        RectTransform e = pines[i]?.m_uiElement;
                        if (e != null && e.parent == _pines) e.localRotation = contra;
                    }
                if (_nombres != null)
                    for (int i = 0; i < _nombres.childCount; i++)
                        _nombres.GetChild(i).localRotation = contra;
            }
        }

        /// <summary>
        /// Material y estado de stencil salen del material pristino sin mirar el stencil.
        /// materialForRendering no los actualiza solo: sin esto no recorta nunca.
        /// </summary>
        private static void SincronizarMaterial()
        {
            RawImage img = _img != null ? _img.GetComponent<RawImage>() : null;
            if (img == null) return;
            Material origen = img.material;
            Material rend = img.materialForRendering;
            // When the Mask is not active, materialForRendering is the same material and there is
            // nothing to sync.
            if (origen == null || rend == null || rend == origen) return;
            // Stencil values written by the Mask are saved before the copy and put back after it.
            // Without this, CopyPropertiesFromMaterial would wipe them and the clip would stop
            // working.
            for (int i = 0; i < _stencil.Length; i++)
                _stencilValor[i] = rend.HasProperty(_stencil[i]) ? rend.GetFloat(_stencil[i]) : float.NaN;
            rend.CopyPropertiesFromMaterial(origen);
            for (int i = 0; i < _stencil.Length; i++)
                if (!float.IsNaN(_stencilValor[i])) rend.SetFloat(_stencil[i], _stencilValor[i]);
        }

        // ------------------------------------------------------------------ montaje

        private static bool _montado;
        private static bool _conMascara;
        private static bool _visibleAntes;

        private static RectTransform _circulo;
        private static RectTransform _giro;
        private static RectTransform _img;
        private static RectTransform _pines;
        private static RectTransform _nombres;
        private static Transform _padreOriginal;
        private static int _indiceOriginal;
        private static Minimap _de;
        private static Sprite _disco;
        private static GameObject _biomaJuego;

        private static bool Montar(Minimap m)
        {
            RawImage img = m.m_mapImageSmall;
            if (img == null || m.m_pinRootSmall == null || m.m_smallRoot == null) return false;
            _img = img.rectTransform;
            _padreOriginal = _img.parent;
            if (_padreOriginal == null) return false;
            _indiceOriginal = _img.GetSiblingIndex();

            // Contenedor cuadrado, colocado donde estaba, y detrás el disco que lo recorta.
            GameObject go = new GameObject("MT_Circulo", typeof(RectTransform));
            _circulo = (RectTransform)go.transform;
            // The container takes the image's sibling slot and copies its rect, so draw order and
            // placement match the square map it replaces.
            _circulo.SetParent(_padreOriginal, false);
            _circulo.SetSiblingIndex(_indiceOriginal);
            Copiar(_img, _circulo);
            Image disco = go.AddComponent<Image>();
            disco.sprite = Disco();
            disco.raycastTarget = false;   // que el clic siga yendo al mapa, como antes
            // With showMaskGraphic off, the disc only writes the stencil and is never drawn
            // itself.
            go.AddComponent<Mask>().showMaskGraphic = false;

            // El recorte redondo sale del MASK a nivel de estencil. Un material sin propiedades
            // de stencil no admite mask y se pinta CUADRADO: lo único que me queda es la placa,
            // el relieve de piedra ya ajustado al disco que hay debajo.
            Material mat = img.material;
            // A null material means the default UI material, which supports stencil, so it is
            // treated as maskable.
            _conMascara = mat == null || mat.HasProperty("_StencilComp") || mat.HasProperty("_Stencil");
            if (!_conMascara)
                MapPlugin.Log.LogWarning("Minimapa circular: el material del mapa no admite máscara; se usa la placa redonda.");

            // Hijo girable en el MEDIO: la imagen y los pines son hijos suyos moviéndose con él.
            GameObject gg = new GameObject("MT_Giro", typeof(RectTransform));
            _giro = (RectTransform)gg.transform;
            _giro.SetParent(_circulo, false);
            _giro.anchorMin = Vector2.zero;
            _giro.anchorMax = Vector2.one;
            _giro.offsetMin = Vector2.zero;
            _giro.offsetMax = Vector2.zero;
            _giro.pivot = new Vector2(0.5f, 0.5f);
            // worldPositionStays is true so the image and pins keep their screen position when
            // they are re-parented under the stretched child.
            _img.SetParent(_giro, true);
            _pines = m.m_pinRootSmall;
            _pines.SetParent(_giro, true);
            _nombres = m.m_pinNameRootSmall;
            if (_nombres != null) _nombres.SetParent(_giro, true);

            _de = m;
            // El label de bioma del juego (m_biomeNameSmall) es fijo: se APAGA el objeto
            // contenedor entero mientras dure el montaje; al desmontar se recupera.
            _biomaJuego = BiomaJuego(m);
            if (_biomaJuego != null)
                _biomaJuego.SetActive(false);
            _montado = true;

            // This logs the hierarchy up to depth 3 and at most 40 children per node, once per
            // mount.
            Volcar(m.m_smallRoot.transform, 0);
            // The heading and pin count are reset so the first Actualizar after mounting applies
            // the rotation and counter-rotation.
            _angulo = float.NaN;
            _pinesContados = -1;
            return true;
        }

        /// <summary>Contenedor del label de bioma del juego en el minimapa pequeño.</summary>
        private static GameObject BiomaJuego(Minimap m)
        {
            UnityEngine.Component c = CampoBioma != null ? CampoBioma.GetValue(m) as UnityEngine.Component : null;
            return c != null ? c.gameObject : null;
        }

        public static void Desmontar()
        {
            if (!_montado) return;
            // The flag is cleared first, so a second call or an exception cannot run the teardown
            // twice.
            _montado = false;
            // If restoring fails partway, the exception is caught so the container is still
            // destroyed and the state below is still cleared.
            try
            {
                if (_giro != null) _giro.localRotation = Quaternion.identity;
                if (_pines != null)
                    for (int i = 0; i < _pines.childCount; i++)
                        _pines.GetChild(i).localRotation = Quaternion.identity;
                if (_nombres != null)
                    for (int i = 0; i < _nombres.childCount; i++)
                        _nombres.GetChild(i).localRotation = Quaternion.identity;
                if (_padreOriginal != null)
                {
                    if (_img != null) { _img.SetParent(_padreOriginal, true); _img.SetSiblingIndex(_indiceOriginal); }
                    if (_pines != null) _pines.SetParent(_padreOriginal, true);
                    if (_nombres != null) _nombres.SetParent(_padreOriginal, true);
                    // Pins and names go back right after the image's original index, so they draw
                    // above it again.
                    if (_pines != null) _pines.SetSiblingIndex(_indiceOriginal + 1);
                    if (_nombres != null) _nombres.SetSiblingIndex(_indiceOriginal + 2);
                }
                Minimap m = _de;
                if (m != null && m.m_smallMarker != null) m.m_smallMarker.localRotation = Quaternion.identity;
                if (m != null && m.m_windMarker != null) m.m_windMarker.localRotation = Quaternion.identity;
            }
            catch (System.Exception e) { MapPlugin.Log.LogWarning("Minimapa circular (desmontar): " + e.Message); }
            if (_circulo != null) UnityEngine.Object.Destroy(_circulo.gameObject);
            _nombres = null; _pines = null; _img = null;
            _giro = null; _circulo = null; _padreOriginal = null;
            if (_biomaJuego != null) _biomaJuego.SetActive(true);
            _biomaJuego = null;
            _de = null;
            // Tumbado SIEMPRE, también en los caminos de error.
            _angulo = float.NaN;
        }

        private static void Volcar(Transform t, int nivel)
        {
            // Depth is capped at 3 so the log stays short on deep hierarchies.
            if (nivel > 3) return;
            Graphic g = t.GetComponent<Graphic>();
            MapPlugin.Log.LogInfo("Minimapa: " + new string(' ', nivel * 2) + t.name
                + (g != null ? " [" + g.GetType().Name + "]" : "") + (t.gameObject.activeSelf ? "" : " (oculto)"));
            for (int i = 0; i < t.childCount && i < 40; i++)
                Volcar(t.GetChild(i), nivel + 1);
        }

        private static void Copiar(RectTransform de, RectTransform a)
        {
            a.anchorMin = de.anchorMin;
            a.anchorMax = de.anchorMax;
            a.pivot = de.pivot;
            a.anchoredPosition = de.anchoredPosition;
            a.sizeDelta = de.sizeDelta;
            a.localScale = de.localScale;
            a.localRotation = de.localRotation;
        }

        // ------------------------------------------------------------------ posición

        /// <summary>Rectángulo (coords de pantalla, arriba-izquierda) del contenedor circular.</summary>
        public static bool RectGui(out Rect r)
        {
            r = default;
            if (_circulo == null || !_circulo.gameObject.activeInHierarchy) return false;
            _circulo.GetWorldCorners(_esq);
            Camera cam = MapaGeo.CamaraDe(_circulo);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, _esq[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, _esq[2]);
            // GUI coordinates grow downward, so the screen y is flipped against Screen.height. Min
            // and max guard against corner order under a flipped camera.
            r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Screen.height - Mathf.Max(a.y, b.y),
                                Mathf.Max(a.x, b.x), Screen.height - Mathf.Min(a.y, b.y));
            // A rect of 4 px or less counts as collapsed or off-screen, and callers skip drawing.
            return r.width > 4f && r.height > 4f;
        }

        /// <summary>Dirección en pantalla (y arriba) de algo a <paramref name="rumbo"/> grados al norte.</summary>
        public static Vector2 DirPantalla(float rumbo)
        {
            // Subtracting the applied map angle turns a world heading into screen space. For
            // example, a target at 90° with the map turned 90° points straight up, at (0,-1).
            float rad = (rumbo - Angulo) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
        }

        // ------------------------------------------------------------------ arte

        /// <summary>Disco blanco con el borde suavizado, para la mascara del recorte.</summary>
        private static Sprite Disco()
        {
            if (_disco != null) return _disco;
            const int N = 256;
            Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] px = new Color32[N * N];
            float c = (N - 1f) / 2f, R = N / 2f - 1f;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // The alpha ramps over one pixel around R for an anti-aliased edge. R is N/2-1
                    // so the edge never touches the texture border.
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(R - d + 0.5f) * 255f));
                }
            t.SetPixels32(px);
            // makeNoLongerReadable frees the CPU copy, so the pixels cannot be read back later.
            t.Apply(false, true);
            _disco = Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            _disco.hideFlags = HideFlags.HideAndDontSave;
            return _disco;
        }
    }
}
