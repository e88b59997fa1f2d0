using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

// Cúpula del Santuario de Mana: malla hexagonal de celdas proyectada sobre un
// casquete esférico, un relleno esférico casi transparente y un aro en la base.
// Aparece, pulsa y se desvanece al terminar.
public class SanctuaryDomeVisual : MonoBehaviour
{
    private Color Verde;
    private float _expande;
    private const float LadoHex = 1.25f;
    private LineRenderer _anillo;
    private Material _mat;
    private Material _matRelleno;
    private Renderer _relleno;
    private float _inicio;
    private float _fin;
    private readonly List<LineRenderer> _celdas = new List<LineRenderer>();
    private readonly List<float> _altura = new List<float>();

    internal static void Create(Vector3 centro, float radio, float segundos, Color color)
    {
        // Fuera de la reproducción local se envía por RPC con el color completo.
        if (!ElementalVfxRpc.IsPlaying)
        {
            // The color is passed whole, alpha included, so receivers tint the dome the same way.
            ElementalVfxRpc.Send(ElementalVisual.SanctuaryDome, centro, default, radio, segundos,
                first: color);
            return;
        }
        if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects)
            return;
        // Without this shader the materials cannot be built, so the dome is silently skipped.
        Shader sh = MagicMaterials.FindShader("Sprites/Default");
        if (sh == null)
            return;
        GameObject go = new GameObject("MT_SanctuaryDomeVisual");
        go.transform.position = centro;
        SanctuaryDomeVisual v = go.AddComponent<SanctuaryDomeVisual>();
        v.Verde = color;
        // Disparos breves (< 4 s): la cúpula crece en 0,3 s desde el 20 % de su tamaño.
        v._expande = segundos < 4f ? 0.3f : 0f;
        // The lines use render queue 3100 and the fill 3050, so the cell lines draw after the
        // translucent fill.
        v._mat = MagicMaterials.Counted(new Material(sh) { renderQueue = 3100 });
        v._inicio = Time.time;
        v._fin = Time.time + segundos;

        // Relleno: esfera sin colisión ni sombras, casi transparente.
        GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var coreCol = core.GetComponent<Collider>();
        // The collider is disabled first so it stops blocking physics this frame, because Destroy
        // is deferred to the frame's end.
        if (coreCol != null) { coreCol.enabled = false; Object.Destroy(coreCol); }
        core.transform.SetParent(go.transform, false);
        core.transform.localScale = Vector3.one * radio * 2f;
        v._relleno = core.GetComponent<MeshRenderer>();
        v._relleno.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        v._relleno.receiveShadows = false;
        v._matRelleno = MagicMaterials.Counted(new Material(sh) { renderQueue = 3050 });
        v._relleno.sharedMaterial = v._matRelleno;
        // Malla hexagonal: filas separadas LadoHex·1,5, desplazadas media celda
        // por fila; solo las celdas dentro del arco hasta el ecuador.
        float arco = radio * Mathf.PI * 0.5f;
        // Centres one row apart are sqrt(3)·LadoHex wide, about 2.165, and each row is offset by
        // half a cell.
        float anchoFila = Mathf.Sqrt(3f) * LadoHex;
        // For radius 5, arco is about 7.85 and vueltas is ceil(7.85 / 1.875) + 1 = 6, so 13 × 13
        // candidate centres are tested.
        int vueltas = Mathf.CeilToInt(arco / (LadoHex * 1.5f)) + 1;
        for (int n = -vueltas; n <= vueltas; n++)
        for (int k = -vueltas; k <= vueltas; k++)
        {
            Vector2 cen = new Vector2(anchoFila * (n + k * 0.5f), LadoHex * 1.5f * k);
            // Keeping a 0.5 margin stops cells near the equator from being flattened by the clamp
            // in Proyectar.
            if (cen.magnitude > arco - 0.5f) continue;
            v.Celda(cen, radio);
        }

        // Aro en la base de la cúpula.
        v._anillo = v.Linea("Anillo", 0.12f);
        v._anillo.positionCount = 64;
        for (int i = 0; i < 64; i++)
        {
            float a = i / 64f * Mathf.PI * 2f;
            v._anillo.SetPosition(i, new Vector3(Mathf.Cos(a) * radio, 0.08f, Mathf.Sin(a) * radio));
        }

        // Painting with alpha 0 before the first Update keeps the dome from flashing at full color
        // on its first frame.
        v.Pintar(0f);

        SpellSphereVisual.FormationSound(centro);
    }

    // ── Rendering ────────────────────────────────────────────────────────────

    // Línea cerrada en espacio local con el material compartido, sin sombras.
    private LineRenderer Linea(string nombre, float grosor)
    {
        GameObject go = new GameObject(nombre);
        go.transform.SetParent(transform, false);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = _mat;
        lr.useWorldSpace = false;
        lr.loop = true;
        lr.widthMultiplier = grosor;
        lr.numCapVertices = 0;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    // Celda hexagonal: contorno de 18 puntos (3 por lado) proyectados sobre la
    // cúpula, con el radio de los vértices al 92 % de LadoHex.
    private void Celda(Vector2 cen, float radio)
    {
        var lr = Linea("Celda", 0.06f);
        lr.positionCount = 18;
        float esc = 0.92f;
        for (int i = 0; i < 6; i++)
        {
            // The +30° offset gives pointy-topped hexagons, which match the row layout above.
            float a1 = Mathf.Deg2Rad * (60f * i + 30f);
            float a2 = Mathf.Deg2Rad * (60f * (i + 1) + 30f);
            Vector2 p1 = cen + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * LadoHex * esc;
            Vector2 p2 = cen + new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * LadoHex * esc;
            // Three points per side follow the sphere's curve instead of cutting straight through
            // it.
            for (int k = 0; k < 3; k++)
                lr.SetPosition(i * 3 + k, Proyectar(Vector2.Lerp(p1, p2, k / 3f), radio));
        }
        _celdas.Add(lr);
        // Cuanto más lejos del polo (más abajo del casquete), antes arranca.
        _altura.Add(Mathf.Clamp01(cen.magnitude / (radio * Mathf.PI * 0.5f)));
    }

    // Plano tangente en el polo de arriba → casquete esférico: la distancia al
    // polo se conserva como arco, acotada al ecuador.
    private static Vector3 Proyectar(Vector2 p, float radio)
    {
        float d = p.magnitude;
        // The arc length d/radio becomes the polar angle, capped at 90°, so points past the
        // equator stay on the rim.
        float th = Mathf.Min(d / radio, Mathf.PI * 0.5f);
        // A point at the pole has no direction, so a zero vector is used there to avoid dividing
        // by zero.
        Vector2 dir = d > 1e-4f ? p / d : Vector2.zero;
        float h = Mathf.Sin(th) * radio;
        return new Vector3(dir.x * h, Mathf.Cos(th) * radio, dir.y * h);
    }

    private void Update()
    {
        float t = Time.time;
        // The envelope rises over 0.8 s and falls over the last 1.2 s. For shots under 2 s, both
        // ramps limit the peak.
        float env = Mathf.Min(Mathf.Clamp01((t - _inicio) / 0.8f), Mathf.Clamp01((_fin - t) / 1.2f));
        Pintar(env);
        if (t >= _fin)
            Destroy(gameObject);
    }

    // Libera los materiales creados.
    private void OnDestroy()
    {
        if (_mat != null) Destroy(_mat);
        if (_matRelleno != null) Destroy(_matRelleno);
    }

    // alfa = envolvente de aparición/desvanecimiento; cada celda pulsa con su propia fase.
    private void Pintar(float alfa)
    {
        float local = Time.time - _inicio;
        // Aparición de las celdas durante 1,2 s; inmediata si la cúpula crece.
        float vida = _expande > 0f ? 1f : Mathf.Clamp01(local / 1.2f);

        // Crecimiento desde el 20 % del tamaño durante `_expande` segundos.
        if (_expande > 0f)
            transform.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, Mathf.SmoothStep(0f, 1f, local / _expande));

        for (int i = 0; i < _celdas.Count; i++)
        {
            // Here t is 0 at the rim and 1 at the pole. The pole's cells become visible once vida
            // reaches 0.8, and all cells are fully shown at 1.0.
            float t = 1f - _altura[i];
            float env = Mathf.Clamp01((vida - t * 0.8f) / 0.2f);
            // The phase shifts by height and by index, so the pulse travels across the cells
            // instead of flashing in unison.
            float osc = 0.5f + 0.5f * Mathf.Sin(local * 2.2f - t * 6f + i * 0.37f);
            Color c = Verde;
            // Each cell's alpha pulses between 35% and 85% of the envelope.
            c.a = alfa * env * (0.35f + 0.5f * osc);
            _celdas[i].startColor = _celdas[i].endColor = c;
        }
        Color ct = Verde;
        ct.a = alfa * (0.7f + 0.2f * Mathf.Sin(local * 3f));
        _anillo.startColor = _anillo.endColor = ct;
        Color cr = Verde;
        // The fill stays at no more than 7% alpha.
        cr.a = alfa * 0.07f;
        _matRelleno.color = cr;
    }
}
