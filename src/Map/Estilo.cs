using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PRIRONOR.Map;

/// <summary>
/// Estilo visual propio del mapa y de la brújula.
///
/// <para>Colores, textos con sombra, botones y formas generadas al vuelo —un círculo, un rombo, una
/// flecha— y un disco de sombra bajo los íconos, en RGBA32, o el arte propio si está en disco.</para>
/// </summary>
internal static class Estilo
{
  public static readonly Color Oro = new Color(0.93f, 0.76f, 0.42f);
  public static readonly Color OroTenue = new Color(0.55f, 0.43f, 0.24f);
  public static readonly Color Claro = new Color(0.93f, 0.89f, 0.80f);
  public static readonly Color Gris = new Color(0.62f, 0.58f, 0.50f);
  public static readonly Color Rojo = new Color(1.00f, 0.42f, 0.36f);
  public static readonly Color Naranja = new Color(1.00f, 0.58f, 0.18f);
  public static readonly Color Mana = new Color(0.45f, 0.72f, 1.00f);
  public static readonly Color Verde = new Color(0.55f, 0.92f, 0.55f);
  public static readonly Color Fondo = new Color(0.085f, 0.067f, 0.05f, 0.95f);

  // La fuente del vanilla (Norse*). Si aún no está cargada se reintenta cada 5 s.
  private static Font _font;
  private static float _fontRetry;

  /// <summary>Escala de la UI: altura de pantalla respecto a 1080 por la escala configurada.</summary>
  public static float S => Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f) * Mathf.Clamp(MapPlugin.Escala.Value, 0.6f, 2f);

  /// <summary>
  /// Fuente Norse del vanilla: primero la que empiece por "Norsebold", si no la que empiece por
  /// "Norse". Null mientras no se encuentre.
  /// </summary>
  public static Font Fuente()
  {
    if (_font != null) return _font;
    // The search over all loaded fonts is costly, so while it fails it runs at most once every 5
    // s. A font that has been found stays cached for good.
    if (Time.unscaledTime < _fontRetry) return null;
    _fontRetry = Time.unscaledTime + 5f;

    Font[] todas = Resources.FindObjectsOfTypeAll<Font>();
    Font f = todas.FirstOrDefault(x => x != null && x.name.StartsWith("Norsebold", StringComparison.OrdinalIgnoreCase));
    // The cast to object tests for a true null, skipping Unity's overloaded ==.
    if ((object)f == null)
      f = todas.FirstOrDefault(x => x != null && x.name.StartsWith("Norse", StringComparison.OrdinalIgnoreCase));
    _font = f;
    return _font;
  }

  /// <summary>Estilo de texto único: solo se tocan las propiedades que cambian respecto a la última llamada.</summary>
  public static GUIStyle Label(float size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft,
    bool bold = false, bool recortar = false, bool envolver = false)
  {
    // The single style is created on first use inside OnGUI because GUI.skin can only be read
    // there.
    if (_label == null)
    {
      _label = new GUIStyle(GUI.skin.label) { richText = true, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
      _lFuente = _label.font; _lTam = _label.fontSize; _lEstilo = _label.fontStyle;
      _lAncla = _label.alignment; _lColor = _label.normal.textColor; _lRecorte = _label.clipping; _lEnvolver = _label.wordWrap;
    }
    Font f = Fuente();
    // The comparison is by reference through object to skip Unity's overloaded == and its native
    // check, so a font just set is never reassigned.
    if ((object)f != (object)_lFuente) { _label.font = f; _lFuente = f; }

    int tam = Mathf.Max(8, Mathf.RoundToInt(size));
    if (tam != _lTam) { _label.fontSize = tam; _lTam = tam; }
    FontStyle e = bold ? FontStyle.Bold : FontStyle.Normal;
    if (e != _lEstilo) { _label.fontStyle = e; _lEstilo = e; }
    if (anchor != _lAncla) { _label.alignment = anchor; _lAncla = anchor; }
    // Every change to a GUIStyle property has a cost; since a single style serves all texts, only
    // what differs from the previous call gets written.
    if (!color.Equals(_lColor)) { _label.normal.textColor = color; _lColor = color; }
    TextClipping rec = recortar ? TextClipping.Clip : TextClipping.Overflow;
    if (rec != _lRecorte) { _label.clipping = rec; _lRecorte = rec; }
    if (envolver != _lEnvolver) { _label.wordWrap = envolver; _lEnvolver = envolver; }
    return _label;
  }

  /// <summary>
  /// Texto con sombra: una primera pasada en negro, desplazada y a medio gas, y encima el texto.
  /// </summary>
  public static void Texto(Rect r, string text, float size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft,
    bool bold = false, bool recortar = false, bool envolver = false)
  {
    if (string.IsNullOrEmpty(text)) return;
    Color g = GUI.color;
    // GUI.color is reset to white because its alpha is already folded into the style colour; left
    // in place it would be applied twice.
    GUI.color = Color.white;

    // The shadow is 85% black scaled by the text alpha and by GUI.color, so faded text keeps a
    // shadow that fades with it.
    GUIStyle sombra = Label(size, new Color(0f, 0f, 0f, 0.85f * color.a * g.a),
      anchor, bold, recortar, envolver);
    // The shadow offset grows with the size and is never under 1 px. Example: size 24 gives 2 px.
    float off = Mathf.Max(1f, size / 12f);
    GUI.Label(new Rect(r.x + off, r.y + off, r.width, r.height), text, sombra);

    GUIStyle s = Label(size, new Color(color.r, color.g, color.b, color.a * g.a),
      anchor, bold, recortar, envolver);
    GUI.Label(r, text, s);
    GUI.color = g;
  }

  /// <summary>Texto de varias líneas, recortado y envuelto.</summary>
  public static void Parrafo(Rect r, string text, float size, Color color)
  {
    Texto(r, text, size, color, TextAnchor.UpperLeft, false, recortar: true, envolver: true);
  }

  /// <summary>
  /// Ancho y alto que ocupa un texto a un tamaño, sin envolver.
  /// </summary>
  private static readonly GUIContent _medida = new GUIContent();
  public static Vector2 Medir(string text, float size, bool bold = false)
  {
    _medida.text = text;
    return Label(size, Color.white, bold: bold).CalcSize(_medida);
  }

  // ---------------- dibujo ----------------

  /// <summary>Rectángulo liso de un color (con la alfa de GUI.color).</summary>
  public static void Caja(Rect r, Color c)
  {
    Color g = GUI.color;
    GUI.color = new Color(c.r, c.g, c.b, c.a * g.a);
    GUI.DrawTexture(r, Blanco);
    GUI.color = g;
  }

  /// <summary>Caja con borde: el borde debajo y el fondo encima, metido el grosor.</summary>
  public static void Marco(Rect r, Color fondo, Color borde, float grosor)
  {
    Caja(r, borde);
    Caja(new Rect(r.x + grosor, r.y + grosor, r.width - 2f * grosor, r.height - 2f * grosor), fondo);
  }

  /// <summary>Textura teñida (con la alfa de GUI.color).</summary>
  public static void Tex(Rect r, Texture t, Color c)
  {
    if (t == null) return;
    Color g = GUI.color;
    GUI.color = new Color(c.r, c.g, c.b, c.a * g.a);
    GUI.DrawTexture(r, t);
    GUI.color = g;
  }

  /// <summary>Textura teñida y girada sobre su centro.</summary>
  public static void Girado(Rect r, Texture t, float grados, Color c)
  {
    if (t == null) return;
    Matrix4x4 m = GUI.matrix;
    GUIUtility.RotateAroundPivot(grados, r.center);
    Tex(r, t, c);
    GUI.matrix = m;
  }

  /// <summary>La flecha centrada en un punto y apuntando en una dirección de pantalla.</summary>
  public static void FlechaHacia(Vector2 centro, Vector2 dir, float tam, Color c)
  {
    // Atan2(x, −y) gives 0° for a direction pointing up the screen, where the arrow texture
    // points, and grows clockwise because screen y runs downward.
    float ang = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;
    Girado(new Rect(centro.x - tam / 2f, centro.y - tam / 2f, tam, tam), Flecha, ang, c);
  }

  /// <summary>Línea recta de un grosor entre dos puntos.</summary>
  public static void Linea(Vector2 a, Vector2 b, float grosor, Color c)
  {
    Vector2 d = b - a;
    float largo = d.magnitude;
    // Segments under half a pixel are skipped so the angle is never worked out from a near-zero
    // vector.
    if (largo < 0.5f) return;
    Matrix4x4 m = GUI.matrix;
    // The box is drawn horizontally from a and rotated around a; grosor/2 centres it on the line.
    GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
    Caja(new Rect(a.x, a.y - grosor / 2f, largo, grosor), c);
    GUI.matrix = m;
  }

  /// <summary>Línea discontinua recortada a un rectángulo (como mucho 300 trazos).</summary>
  public static void LineaDiscontinua(Vector2 a, Vector2 b, float grosor, float trazo, float hueco, Color c, Rect dentro)
  {
    Vector2 d = b - a;
    float largo = d.magnitude;
    if (largo < 1f) return;
    float t0 = 0f, t1 = 1f;
    // Liang–Barsky clipping against the four sides of the box narrows [t0, t1] along a→b; if any
    // side rejects the segment nothing is drawn. Example: a=(−10,50), b=(110,50), box 0..100 gives
    // t0≈0.083, t1≈0.917.
    if (!Recortar(-d.x, a.x - dentro.xMin, ref t0, ref t1) || !Recortar(d.x, dentro.xMax - a.x, ref t0, ref t1)
      || !Recortar(-d.y, a.y - dentro.yMin, ref t0, ref t1) || !Recortar(d.y, dentro.yMax - a.y, ref t0, ref t1))
      return;
    Vector2 u = d / largo;
    float paso = trazo + hueco;
    float fin = t1 * largo;
    // The 300 cap bounds the work when the step is tiny or zero, since a zero step would never
    // advance s.
    int tope = 300;
    // Dashes are counted from a, not from the clipped start, so the dash pattern does not slide
    // when the box moves; s starts at the last dash boundary before the visible part.
    float s = Mathf.Floor(t0 * largo / paso) * paso;
    while (s < fin && tope-- > 0)
    {
      // The first dash may begin before the clip, so it is cut to t0·largo; the last one is cut to
      // fin.
      float ini = Mathf.Max(s, t0 * largo);
      float hasta = Mathf.Min(s + trazo, fin);
      if (hasta > ini) Linea(a + u * ini, a + u * hasta, grosor, c);
      s += paso;
    }
  }

  /// <summary>Un lado del recorte de Liang–Barsky: estrecha [t0, t1] o dice que no queda nada.</summary>
  private static bool Recortar(float p, float q, ref float t0, ref float t1)
  {
    // A side parallel to the segment (p≈0) keeps everything if q≥0 (inside that side) and rejects
    // everything otherwise.
    if (Mathf.Abs(p) < 1e-6f) return q >= 0f;
    float r = q / p;
    // p<0 means the segment enters through this side, so r can only raise t0; p>0 means it leaves,
    // so r can only lower t1. When t0 ends up above t1 the segment lies outside.
    if (p < 0f)
    {
      if (r > t1) return false;
      if (r > t0) t0 = r;
    }
    else
    {
      if (r < t0) return false;
      if (r < t1) t1 = r;
    }
    return true;
  }

  /// <summary>Un sprite (su trozo del atlas) teñido; sin sprite, el rombo.</summary>
  public static void Icono(Rect r, Sprite sprite, Color c)
  {
    if (sprite == null || sprite.texture == null) { Tex(r, Rombo, c); return; }
    Color g = GUI.color;
    GUI.color = new Color(c.r, c.g, c.b, c.a * g.a);
    Texture2D t = sprite.texture;
    Rect uv;
    try
    {
      Rect tr = sprite.textureRect;
      // The atlas rect is in pixels and is divided by the texture size to get UVs; should reading
      // it throw, the whole texture is used.
      uv = new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height);
    }
    catch { uv = new Rect(0f, 0f, 1f, 1f); }
    GUI.DrawTextureWithTexCoords(r, t, uv);
    GUI.color = g;
  }

  /// <summary>Ícono marcado: disco de sombra, anillo (girando si se pide) y el ícono encima.</summary>
  public static void IconoMarcado(Vector2 centro, float tam, Sprite sprite, Color color, float alfa, bool girar)
  {
    float anillo = tam * 1.55f;
    Rect ra = new Rect(centro.x - anillo / 2f, centro.y - anillo / 2f, anillo, anillo);
    // The shadow disc covers 1.24 times the icon and the ring 1.55 times; the icon is drawn last,
    // on top.
    Tex(new Rect(centro.x - tam * 0.62f, centro.y - tam * 0.62f, tam * 1.24f, tam * 1.24f), Disco, new Color(0.05f, 0.04f, 0.03f, 0.72f * alfa));
    Color ca = new Color(color.r, color.g, color.b, 0.9f * alfa);
    // The ring turns 25° per second in unscaled time, so it keeps turning while the game is
    // paused.
    if (girar) Girado(ra, Circulo, Time.unscaledTime * 25f % 360f, ca);
    else Tex(ra, Circulo, ca);
    Icono(new Rect(centro.x - tam / 2f, centro.y - tam / 2f, tam, tam), sprite, new Color(1f, 1f, 1f, alfa));
  }

  // ---------------- formas (Texture2D generadas, cacheadas) ----------------

  private static Texture2D _blanco;
  private static Texture2D _disco;
  private static Texture2D _circulo;
  private static Texture2D _flecha;
  private static Texture2D _banda;
  private static Texture2D _rombo;
  private static bool _spriteBuscado;
  private static Sprite _spriteDestino;

  public static Texture2D Blanco { get { return _blanco ? _blanco : (_blanco = Solido(Color.white)); } }

  private static Texture2D Solido(Color c)
  {
    Texture2D t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
    t.SetPixel(0, 0, c);
    t.Apply();
    return t;
  }

  /// <summary>
  /// Disco de sombra debajo de cada ícono: arte propio o, si no lo hay, generado.
  /// </summary>
  public static Texture2D Disco
  {
    get { return _disco ? _disco : (_disco = Arte("disco") ?? Generar(64, DiscoAlfa)); }
  }

  /// <summary>Anillo alrededor de un ícono marcado.</summary>
  public static Texture2D Circulo
  {
    get { return _circulo ? _circulo : (_circulo = Arte("circulo_magico") ?? Generar(128, CirculoAlfa)); }
  }

  /// <summary>Flecha fina del borde de pantalla al objetivo (blanca, se tiñe al dibujar).</summary>
  public static Texture2D Flecha
  {
    get { return _flecha ? _flecha : (_flecha = Arte("flecha") ?? Generar(64, FlechaAlfa)); }
  }

  /// <summary>
  /// True si la banda de la brújula viene del arte propio.
  /// </summary>
  public static bool BandaPropia { get; private set; }

  /// <summary>
  /// La banda horizontal de la brújula: el arte propio o, si no lo hay, una franja generada que se
  /// desvanece a los lados.
  /// </summary>
  public static Texture2D Banda
  {
    get
    {
      if (_banda) return _banda;
      _banda = Arte("brujula_fondo");
      // BandaPropia must be set before falling back to the generated strip, so callers can tell
      // which of the two they were given.
      BandaPropia = _banda != null;
      if (!BandaPropia) _banda = GenerarBanda();
      return _banda;
    }
  }

  /// <summary>Rombo de los destinos, y de reserva para los íconos sin sprite.</summary>
  public static Texture2D Rombo
  {
    get { return _rombo ? _rombo : (_rombo = Arte("destino") ?? Generar(64, RomboAlfa)); }
  }

  /// <summary>
  /// Carga de antemano las texturas para que al abrir el mapa no haya que ir al disco.
  /// </summary>
  internal static void Precargar()
  {
    // Precargar reads each property for its side effect of loading and caching; the two minimap
    // frames go only into the art cache.
    _ = Blanco; _ = Disco; _ = Circulo; _ = Flecha; _ = Banda; _ = Rombo; _ = SpriteDestino;
    Arte("minimapa_marco_cuadrado"); Arte("minimapa_marco_redondo");
  }

  /// <summary>
  /// El icono de destino: el arte propio «destino» teñido del color Mana. Null si no hay arte o no se
  /// ha podido preparar.
  /// </summary>
  public static Sprite SpriteDestino
  {
    get
    {
      // The flag lets the search run only once; a missing file or a failure stays null with no
      // further tries.
      if (_spriteBuscado) return _spriteDestino;
      _spriteBuscado = true;
      Texture2D src = Arte("destino");
      if (src is null) return null;
      try
      {
        Color[] px = src.GetPixels();
        for (int i = 0; i < px.Length; i++)
          px[i] = new Color(px[i].r * Mana.r, px[i].g * Mana.g, px[i].b * Mana.b, px[i].a);
        Texture2D t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        t.SetPixels(px); t.Apply();
        _spriteDestino = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
        _spriteDestino.hideFlags = HideFlags.HideAndDontSave;
      }
      catch (Exception ex) { MapPlugin.Log.LogWarning("Icono de destino: " + ex.Message); _spriteDestino = null; }
      return _spriteDestino;
    }
  }

  /// <summary>Generador: píxeles blancos cuya alfa da la función (con un supermuestreo de 4×4).</summary>
  internal static Texture2D Generar(int n, Func<float, float, float> alfa)
  {
    Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
    t.filterMode = FilterMode.Bilinear;
    t.wrapMode = TextureWrapMode.Clamp;
    Texture2D t2 = t;
    Color[] px = new Color[n * n];
    for (int py = 0; py < n; py++)
    for (int px_ = 0; px_ < n; px_++)
    {
      float a = 0f;
      for (int sy = 0; sy < 4; sy++)
      for (int sx = 0; sx < 4; sx++)
      {
        // Each pixel is sampled 4×4 at sub-pixel centres mapped to [−1, 1], and the mean gives
        // smooth antialiased edges.
        float u = ((px_ + (sx + 0.5f) / 4f) / n) * 2f - 1f;
        float v = ((py + (sy + 0.5f) / 4f) / n) * 2f - 1f;
        a += alfa(u, v);
      }
      px[py * n + px_] = new Color(1f, 1f, 1f, Mathf.Clamp01(a / 16f));
    }
    t2.SetPixels(px);
    t2.Apply();
    return t2;
  }

  /// <summary>Disco de 0.94 de radio.</summary>
  private static float DiscoAlfa(float u, float v)
  {
    float r2 = u * u + v * v;
    return r2 <= 0.94f * 0.94f ? 1f : 0f;
  }

  /// <summary>
  /// Anillo fino por fuera, otro más fino por dentro y entre ambos muescas cada 30°. Se gira
  /// despacio al dibujar.
  /// </summary>
  private static float CirculoAlfa(float u, float v)
  {
    float r = Mathf.Sqrt(u * u + v * v);
    if (r > 0.86f && r < 0.97f) return 1f;
    if (r > 0.62f && r < 0.67f) return 1f;
    if (r > 0.67f && r < 0.86f)
    {
      float ang = Mathf.Atan2(v, u) * Mathf.Rad2Deg;
      // An angle counts as a notch when it lies within 3.2° of the nearest multiple of 30°, which
      // gives 12 notches.
      float d = Mathf.Abs(Mathf.DeltaAngle(ang, Mathf.Round(ang / 30f) * 30f));
      return d < 3.2f ? 1f : 0f;
    }
    return 0f;
  }

  /// <summary>Flecha de navegación: punta arriba, hueco en la base.</summary>
  private static float FlechaAlfa(float u, float v)
  {
    bool dentro = EnTriangulo(u, v, 0f, 0.92f, 0.82f, -0.82f, -0.82f, -0.82f);
    // Taking away a second triangle whose tip sits at v=−0.30 cuts the notch in the arrow's base.
    bool hueco = EnTriangulo(u, v, 0f, -0.30f, 0.86f, -0.90f, -0.86f, -0.90f);
    return dentro && !hueco ? 1f : 0f;
  }

  /// <summary>Rombo centrado: contorno y un rombo pequeño en el centro.</summary>
  private static float RomboAlfa(float u, float v)
  {
    float d = Mathf.Abs(u) + Mathf.Abs(v);
    // The outline has a |u|+|v| band from 0.55 to 0.92, plus a solid centre below 0.32.
    return d < 0.92f && d > 0.55f || d < 0.32f ? 1f : 0f;
  }

  private static bool EnTriangulo(float px, float py, float ax, float ay, float bx, float by, float cx, float cy)
  {
    float s1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
    float s2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
    float s3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
    // The point lies inside when the three edge cross products do not differ in sign; zero counts
    // as on the edge, and so as inside.
    bool neg = s1 < 0 || s2 < 0 || s3 < 0, pos = s1 > 0 || s2 > 0 || s3 > 0;
    return !(neg && pos);
  }

  /// <summary>
  /// La franja de la banda propia: una fila de 256 píxeles blancos que se desvanece suavemente en
  /// el 20% de cada lado.
  /// </summary>
  private static Texture2D GenerarBanda()
  {
    Texture2D t = new Texture2D(256, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
    t.filterMode = FilterMode.Bilinear;
    t.wrapMode = TextureWrapMode.Clamp;
    Texture2D t2 = t;
    for (int i = 0; i < 256; i++)
    {
      float x = i / 255f;
      // The product of two smoothsteps sets alpha to 0 at both ends and to 1 across the middle
      // 60%.
      float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x / 0.2f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - x) / 0.2f));
      t2.SetPixel(i, 0, new Color(1f, 1f, 1f, a));
    }
    t2.Apply();
    return t2;
  }

  // ---------------- arte propio (PNG) ----------------

  // Los PNG que trae el mod. Si no están, o no se leen, el mod sigue con lo generado.
  private static readonly Dictionary<string, Texture2D> _arte = new Dictionary<string, Texture2D>();

  /// <summary>
  /// El arte propio: Assets/&lt;nombre&gt;.png junto a la dll, o null si no está o no se lee. El
  /// resultado, también el null, queda cacheado.
  /// </summary>
  internal static Texture2D Arte(string nombre)
  {
    // A null result is cached as well, so a missing file is looked up on disk only once.
    if (_arte.TryGetValue(nombre, out Texture2D cached)) return cached;
    Texture2D t = null;
    try
    {
      string dir = MapPlugin.Dir;
      // A null Dir becomes an empty string, which turns the path into a relative Assets folder.
      string ruta = Path.Combine(Path.Combine(dir ?? "", "Assets"), nombre + ".png");
      if (File.Exists(ruta))
      {
        t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        // LoadImage resizes the 2×2 placeholder to the image size; a failure drops the texture and
        // caches null.
        if (!UnityEngine.ImageConversion.LoadImage(t, File.ReadAllBytes(ruta)))
          t = null;
        else
          MapPlugin.Log.LogInfo("Arte propio: " + nombre + ".png");
      }
    }
    catch (Exception ex) { MapPlugin.Log.LogWarning("No se pudo leer Assets/" + nombre + ".png: " + ex.Message); t = null; }
    _arte[nombre] = t;
    return t;
  }

  /// <summary>
  /// Copia de una textura reescalada (muestreo bilineal) a w×h y teñida.
  /// </summary>
  private static Texture2D Reducida(Texture2D src, int w, int h, Color tinte)
  {
    Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
    t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
    Texture2D t2 = t;
    Color[] px = new Color[w * h];
    for (int y = 0; y < h; y++)
    for (int x = 0; x < w; x++)
      px[y * w + x] = src.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h) * tinte;
    t2.SetPixels(px);
    t2.Apply();
    return t2;
  }

  /// <summary>
  /// El marco cuadrado del minimapa (arte propio). Al cargarlo se mide su hueco
  /// (<see cref="HuecoMarcoCuadrado"/>). Null ⇒ no hay marco propio.
  /// </summary>
  private static bool _marcoCuadradoBuscado;
  private static Texture2D _marcoCuadrado;

  public static Texture2D MarcoMinimapaCuadrado
  {
    get
    {
      if (_marcoCuadradoBuscado) return _marcoCuadrado;
      _marcoCuadradoBuscado = true;
      _marcoCuadrado = Arte("minimapa_marco_cuadrado");
      if (_marcoCuadrado != null) HuecoMarcoCuadrado = MedirHueco(_marcoCuadrado);
      return _marcoCuadrado;
    }
  }

  /// <summary>Caminata hacia fuera desde el centro por la fila y la columna medias, mientras el píxel sea transparente.</summary>
  private static Rect MedirHueco(Texture2D t)
  {
    try
    {
      int w = t.width, h = t.height;
      int cx = w / 2, cy = h / 2;
      int izq = cx, der = cx, ab = cy, ar = cy;
      while (izq > 0 && t.GetPixel(izq - 1, cy).a < 0.05f) izq--;
      while (der < w - 1 && t.GetPixel(der + 1, cy).a < 0.05f) der++;
      while (ab > 0 && t.GetPixel(cx, ab - 1).a < 0.05f) ab--;
      while (ar < h - 1 && t.GetPixel(cx, ar + 1).a < 0.05f) ar++;
      // Demasiado pequeño: no nos fiamos del dato y seguimos con el hueco por defecto.
      if (der - izq < w / 4 || ar - ab < h / 4) return new Rect(0.08f, 0.08f, 0.84f, 0.84f);
      // La y del resultado se cuenta desde arriba.
      return new Rect((float)izq / w, 1f - (ar + 1f) / h, (der - izq + 1f) / w, (ar - ab + 1f) / h);
    }
    catch { return new Rect(0.08f, 0.08f, 0.84f, 0.84f); }
  }

  /// <summary>Hueco x, y, ancho, alto en FRACCIÓN (0..1) del marco cuadrado.</summary>
  public static Rect HuecoMarcoCuadrado { get; private set; } = new Rect(0.08f, 0.08f, 0.84f, 0.84f);

  /// <summary>
  /// El marco cuadrado reducido de modo que su borde más fino mida 18 px, como sprite con bordes
  /// para estirarse sin deformar el marco. False si no hay marco propio.
  /// </summary>
  private static UnityEngine.Sprite _marcoFino;
  private static Rect _bordeFino;

  public static bool MarcoMinimapaFino(out UnityEngine.Sprite sprite, out Rect bordes)
  {
    sprite = null; bordes = default;
    if (_marcoFino != null) { sprite = _marcoFino; bordes = _bordeFino; return true; }
    Texture2D t = MarcoMinimapaCuadrado;
    if (t is null) return false;
    // Bordes del marco en píxeles a cada lado del hueco; el menor de ellos se lleva a 18 px.
    UnityEngine.Rect h = HuecoMarcoCuadrado;
    float izq = h.x * t.width, der = (1f - h.xMax) * t.width;
    float aba = h.y * t.height, arr = (1f - h.yMax) * t.height;
    // The scale factor makes the thinnest of the four borders 18 px; the Max(1) keeps a border
    // under one pixel from blowing up k. Example: a 512 px frame with the gap at 0.08 has 41 px
    // borders, so k≈0.44 and the copy is about 225 px.
    float k = 18f / Mathf.Max(1f, Mathf.Min(izq, Mathf.Min(der, Mathf.Min(aba, arr))));
    int nw = Mathf.Max(16, Mathf.RoundToInt(t.width * k)), nh = Mathf.Max(16, Mathf.RoundToInt(t.height * k));
    _bordeFino = new Rect(Mathf.Round(izq * k), Mathf.Round(aba * k), Mathf.Round(der * k), Mathf.Round(arr * k));
    // Sprite.Create takes the border as (left, bottom, right, top), while _bordeFino stores (left,
    // bottom, right, top) in x, y, width, height; hence the reordering into the Vector4.
    _marcoFino = UnityEngine.Sprite.Create(Reducida(t, nw, nh, Color.white), new Rect(0, 0, nw, nh),
      new Vector2(0.5f, 0.5f), 100f, 0, UnityEngine.SpriteMeshType.FullRect,
      new Vector4(_bordeFino.x, _bordeFino.height, _bordeFino.width, _bordeFino.y));
    _marcoFino.hideFlags = HideFlags.HideAndDontSave;
    sprite = _marcoFino; bordes = _bordeFino;
    return true;
  }

  // Label: el GUIStyle ÚNICO de los textos, con el último estado aplicado para no tocar lo que
  // no cambia.
  private static GUIStyle _label;
  private static Font _lFuente;
  private static int _lTam = -1;
  private static FontStyle _lEstilo;
  private static TextAnchor _lAncla;
  private static Color _lColor;
  private static TextClipping _lRecorte;
  private static bool _lEnvolver;

  // ---------------- estilo de UI del mod (brújula, paneles) ----------------
  // Cajas de 8×8 generadas: fondo liso con un contorno de 1 px ya dentro (border 1 ⇒ se estira
  // sin duplicarlo ni recortarlo).

  private static Texture2D Tex8(Color fondo, Color borde, int grosor)
  {
    Texture2D t = new Texture2D(8, 8) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
    for (int y = 0; y < 8; y++)
      for (int x = 0; x < 8; x++)
      {
        // A pixel within grosor of any edge takes the border colour; with border 1 the style
        // stretches the middle without thickening the outline.
        bool e = x < grosor || y < grosor || x >= 8 - grosor || y >= 8 - grosor;
        t.SetPixel(x, y, e ? borde : fondo);
      }
    t.Apply();
    return t;
  }

  private static GUIStyle Caja(GUIStyle baseStyle, Color fondo, Color borde, Color hover, Color texto)
  {
    GUIStyle s = new GUIStyle(baseStyle)
    {
      border = new RectOffset(1, 1, 1, 1),
      padding = new RectOffset(6, 6, 2, 2),
      margin = new RectOffset(0, 0, 0, 0),
      alignment = TextAnchor.MiddleCenter,
      wordWrap = false,
      clipping = TextClipping.Clip,
      richText = true,
      normal = { background = Tex8(fondo, borde, 1), textColor = texto },
      hover = { background = Tex8(hover, Oro, 1), textColor = Color.white },
      active = { background = Tex8(hover * 1.20f, Oro, 1), textColor = Color.white },
      focused = { background = Tex8(fondo, Oro, 1), textColor = texto }
    };
    // The on* states point at the same state objects, so a toggle that is on looks the same as one
    // that is off.
    s.onNormal = s.normal; s.onHover = s.hover; s.onActive = s.active;
    return s;
  }

  /// <summary>Estado normal y estado encima (con el ratón o activo), con el borde de 8 px.</summary>
  private static void ConArte(GUIStyle s, Texture2D normal, Texture2D encima)
  {
    // The art-based background uses an 8 px border so its corners are not stretched.
    s.border = new RectOffset(8, 8, 8, 8);
    s.normal.background = normal; s.focused.background = normal;
    s.hover.background = encima; s.active.background = encima;
    s.onNormal = s.normal; s.onHover = s.hover; s.onActive = s.active;
  }

  /// <summary>Base de los botones del mod y el de "encendido" (interruptor activo).</summary>
  private static GUIStyle _boton, _botonOn;
  public static GUIStyle Boton(float size, bool on = false)
  {
    if (_boton == null)
    {
      _boton = Caja(GUI.skin.button, new Color(0.16f, 0.12f, 0.09f), OroTenue, new Color(0.26f, 0.19f, 0.12f), Claro);
      _botonOn = Caja(GUI.skin.button, new Color(0.36f, 0.27f, 0.13f), Oro, new Color(0.42f, 0.32f, 0.16f), Color.white);
    }
    GUIStyle s = on ? _botonOn : _boton;
    // Font and size are set on every call because one shared style serves every size; Fuente may
    // still be null, and then the skin font is used.
    s.font = Fuente();
    s.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
    return s;
  }

  /// <summary>Sin contorno ni fondo: para botones sobre arte ya dibujado.</summary>
  private static GUIStyle _invisible;
  public static GUIStyle Invisible
  {
    get
    {
      GUIStyle s = _invisible;
      if (s is null) { s = new GUIStyle(); s.normal.background = null; s.hover.background = null; s.active.background = null; _invisible = s; }
      return s;
    }
  }

  /// <summary>Caja de texto del mod.</summary>
  private static GUIStyle _campo;
  public static GUIStyle Campo(float size)
  {
    if (_campo == null)
    {
      _campo = Caja(GUI.skin.textField, new Color(0.05f, 0.04f, 0.03f), OroTenue, new Color(0.07f, 0.055f, 0.04f), Claro);
      _campo.alignment = TextAnchor.MiddleLeft;
      // The extra 24 px of right padding keeps typed text clear of the field's right end.
      _campo.padding = new RectOffset(8, 24, 2, 2);
      _campo.richText = false;
    }
    _campo.font = Fuente();
    _campo.fontSize = Mathf.Max(8, Mathf.RoundToInt(size));
    return _campo;
  }
}
