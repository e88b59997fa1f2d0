using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>
    /// Anillos de energía de los tajos: un arco que se abre o crece, se afina y se desvanece.
    /// Sobre él se montan los gestos de cada arma (tajo, domo, estocada, golpes, danza,
    /// corriente, tormenta y cortes de proyectil).
    /// </summary>
    internal class SwordRingVisual : MonoBehaviour
    {
        /// <summary>
        /// Fields are filled once by Create before Paint runs; Update then only advances _t and
        /// repaints.
        /// </summary>
        MeshRenderer _arc;
        Color _color;
        float _t;
        float _duration;
        float _arcDegrees;
        float _scaleFrom;
        float _scaleTo;
        bool _growing;
        bool _refined;

        /// <summary>Tajo alrededor del jugador: un anillo vertical y un remolino de filetes.
        /// <paramref name="refined"/> hace los movimientos más limpios y la energía más
        /// estrecha dentro del mismo motivo.</summary>
        public static void Launch(Humanoid p, SwordVisualDefinition d, float radius,
                                  bool withTouki = false, bool refined = false)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            bool fluido = d.Id == SwordVisualKind.RiverCut || d.Id == SwordVisualKind.CurrentDance;
            Vector3 pos = p.transform.position + Vector3.up * (fluido ? 0.6f : 1f);

            if (fluido)
                SwordWaterRing.Sweep(pos, radius); // el agua que extrae barre casi al ras del suelo

            // Scale factor is relative to a base radius of 0.45, so radius 0.9 gives k = 2 and the
            // arc mesh is drawn at twice its base size.
            float k = radius / 0.45f;
            // Created with equal start and end scale, so this ring does not grow; it only thins
            // and fades over 0.32 s.
            var anillo = Create(pos, d.Color, d.Arc, k, k, 0.32f, false, refined);
            // Create returns null when the arc mesh cannot be built, so every caller must check
            // before touching the transform.
            if (anillo != null)
                anillo.transform.rotation = Quaternion.LookRotation(-p.transform.forward, Vector3.up)
                                            * Quaternion.Euler(90f, 0f, 0f);

            // Water cuts keep the weapon colour; others are lightened 30% toward white so the
            // swirl reads against the ring.
            var color = fluido ? d.Color : Color.Lerp(d.Color, Color.white, 0.3f);

            // El cuerpo: un remolino alrededor del jugador.
            SwordWindTrails.Spin(pos, radius, refined ? 4 : (fluido ? 6 : 8),
                                 -1f, color, refined ? 0.8f : (fluido ? 2.4f : 1.3f),
                                 refined ? 0.5f : 1f);

            // The touki swirl sits 0.2 higher and at 70% radius so it stays inside the main swirl
            // instead of overlapping it.
            if (withTouki)
                SwordWindTrails.Spin(pos + Vector3.up * 0.2f, radius * 0.7f, 4,
                                     -1f, fluido ? d.Color : Color.Lerp(d.Color, new Color(1f, 0.6f, 0.15f), 0.5f), 1.2f, 1f);

            // Partículas que salen despedidas del anillo.
            var emisor = new GameObject("MT_Anillo_" + d.Key);
            emisor.transform.position = pos;
            // Water cuts get bigger, heavier particles (last argument 1.2 versus 0), so droplets
            // fall while sparks do not.
            var pop = SwordVisualResources.Particles(emisor.transform, d.Color,
                fluido ? 0.9f : 0.45f, fluido ? 0.11f : 0.06f, 300, fluido ? 1.2f : 0f);

            // Droplets use a fixed material and switch off colour-over-lifetime so the fade does
            // not recolour the water.
            if (fluido)
            {
                // Gotas de agua en vez de lucecillas.
                pop.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.WaterDroplet;
                var m = pop.main;
                m.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.26f);
                var col = pop.colorOverLifetime;
                col.enabled = false;
            }

            // Emission is a single burst of 90 or 40 particles, well under the 300-particle cap
            // passed above.
            int ex = fluido ? 90 : 40;
            for (int i = 0; i < ex; i++)
            {
                float a = Random.value * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Tangent is outward rotated 90° in the ground plane; the non-water sparks fly
                // along minus this, against the swirl.
                Vector3 tangent = new Vector3(-outward.z, 0f, outward.x);
                Vector3 start = pos + outward * radius * Random.Range(0.75f, 1.05f)
                                + Vector3.up * Random.Range(-0.2f, 0.25f);
                // El agua salta hacia arriba y hacia fuera; lo demás sale a contracorriente.
                Vector3 velocity = fluido
                    ? outward * Random.Range(2f, 4.5f) + Vector3.up * Random.Range(1.5f, 3.5f)
                    : -tangent * Random.Range(4f, 7f) + outward * 1.5f;
                SwordVisualResources.Emit(pop, start, velocity, 1);
            }

            // The emitter outlives the 0.32 s ring by design: 1.6 s leaves time for the burst
            // particles to finish.
            Destroy(emisor, 1.6f);
        }

        /// <summary>Domo de energía centrado a la altura del jugador: crece sobre él, aplastado.</summary>
        public static void Dome(Vector3 center, Color c, float radius, float rotation = -1f, bool refined = false)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            float k = radius / 0.45f;
            // Any negative rotation means "pick one"; a random 0–60° offset is enough because the
            // six patches repeat every 60°.
            if (rotation < 0f)
                rotation = Random.Range(0f, 60f);

            // Seis parches de un arco, los pares tumbados a la contra para tejer el círculo.
            for (int i = 0; i < 6; i++)
            {
                // Each pair of patches is 30° apart and tilted in opposite directions, and odd
                // indices tilt 20° more, so twelve 150° arcs interleave into a dome.
                var a = Create(center, c, 150f, k * 0.7f, k, 0.3f, true, refined);
                if (a != null)
                    a.transform.rotation = Quaternion.Euler(0f, rotation + i * 60f, 0f)
                                           * Quaternion.Euler(-(35f + 20f * (i % 2)), 0f, 0f);

                var b = Create(center, c, 150f, k * 0.7f, k, 0.3f, true, refined);
                if (b != null)
                    b.transform.rotation = Quaternion.Euler(0f, rotation + 30f + i * 60f, 0f)
                                           * Quaternion.Euler(35f + 20f * (i % 2), 0f, 0f);
            }

            // Dos espirales separadas en vertical, girando en sentidos opuestos.
            var v = UnityEngine.Color.Lerp(c, UnityEngine.Color.white, 0.3f);
            // The two spirals draw independent signs, then the second is negated, so they always
            // turn in opposite directions.
            SwordWindTrails.Spin(center, radius * 0.8f, refined ? 4 : 6, RandomSign(), v,
                                 refined ? 0.65f : 1.1f, refined ? 0.5f : 1f);
            SwordWindTrails.Spin(center - Vector3.up * radius * 0.55f, radius * 0.7f, refined ? 3 : 5,
                                 -RandomSign(), v, refined ? 0.6f : 1f, refined ? 0.5f : 1f);
        }

        static float RandomSign()
        {
            return Random.value < 0.5f ? 1f : -1f;
        }

        /// <summary>Estocada: cuatro pulsos a lo largo del recorrido.</summary>
        public static void Thrust(Vector3 origin, Vector3 direction, float range, Color c, bool echo = false)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            var seq = SwordVisualSequence.Create();
            // Four pulses spaced a quarter of the range apart; each one shrinks by 12%, so with
            // baseScale 1.1 the last is 1.1 × 0.52 ≈ 0.57.
            float step = range / 4f;
            float baseScale = echo ? 0.75f : 1.1f;
            for (int i = 1; i <= 4; i++)
            {
                Vector3 p = origin + direction * (step * i);
                float s = baseScale * (1f - 0.12f * i);

                // Delay equals distance / 45, so pulses appear as if travelling at 45 units per
                // second.
                seq.At(step * i / 45f, () =>
                {
                    var a = Create(p, c, 330f, s * 0.35f, s, 0.3f, true, false);
                    if (a != null)
                        a.transform.rotation = Quaternion.LookRotation(direction, Vector3.up)
                                               * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
                });
            }
        }

        /// <summary>Una ráfaga de golpes que se abren delante, uno tras otro.</summary>
        public static void Punches(Vector3 origin, Vector3 direction, Color c, int hits)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            var seq = SwordVisualSequence.Create();
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            for (int i = 0; i < hits; i++)
            {
                // Positions are chosen now, outside the delayed callback, so each hit keeps its
                // own random spot.
                Vector3 p = origin + direction * Random.Range(1f, 1.6f)
                            + side * Random.Range(-0.45f, 0.45f)
                            + Vector3.up * Random.Range(-0.25f, 0.25f);

                // Hits fire 0.06 s apart; hits ≤ 0 schedules nothing.
                seq.At(i * 0.06f, () =>
                {
                    var a = Create(p, c, 360f, 0.12f, 0.55f, 0.18f, true, false);
                    if (a != null)
                        a.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);

                    // Cada impacto lleva sus pelillos que se van.
                    SwordWindTrails.Curls(p, direction, 2, c, 0.6f, 1f);
                });
            }
        }

        /// <summary>El vórtice de la danza: tres anillos escalonados y la columna de la corriente.</summary>
        public static void Dance(Vector3 center, Vector3 fwd, Color c, float radius)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            // Centrados a la altura del jugador: crecen sobre él, no a sus pies.
            var seq = SwordVisualSequence.Create();

            for (int i = 0; i < 3; i++)
            {
                // Ring radii are 40%, 70% and 100% of radius, converted with the same 0.45 base as
                // Launch.
                float k = (radius * (0.4f + 0.3f * i)) / 0.45f;
                float yaw = 120f * i;
                Vector3 p = center + Vector3.up * (0.25f - 0.15f * i);
                // Copied into a local per iteration so each delayed closure captures its own
                // values.
                Color col = c;

                seq.At(0.09f * i, () =>
                {
                    var a = Create(p, col, 300f, k, k, 0.34f, false, false);
                    if (a != null)
                        a.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, yaw, 0f) * -fwd, Vector3.up)
                                               * Quaternion.Euler(90f, 0f, 0f);
                });
            }

            // The column starts 0.6 below the centre, matching the feet offset used by DanceWave.
            Column(center - Vector3.up * 0.6f, fwd, c, radius);
        }

        /// <summary>La corriente: cuatro anillos que suben escalonados, cada uno más estrecho,
        /// con su remolino a contrarrotación.</summary>
        public static void Column(Vector3 feet, Vector3 fwd, Color c, float radius)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            var seq = SwordVisualSequence.Create();
            // Height of the column is capped at radius 2.2 so large radii do not make the layers
            // too wide.
            float top = Mathf.Min(radius, 2.2f);

            for (int i = 0; i < 4; i++)
            {
                float f = (i + 1) / 4f;
                // f runs 0.25 to 1, so layers shrink from about 55% to 32% of top while rising
                // from about 0.9 to 1.85 above the feet.
                float layer = top * Mathf.Lerp(0.62f, 0.32f, f);          // arriba, más estrecho
                float k = layer / 0.45f;
                float yaw = 55f + 75f * i;
                Vector3 p = feet + Vector3.up * Mathf.Lerp(0.55f, 1.85f, f);
                Color col = new Color(c.r, c.g, c.b, c.a * Mathf.Lerp(1f, 0.8f, f));
                // Alternating -1 and -0.8 keeps every layer turning the same way but at slightly
                // different speeds.
                float spin = i % 2 == 0 ? -1f : -0.8f;

                seq.At(0.12f + 0.07f * i, () =>
                {
                    var a = Create(p, col, 260f, k * 0.85f, k, 0.38f, true, false);
                    if (a != null)
                        a.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, yaw, 0f) * -fwd, Vector3.up)
                                               * Quaternion.Euler(90f, 0f, 0f);
                    SwordWindTrails.Spin(p, layer, 3, spin, col, 1.4f, 1f);
                });
            }
        }

        /// <summary>La onda de la danza: medialunas de agua a su alrededor y un halo de gotas.</summary>
        public static void DanceWave(Vector3 center, Vector3 fwd, Color c, float radius)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            var seq = SwordVisualSequence.Create();
            // Only the yaw of the backward direction is kept, so the crescents spread 120° apart
            // from behind the player.
            float baseYaw = Quaternion.LookRotation(-fwd, Vector3.up).eulerAngles.y;
            Vector3 feet = center - Vector3.up * 0.6f;

            // Tres medialunas sueltas, cada una un poco más arriba que la anterior.
            for (int i = 0; i < 3; i++)
            {
                float yaw = baseYaw + 120f * i;
                Vector3 p = feet + Vector3.up * (0.35f + 0.25f * i);

                seq.At(0.10f * i, () =>
                    SwordWaterRing.Crescent(p, radius, 240f, yaw, 0.6f, 0.15f, -300f, -1f, 0f));
            }

            SwordPassiveVisuals.Current(center, fwd, c);

            // Y el halo de gotas radiales.
            var emisor = new GameObject("MT_DanzaCorriente");
            emisor.transform.position = center;
            var pop = SwordVisualResources.Particles(emisor.transform, c, 0.55f, 0.12f, 120, 1.2f);
            pop.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.WaterDroplet;
            var m = pop.main;
            m.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
            var col = pop.colorOverLifetime;
            col.enabled = false;

            for (int i = 0; i < 60; i++)
            {
                // A fixed 0.37 rad step over 60 drops wraps about 3.5 times, giving an even radial
                // halo without randomness.
                float a = i * 0.37f;
                Vector3 outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 tangent = new Vector3(-outward.z, 0f, outward.x);
                SwordVisualResources.Emit(pop, center + outward * 0.3f,
                    outward * (radius * 1.6f) - tangent * 2.5f + Vector3.up * Random.Range(0.3f, 1.2f), 1);
            }

            Destroy(emisor, 1.6f);
        }

        /// <summary>El corte del río: medias lunas de agua casi horizontales que giran alrededor
        /// del jugador, y un remolino de gotas a ras de suelo.</summary>
        public static void RiverSlash(Vector3 feet, Color c, float radius)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            var seq = SwordVisualSequence.Create();
            // A random base yaw is shared by the crescents and the droplet swirl so both start
            // from the same angle.
            float baseYaw = Random.Range(0f, 360f);

            for (int i = 0; i < 4; i++)
            {
                float yaw = baseYaw + 95f * i;
                float tilt = i % 2 == 0 ? 28f : -28f; // plano casi horizontal
                float cut = radius * (0.85f + 0.05f * i);
                Vector3 p = feet + Vector3.up * (0.9f + 0.12f * i);

                seq.At(0.07f * i, () =>
                    SwordWaterRing.Crescent(p, cut, 150f, yaw, 0.42f, 0.3f, -420f,
                                            Mathf.Min(1f, cut * 0.22f), tilt));
            }

            // El remolino de gotas que gira a ras de suelo y sale hacia fuera.
            var emisor = new GameObject("MT_CorteRio");
            emisor.transform.position = feet;
            var pop = SwordVisualResources.Particles(emisor.transform, c, 0.6f, 0.12f, 200, 1.4f);
            pop.GetComponent<ParticleSystemRenderer>().sharedMaterial = SwordVisualResources.WaterDroplet;
            var m = pop.main;
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.24f);
            var col = pop.colorOverLifetime;
            col.enabled = false;

            for (int j = 0; j < 90; j++)
            {
                // 90 drops 4° apart cover exactly one full turn starting at baseYaw.
                float a = (baseYaw + j * 4f) * Mathf.Deg2Rad;
                float dist = radius * Random.Range(0.4f, 1f);
                Vector3 outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // This tangent has the opposite sign to Launch's, so these drops swirl the other
                // way.
                Vector3 tangent = new Vector3(outward.z, 0f, -outward.x);
                SwordVisualResources.Emit(pop, feet + Vector3.up * 0.4f + outward * dist,
                    tangent * Random.Range(3f, 5f) + outward * Random.Range(1.5f, 3f)
                    + Vector3.up * Random.Range(0.6f, 1.6f), 1);
            }

            Destroy(emisor, 1.8f);
        }

        /// <summary>La tormenta: tres anillos refinados que se abren escalonados, cada uno con
        /// su remolino y unos pelillos metálicos que suben.</summary>
        public static void Storm(Vector3 center, Color c, float radius)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            var seq = SwordVisualSequence.Create();
            float k = radius / 0.45f;
            float winding = Random.Range(0f, 360f);
            Color metal = new Color(0.85f, 0.92f, 1f); // metálica: azul con blanco

            for (int i = 0; i < 3; i++)
            {
                // Copied so each delayed closure keeps its own layer index instead of sharing the
                // loop variable.
                int capa = i;
                seq.At(0.12f * i, () =>
                {
                    var a = Create(center + Vector3.up * (0.35f * capa - 0.2f),
                                   Color.Lerp(c, Color.white, 0.2f), 330f,
                                   k * (0.3f + 0.2f * capa), k * (0.55f + 0.25f * capa), 0.35f, true, true);
                    if (a != null)
                        a.transform.rotation = Quaternion.Euler(90f, winding + 120f * capa, 0f);

                    var v = Color.Lerp(c, Color.white, 0.3f);
                    SwordWindTrails.Spin(center + Vector3.up * (0.35f * capa - 0.2f), radius * (0.55f + 0.25f * capa), 3,
                                         capa % 2 == 0 ? -1f : 1f, v, 0.7f, 0.5f);
                    for (int p = 0; p < 3; p++)
                    {
                        // Normalized direction times the layer radius places each curl on the
                        // layer's rim.
                        Vector2 dir = Random.insideUnitCircle.normalized * radius * (0.55f + 0.25f * capa);
                        SwordWindTrails.Curls(center + new Vector3(dir.x, 0.35f * capa, dir.y),
                                              Vector3.up, 1, metal, 0.4f, 0.45f);
                    }
                });
            }
        }

        /// <summary>Corte de proyectil: dos tajos violetas en cruz, una explosión y dos
        /// medialunas de fuego a los lados.</summary>
        public static void ProjectileCut(Vector3 position, Vector3 direction, float size = 1f)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            var violet = new Color(0.8f, 0.7f, 1f);
            var naranja = new Color(1f, 0.55f, 0.15f);
            // A near-zero direction would make LookRotation degenerate, so forward is used
            // instead.
            if (direction.sqrMagnitude < 0.01f)
                direction = Vector3.forward;

            SwordSlashVisual.SpawnAt(position, direction, violet, 3.2f * size, 0.45f, 45f);
            SwordSlashVisual.SpawnAt(position, direction, violet, 3.2f * size, 0.45f, -45f);

            Shockwave(position, direction, violet, 1.8f * size);
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            // A vertical direction makes the cross product with up near zero; world right is used
            // then.
            if (side.sqrMagnitude < 0.01f)
                side = Vector3.right;
            foreach (float s in new[] { -1f, 1f })
            {
                var h = Create(position + side * 0.2f * s, naranja, 170f, 0.6f * size, 1.6f * size, 0.5f, true, false);
                if (h != null)
                    h.transform.rotation = Quaternion.LookRotation(side * s, Vector3.up)
                                           * Quaternion.Euler(0f, 0f, 90f);
            }

            // Los pelillos se van por delante y por detrás.
            SwordWindTrails.Curls(position, direction, 4, violet, 1.1f * size, 1f);
            SwordWindTrails.Curls(position, -direction, 4, naranja, 0.9f * size, 1f);
        }

        /// <summary>Tajo suelto de los conjuros: una explosión a la salida y medialunas de
        /// fuego en su punto medio.</summary>
        public static void SpellCut(Vector3 origin, Vector3 direction, float range, Color c, bool echo = false)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            Shockwave(origin + direction * 0.8f, direction, c, echo ? 1f : 1.5f);

            SwordVisualSequence fases = SwordVisualSequence.Create();
            Vector3 lado = Vector3.Cross(Vector3.up, direction).normalized;
            Vector3 medio = origin + direction * (range * 0.45f);
            var naranjaFuego = new Color(1f, 0.55f, 0.15f);
            // Fire crescents appear when the cut would reach 45% of its range at 60 units per
            // second.
            fases.At(range * 0.45f / 60f, () =>
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    var h = Create(medio + lado * 0.25f * s, naranjaFuego, 170f, 0.5f * (echo ? 0.7f : 1f), 1.3f * (echo ? 0.7f : 1f), 0.4f, true, false);
                    if (h != null)
                        h.transform.rotation = Quaternion.LookRotation(lado * s, Vector3.up)
                                               * Quaternion.Euler(0f, 0f, 90f);
                }
                SwordWindTrails.Curls(medio, direction, 3, c, 0.9f, 1f);
                SwordWindTrails.Curls(medio, -direction, 3, naranjaFuego, 0.7f, 1f);
            });
        }

        /// <summary>Explosión: un anillo que crece mirando al frente y pelillos que se van.</summary>
        public static void Shockwave(Vector3 position, Vector3 fwd, Color c, float size)
        {
            if (!SwordPresentationConfig.SlashEffects)
                return;

            var a = Create(position, c, 300f, size * 0.5f, size * 1.6f, 0.25f, true, false);
            if (a != null)
                a.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
            SwordWindTrails.Curls(position, fwd, 5, c, size * 0.9f, 1f);
        }

        // ---------------------------------------------------------------------

        /// <summary>Crea un anillo de arco que va de una escala a otra durante su vida.</summary>
        static SwordRingVisual Create(Vector3 position, Color c, float arc,
                                      float scaleFrom, float scaleTo, float duration, bool growing, bool refined = false)
        {
            // The object is created first and destroyed again if the arc renderer cannot be made.
            var go = new GameObject("MT_TajoAnillo");
            go.transform.position = position;
            var mr = SwordVisualResources.Arc(go.transform, "Arc");
            if (mr == null)
            {
                Destroy(go);
                return null;
            }

            var ring = go.AddComponent<SwordRingVisual>();
            ring._arc = mr;
            ring._color = c;
            ring._arcDegrees = arc;
            ring._scaleFrom = scaleFrom;
            ring._scaleTo = scaleTo;
            ring._duration = duration;
            ring._growing = growing;
            ring._refined = refined;
            // Painted once immediately so the first frame shows the start state rather than an
            // unset mesh.
            ring.Paint();
            return ring;
        }

        /// <summary>Pinta el arco en el instante <see cref="_t"/> y lo coloca a ese tamaño.</summary>
        void Paint()
        {
            // Duration must be positive; zero would divide by zero before the clamp.
            var f = Mathf.Clamp01(_t / _duration);
            // Lo que crece sale disparado y frena; lo demás avanza parejo.
            var e = _growing ? 1f - (1f - f) * (1f - f) : f;
            var mide = Mathf.Lerp(_scaleFrom, _scaleTo, e);
            _arc.transform.localScale = new Vector3(mide, mide, 1f);

            var tinte = _color;
            if (_refined)
                tinte.a *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, f));

            var milef = _refined
                ? Mathf.Lerp(0.045f, 0.012f, f)
                : (_growing ? 0.05f : 0.12f);

            SwordVisualResources.Paint(_arc, tinte,
                                       _growing ? 0.69f + 0.31f * f : f,
                                       _arcDegrees, milef,
                                       _refined ? 0.42f : 0.6f,
                                       _refined ? 2.5f : 3f,
                                       0.45f);
        }

        void Update()
        {
            _t += Time.deltaTime;
            // Destroyed before painting, so the final frame never draws past full progress.
            if (_t >= _duration) { Destroy(gameObject); return; }

            Paint();
        }

    }
}
