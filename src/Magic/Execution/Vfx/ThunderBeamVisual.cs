using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{

    /// <summary>Viz sostenida del rayo continuo: un arco eléctrico entre el punto de conjuro y el blanco, rejitterado periódicamente para que se vea vivo. Cada repintado del mismo lanzador reutiliza el arco existente (retargeteo); si no llega otro dentro de la holgura, se destruye solo.</summary>
    internal sealed class ThunderBeamVisual : MonoBehaviour
    {

        private const float HoldGrace = 0.22f;      // holgura antes de apagar la viz tras soltarse
        private const float Rejitter = 0.05f;
        private const float Width = 0.16f;
        private const float Jitter = 0.55f;
        private const float Spacing = 0.9f;
        private static readonly Color Lightning = new Color(0.55f, 0.85f, 1f);

        // arco sostenido por lanzador (ZDOID): arcos de lanzadores distintos no se retargetean
        // unos a otros cuando convergen en un mismo blanco
        private static readonly System.Collections.Generic.Dictionary<ZDOID, ThunderBeamVisual>
            Held = new System.Collections.Generic.Dictionary<ZDOID, ThunderBeamVisual>();

        private LineRenderer _line;
        private Material _material;
        private Vector3 _from, _to;
        private float _expires;
        private float _nextJitter;
        private ZDOID _owner;

        /// <summary>
        /// When not playing locally the request is relayed through ElementalVfxRpc instead of
        /// drawn, so every client builds the arc through ShowLocal.
        /// </summary>
        public static void Show(ZDOID owner, Vector3 from, Vector3 to)
        {
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.ThunderBeam, from, to, 0f, 0f, 0f, 0f, default, default, "", owner);
                return;
            }
            ShowLocal(owner, from, to);
        }

        internal static void ShowLocal(ZDOID owner, Vector3 from, Vector3 to)
        {
            // Arcs shorter than 0.1 m are skipped; a zero axis would give no direction for the jag
            // offsets.
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects
                || (to - from).sqrMagnitude < 0.01f) return;
            bool fromZdo = owner != ZDOID.None;
            // A destroyed component compares equal to null in Unity, so a stale dictionary entry
            // falls through and a fresh arc is built.
            if (fromZdo && Held.TryGetValue(owner, out ThunderBeamVisual held) && held != null)
            {
                held._from = from;
                held._to = to;
                // Each repaint pushes expiry 0.22 s ahead; a caster must repaint at least that
                // often or the arc vanishes.
                held._expires = Time.time + HoldGrace;   // el arco sigue retargeteándose
                return;                        // las rejitterizaciones ocurren en Update
            }
            Shader shader = MagicMaterials.FindShader("Sprites/Default");
            if (shader == null) return;
            GameObject rayo = new GameObject("MT_RayoContinuo");
            held = rayo.AddComponent<ThunderBeamVisual>();
            held._owner = owner;
            held._from = from;
            held._to = to;
            held._expires = Time.time + HoldGrace;
            // The material is per-arc and is destroyed in OnDestroy, so the arc owns it.
            held._material = MagicMaterials.Counted(new Material(shader));
            held._line = rayo.AddComponent<LineRenderer>();
            held._line.sharedMaterial = held._material;
            held._line.useWorldSpace = true;
            held._line.startWidth = held._line.endWidth = Width;
            held._line.startColor = held._line.endColor = Lightning;
            held.Jag();
            // solo el camino con ZDOID es retargeteable; el anónimo se destruye al vencer su holgura
            if (fromZdo) Held[owner] = held;
        }

        /// <summary>Trayectoria quebrada: aleatoriedad absoluta respecto al rayo (no por segmento), extremos anclados.</summary>
        private void Jag()
        {
            Vector3 axis = _to - _from;
            // One point per 0.9 m plus one, held between 10 and 48; a 20 m arc gives ceil(22.2)+1
            // = 24 points.
            int points = Mathf.Clamp(Mathf.CeilToInt(axis.magnitude / Spacing) + 1, 10, 48);
            _line.positionCount = points;
            Vector3 dir = axis.normalized;
            Vector3 ortho = Vector3.Cross(dir, Vector3.up);
            // If the arc is near vertical, the cross with up is near zero, so the right axis is
            // used to get a usable perpendicular.
            if (ortho.sqrMagnitude < 0.01f) ortho = Vector3.Cross(dir, Vector3.right);
            ortho.Normalize();
            Vector3 ortho2 = Vector3.Cross(ortho, dir);
            for (int i = 0; i < points; i++)
            {
                Vector3 point = _from + axis * (i / (float)(points - 1));
                // The end points get no offset, so the arc always touches the caster and the
                // target.
                if (i > 0 && i < points - 1)
                    point += ortho * Random.Range(-Jitter, Jitter) + ortho2 * Random.Range(-Jitter, Jitter);
                _line.SetPosition(i, point);
            }
            _nextJitter = Time.time + Rejitter;
        }

        private void Update()
        {
            if (Time.time >= _expires)
            {
                Destroy(gameObject);
                return;
            }
            // Re-jags about every 0.05 s, so the shape changes roughly twenty times a second.
            if (Time.time >= _nextJitter) Jag();
        }

        private void OnDestroy()
        {
            // The entry is removed only if it still points at this instance, so a newer arc for
            // the same owner is left in place.
            if (_owner != ZDOID.None && Held.TryGetValue(_owner, out ThunderBeamVisual mine)
                && mine == this) Held.Remove(_owner);
            if (_material != null) Destroy(_material);
        }
    }
}
