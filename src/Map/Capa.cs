using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Map;

/// <summary>
/// Una capa del HUD dibujada en UN canvas reutilizable. Las piezas del fotograma
/// anterior se reciclan en orden.
/// </summary>
internal sealed class Capa
{
    /// <summary>
    /// Full texture rect; sprites replace it with their own sub-rect of the atlas.
    /// </summary>
    private static readonly Rect UvEntera = new(0, 0, 1, 1);

    private readonly RectTransform _rt;
    private readonly CanvasGroup _grupo;
    private readonly List<Pieza> _piezas = new(64);
    private int _cursor;
    private float _alfa = 1f;

    public Capa(string nombre, Transform lienzo)
    {
        GameObject go = new("MT_Mapa_" + nombre, typeof(RectTransform));
        _rt = (RectTransform)go.transform;
        _rt.SetParent(lienzo, false);
        // Pivot and anchors at top-left so piece positions can be given from the top-left corner,
        // with Y flipped in Colocar.
        _rt.pivot = _rt.anchorMin = _rt.anchorMax = new Vector2(0f, 1f);
        _rt.anchoredPosition = Vector2.zero;
        _rt.sizeDelta = Vector2.zero;
        // Its own Canvas keeps rebuilds of this layer from dirtying the parent canvas.
        go.AddComponent<Canvas>();
        _grupo = go.AddComponent<CanvasGroup>();
        // No bloquean dibujar (todo es raycast false) y no hace falta alimentar
        // el sistema de raycast de uGUI por cada círculo.
        _grupo.interactable = false;
        _grupo.blocksRaycasts = false;
    }

    /// <summary>
    /// El alpha del CanvasGroup de la capa, para todo el lote a la vez.
    /// </summary>
    public float Alfa
    {
        set
        {
            // Exact comparison is enough: the only cost avoided is a redundant write to the group.
            if (value == _alfa) return;
            _alfa = value;
            _grupo.alpha = value;
        }
    }

    /// <summary>
    /// Must be called before drawing each frame; pieces are then handed out in draw order from
    /// index zero.
    /// </summary>
    public void Comenzar() => _cursor = 0;

    /// <summary>Esconde el lote que el fotograma ya no produjo.</summary>
    public void Terminar()
    {
        // Pieces past the cursor were not requested this frame. They are hidden, not destroyed, so
        // a later frame can reuse them.
        for (int i = _cursor; i < _piezas.Count; i++)
        {
            Pieza p = _piezas[i];
            if (!p.Activa) continue;
            p.Activa = false;
            p.Go.SetActive(false);
        }
    }

    public void Tex(Rect r, Texture t, Color c)
    {
        if (t == null) return;
        Imagen(r, 0f, t, UvEntera, c);
    }

    public void Caja(Rect r, Color c) => Imagen(r, 0f, Estilo.Blanco, UvEntera, c);

    /// <summary>Una textura girada sobre el centro del rectángulo, sentido horario.</summary>
    public void Girado(Rect r, Texture t, float grados, Color c)
    {
        if (t == null) return;
        Imagen(r, grados, t, UvEntera, c);
    }

    public void FlechaHacia(Vector2 centro, Vector2 dir, float tam, Color c)
    {
        // Atan2(x, -y) gives zero degrees for a direction pointing up on screen (negative Y in GUI
        // space), growing clockwise. For example, (1, 0) gives 90.
        float grados = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;
        Girado(new Rect(centro.x - tam / 2f, centro.y - tam / 2f, tam, tam), Estilo.Flecha, grados, c);
    }

    /// <summary>El arte del juego (Sprite de un prefab) recortado a su rect utilizable.</summary>
    public void Icono(Rect r, Sprite sprite, Color c)
    {
        // A missing sprite or texture still draws a diamond in the requested colour, so the marker
        // does not vanish.
        if (sprite == null || sprite.texture == null) { Tex(r, Estilo.Rombo, c); return; }
        Pieza p = Tomar(Tipo.Imagen);
        // UVs are recomputed only when the sprite reference changes; the atlas division is per
        // sprite, not per frame.
        if (!ReferenceEquals(sprite, p.Sprite))
        {
            p.Sprite = sprite;
            Texture2D atlas = sprite.texture;
            Rect uv;
            try
            {
                Rect s = sprite.textureRect;
                // Normalises the sprite's pixel rect into the atlas. A 64x64 sprite at (128, 0) in
                // a 512x256 atlas gives uv (0.25, 0, 0.125, 0.25).
                uv = new Rect(s.x / atlas.width, s.y / atlas.height, s.width / atlas.width, s.height / atlas.height);
            }
            catch { uv = UvEntera; }
            PonerImagen(p, atlas, uv);
        }
        Colocar(p, r, 0f);
        PonerColor(p, c);
    }

    /// <summary>
    /// Un icono sobre un disco oscuro, rodeado de un aro del color dado que
    /// puede girar.
    /// </summary>
    public void IconoMarcado(Vector2 centro, float tam, Sprite sprite, Color color, float alfa, bool girar)
    {
        // The ring is 1.55 times the icon size and the dark disc 1.24 times, so the disc shows as
        // a band between the icon and the ring.
        float inset = tam * 1.55f;
        Rect disco = new(centro.x - inset / 2f, centro.y - inset / 2f, inset, inset);
        Tex(new Rect(centro.x - tam * 0.62f, centro.y - tam * 0.62f, tam * 1.24f, tam * 1.24f),
            Estilo.Disco, new Color(0.05f, 0.04f, 0.03f, 0.72f * alfa));
        // El aro, girando o fijo.
        if (girar)
            Girado(disco, Estilo.Circulo, Time.unscaledTime * 25f % 360f, new Color(color.r, color.g, color.b, 0.9f * alfa));
        else
            Tex(disco, Estilo.Circulo, new Color(color.r, color.g, color.b, 0.9f * alfa));
        Icono(new Rect(centro.x - tam / 2f, centro.y - tam / 2f, tam, tam), sprite, new Color(1f, 1f, 1f, alfa));
    }

    /// <summary>
    /// Un sprite 9-slice (Image.Type.Sliced).
    /// </summary>
    public void Corte(Rect r, Sprite sprite)
    {
        if (sprite == null) return;
        Pieza p = Tomar(Tipo.Corte);
        if (!ReferenceEquals(sprite, p.Sprite))
        {
            p.Sprite = sprite;
            // Assigned only on change, because setting a sprite on an Image dirties its layout and
            // mesh.
            p.Corte.sprite = sprite;
        }
        Colocar(p, r, 0f);
    }

    /// <summary>
    /// Texto de la fuente dinámica del juego, con una sombra ligera. Sólo se
    /// tocan las propiedades del componente que cambian.
    /// </summary>
    public void Texto(Rect r, string text, float size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft,
        bool bold = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        Pieza p = Tomar(Tipo.Texto);
        Text t = p.Txt;
        Font fuente = Fuente;
        if (!ReferenceEquals(fuente, p.Fuente)) { p.Fuente = fuente; t.font = fuente; }
        // The font size is rounded and clamped to at least 8, so 7.4 becomes 8 and 13.6 becomes
        // 14.
        int tam = Mathf.Max(8, Mathf.RoundToInt(size));
        if (tam != p.Tamano) { p.Tamano = tam; t.fontSize = tam; }
        if (bold != p.Negrita) { p.Negrita = bold; t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal; }
        if (anchor != p.Ancla) { p.Ancla = anchor; t.alignment = anchor; }
        // Ordinal comparison before assigning, because setting Text.text forces a mesh rebuild.
        if (!string.Equals(text, p.Cadena, System.StringComparison.Ordinal)) { p.Cadena = text; t.text = text; }
        // The shadow offset grows with size: one pixel up to size 12, then size/12, so size 24
        // gives (2, -2).
        float desfase = Mathf.Max(1f, size / 12f);
        if (desfase != p.Desfase)
        {
            p.Desfase = desfase;
            p.Sombra.effectDistance = new Vector2(desfase, -desfase);
        }
        Colocar(p, r, 0f);
        PonerColor(p, color);
    }

    // El último cálculo vive dentro de la capa (los estilos son globales): las
    // cadenas fijas de la interfaz se miden una vez, no cada fotograma.
    private string _mTexto;
    private Font _mFuente;
    private int _mTam;
    private bool _mNegrita;
    private Vector2 _mMedida;

    /// <summary>Anchura y altura del texto en píxeles, con caché por cadena.</summary>
    public Vector2 Medir(string text, float size, bool bold = false)
    {
        Font fuente = Fuente;
        int tam = Mathf.Max(8, Mathf.RoundToInt(size));
        // The cache hit uses reference equality on the string, so it only pays off for the same
        // string instance each frame. An equal but freshly built string is measured again.
        if (ReferenceEquals(text, _mTexto) && ReferenceEquals(fuente, _mFuente) && tam == _mTam && bold == _mNegrita)
            return _mMedida;
        _mTexto = text;
        _mFuente = fuente;
        _mTam = tam;
        _mNegrita = bold;
        // The settings match the Text pieces (overflow, no wrapping, scale 1), so the measured
        // size is what Texto will draw.
        TextGenerationSettings opciones = new()
        {
            font = fuente,
            fontSize = tam,
            fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
            richText = true,
            scaleFactor = 1f,
            lineSpacing = 1f,
            color = Color.white,
            textAnchor = TextAnchor.UpperLeft,
            pivot = Vector2.zero,
            generationExtents = Vector2.zero,
            horizontalOverflow = HorizontalWrapMode.Overflow,
            verticalOverflow = VerticalWrapMode.Overflow,
            generateOutOfBounds = true,
            updateBounds = false,
        };
        // Null or empty text measures as zero without calling the generator.
        _mMedida = string.IsNullOrEmpty(text) ? Vector2.zero :
            new Vector2(_generador.GetPreferredWidth(text, opciones), _generador.GetPreferredHeight(text, opciones));
        return _mMedida;
    }

    private static readonly TextGenerator _generador = new();

    /// <summary>La fuente del juego, o una integrada de Unity si no hay.</summary>
    private static Font Fuente
    {
        get
        {
            Font f = Estilo.Fuente();
            if (f != null) return f;
            // The fallback font is looked up once and kept; the game font is asked for again on
            // every access and wins whenever it is available.
            if (_base == null)
            {
                // Newer Unity ships LegacyRuntime.ttf and older ones Arial.ttf. A lookup that
                // throws is ignored and the next name is tried.
                try { _base = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch { }
                if (_base == null)
                {
                    try { _base = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                    catch { }
                }
            }
            return _base;
        }
    }

    private static Font _base;

    // ---------------------------------------------------------- piezas

    private void Imagen(Rect r, float grados, Texture t, Rect uv, Color c)
    {
        Pieza p = Tomar(Tipo.Imagen);
        // Clears the cached sprite so that a later Icono on this piece recomputes its UVs instead
        // of trusting stale ones.
        p.Sprite = null;
        PonerImagen(p, t, uv);
        Colocar(p, r, grados);
        PonerColor(p, c);
    }

    private static void PonerImagen(Pieza p, Texture t, Rect uv)
    {
        if (!ReferenceEquals(t, p.Tex)) { p.Tex = t; p.Img.texture = t; }
        if (uv != p.Uv) { p.Uv = uv; p.Img.uvRect = uv; }
    }

    private static void PonerColor(Pieza p, Color c)
    {
        // Every setter compares with the cached value first; writing to a uGUI graphic marks it
        // dirty even when the value is equal.
        if (c.Equals(p.Color)) return;
        p.Color = c;
        // The fallback to Txt covers text pieces; slice pieces have neither component, and their
        // colour is never set.
        if (p.Img != null) p.Img.color = c;
        else if (p.Txt != null) p.Txt.color = c;
    }

    /// <summary>Un rect código (Y hacia abajo, origen arriba-izquierda) en una esquina de ancla.</summary>
    private static void Colocar(Pieza p, Rect r, float grados)
    {
        // Converts the code rect to the centre pivot with Y negated. For example, Rect(10, 20, 30,
        // 40) becomes anchored (25, -40).
        Vector2 pos = new(r.x + r.width * 0.5f, -(r.y + r.height * 0.5f));
        if (pos.x != p.Pos.x || pos.y != p.Pos.y) { p.Pos = pos; p.Rt.anchoredPosition = pos; }
        Vector2 tam = new(r.width, r.height);
        if (tam.x != p.Tam.x || tam.y != p.Tam.y) { p.Tam = tam; p.Rt.sizeDelta = tam; }
        if (grados != p.Giro)
        {
            p.Giro = grados;
            // En un canvas plano, +Z localRotation es sentido antihorario en
            // pantalla; el convenio de la familia es horario.
            p.Rt.localRotation = Quaternion.Euler(0f, 0f, -grados);
        }
    }

    /// <summary>
    /// La pieza del fotograma. En régimen estacionario la plantilla del lote
    /// coincide con la lista: se devuelve sin tocar nada (cero asignaciones).
    /// </summary>
    private Pieza Tomar(Tipo tipo)
    {
        int i = _cursor++;
        Pieza p;
        // Fast path: the same kind at the same slot as last frame means nothing to reparent or
        // reorder.
        if (i < _piezas.Count && _piezas[i].Tipo == tipo)
        {
            p = _piezas[i];
        }
        else
        {
            p = null;
            // Otherwise a piece of this kind is pulled from later in the list, so a change in the
            // draw sequence reuses existing objects before creating new ones.
            for (int j = i + 1; j < _piezas.Count; j++)
                if (_piezas[j].Tipo == tipo) { p = _piezas[j]; _piezas.RemoveAt(j); break; }
            if (p == null) p = Crear(tipo);
            _piezas.Insert(i, p);
            // The sibling order must match the list order, because uGUI draws later siblings on
            // top.
            p.Rt.SetSiblingIndex(i);
        }
        if (!p.Activa) { p.Activa = true; p.Go.SetActive(true); }
        return p;
    }

    private Pieza Crear(Tipo tipo)
    {
        GameObject go = new("Pieza", typeof(RectTransform));
        // Starts active, so the activation check in Tomar does not call SetActive again.
        Pieza p = new() { Tipo = tipo, Go = go, Rt = (RectTransform)go.transform, Activa = true };
        p.Rt.SetParent(_rt, false);
        p.Rt.anchorMin = p.Rt.anchorMax = new Vector2(0f, 1f);
        p.Rt.pivot = new Vector2(0.5f, 0.5f);
        p.Rt.anchoredPosition = Vector2.zero;
        p.Rt.sizeDelta = Vector2.zero;
        switch (tipo)
        {
            case Tipo.Imagen:
                p.Img = go.AddComponent<RawImage>();
                p.Img.raycastTarget = false;
                // The cache is seeded from the component defaults, so the first PonerColor or
                // PonerImagen compares against the real values.
                p.Color = p.Img.color;
                p.Tex = p.Img.texture;
                break;
            case Tipo.Corte:
                p.Corte = go.AddComponent<Image>();
                p.Corte.raycastTarget = false;
                p.Corte.type = Image.Type.Sliced;
                p.Corte.fillCenter = true;
                break;
            default:
                p.Txt = go.AddComponent<Text>();
                p.Txt.raycastTarget = false;
                p.Txt.supportRichText = true;
                p.Txt.horizontalOverflow = HorizontalWrapMode.Overflow;
                p.Txt.verticalOverflow = VerticalWrapMode.Overflow;
                p.Txt.resizeTextForBestFit = false;
                p.Txt.alignByGeometry = false;
                p.Txt.lineSpacing = 1f;
                p.Tamano = p.Txt.fontSize;
                p.Ancla = p.Txt.alignment;
                p.Color = p.Txt.color;
                p.Sombra = go.AddComponent<Shadow>();
                p.Sombra.effectColor = new Color(0f, 0f, 0f, 0.85f);
                p.Sombra.useGraphicAlpha = true;
                // NaN never equals any value, so the first Texto call always sets the shadow
                // distance.
                p.Desfase = float.NaN;
                break;
        }
        return p;
    }

    private enum Tipo { Imagen, Texto, Corte }

    private sealed class Pieza
    {
        public Tipo Tipo;
        public GameObject Go;
        public RectTransform Rt;
        public RawImage Img;
        public Image Corte;
        public Text Txt;
        public Shadow Sombra;
        public bool Activa;
        public Vector2 Pos, Tam;
        public float Giro;
        public Color Color;
        public Texture Tex;
        /// <summary>
        /// Matches the RawImage default uvRect, so full-texture draws never write it.
        /// </summary>
        public Rect Uv = new(0, 0, 1, 1);
        public Sprite Sprite;
        public string Cadena;
        public Font Fuente;
        public int Tamano;
        public bool Negrita;
        public TextAnchor Ancla;
        public float Desfase;
    }
}
