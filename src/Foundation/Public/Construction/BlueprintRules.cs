/*
 * Text and geometry helpers for building plans, with no Unity or inventory dependency. Two parsers
 * read line-based formats into BlueprintPiece values: they parse numbers in invariant culture,
 * normalize each rotation quaternion, enforce MaximumPieces and throw FormatException on bad
 * input. Write produces the #Pieces format again. The remaining helpers do placement math:
 * centering, ring positions, a free-spot search, ground-floor detection and pillar counts. Pieces
 * are copied out of a list, changed and stored back at the same index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Foundation.Public.Construction
{
    /// <summary>
    /// Logica pura, aislada de Unity y del inventario, sobre el formato de texto
    /// de los .blueprint y .vbuild.
    /// </summary>
    public static class BlueprintRules
    {
        /// <summary>
        /// This cap is enforced by both parsers and is also checked by ConstructionReceiptRules and
        /// ConstructionValidationRules.
        /// </summary>
        public const int MaximumPieces = 4000;
        private const float FreeSpotMargin = 2.5f;
        private const int FreeSpotDirections = 16;

        /// <summary>
        /// Parses with NumberStyles.Float in invariant culture, which allows no thousands
        /// separators, so "1,5" fails. Unparsable text, NaN and infinity all throw FormatException
        /// instead of producing a value.
        /// </summary>
        private static float F(string s, float defecto)
        {
            float v;
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                || float.IsNaN(v) || float.IsInfinity(v))
                throw new FormatException("Blueprint contains an invalid numeric value.");
            return v;
        }

        private static string S(float v)
        {
            // Writes at most five decimals with trailing zeros dropped, in invariant culture: 1.5f
            // gives "1.5", 2f gives "2", and 0.123456f gives "0.12346".
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        /// <summary>Lee un .blueprint finito. Lanza FormatException ante lineas malformadas.</summary>
        public static List<BlueprintPiece> ParseBlueprint(string texto)
        {
            var piezas = new List<BlueprintPiece>();
            if (string.IsNullOrEmpty(texto)) return piezas;
            var lineas = texto.Split('\n');
            // If the text has no "#Pieces" marker anywhere, every non-comment line is read as a
            // piece; otherwise only lines after a line that starts with the marker are read.
            bool enPieces = texto.IndexOf("#Pieces", StringComparison.OrdinalIgnoreCase) < 0;
            for (int i = 0; i < lineas.Length; i++)
            {
                string t = lineas[i].Trim();
                if (t.StartsWith("#Pieces", StringComparison.OrdinalIgnoreCase)) { enPieces = true; continue; }
                // Blank lines and other '#' header lines are skipped.
                if (!enPieces || t.Length == 0 || t[0] == '#') continue;
                string[] c = t.Split(';');
                // A piece needs at least nine fields: prefab, category, then position x, y, z and
                // rotation x, y, z, w. Field 9 is the info text. Scale is read only when there are
                // 13 or more fields, so lines with 10 to 12 fields keep a scale of 1.
                if (c.Length < 9 || c[0].Trim().Length == 0) throw new FormatException("Malformed blueprint piece.");
                var p = new BlueprintPiece
                {
                    PrefabId = CleanPrefabName(c[0]),
                    Category = c[1],
                    Px = F(c[2], 0), Py = F(c[3], 0), Pz = F(c[4], 0),
                    Rx = F(c[5], 0), Ry = F(c[6], 0), Rz = F(c[7], 0), Rw = F(c[8], 1),
                    Info = c.Length > 9 ? c[9] : "",
                    Sx = c.Length > 12 ? F(c[10], 1) : 1,
                    Sy = c.Length > 12 ? F(c[11], 1) : 1,
                    Sz = c.Length > 12 ? F(c[12], 1) : 1
                };
                Normalize(ref p);
                // Going over the cap throws for the whole text rather than cutting the list short.
                if (piezas.Count >= MaximumPieces) throw new FormatException("Blueprint exceeds the piece limit.");
                piezas.Add(p);
            }
            return piezas;
        }

        /// <summary>Lee un .vbuild de Build Share: pieza Rotacion(x,y,z,w) Posicion(x,y,z).</summary>
        public static List<BlueprintPiece> ParseVbuild(string texto)
        {
            var piezas = new List<BlueprintPiece>();
            if (string.IsNullOrEmpty(texto)) return piezas;
            foreach (string raw in texto.Split('\n'))
            {
                string t = raw.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                // A null separator splits on any whitespace, and empty entries are dropped. In
                // this format the rotation comes before the position.
                string[] c = t.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Fields beyond the first eight are ignored.
                if (c.Length < 8) throw new FormatException("Malformed vbuild piece.");
                var p = new BlueprintPiece
                {
                    PrefabId = CleanPrefabName(c[0]), Category = "", Info = "",
                    Rx = F(c[1], 0), Ry = F(c[2], 0), Rz = F(c[3], 0), Rw = F(c[4], 1),
                    Px = F(c[5], 0), Py = F(c[6], 0), Pz = F(c[7], 0),
                    Sx = 1, Sy = 1, Sz = 1
                };
                Normalize(ref p);
                if (piezas.Count >= MaximumPieces) throw new FormatException("Blueprint exceeds the piece limit.");
                piezas.Add(p);
            }
            return piezas;
        }

        /// <summary>Escribe en el formato #Pieces finito.</summary>
        public static string Write(List<BlueprintPiece> piezas, string nombre, string autor)
        {
            var sb = new StringBuilder();
            sb.Append("#Name:").Append(SafeText(nombre)).Append('\n');
            sb.Append("#Creator:").Append(SafeText(autor)).Append('\n');
            sb.Append("#Description:\"PRIRONOR\"\n#Category:Misc\n");
            // The SnapPoints and Terrain sections are written empty, so everything that follows is
            // read back as pieces by ParseBlueprint.
            sb.Append("#SnapPoints\n#Terrain\n#Pieces\n");
            for (int i = 0; piezas != null && i < piezas.Count; i++)
            {
                var p = piezas[i];
                // Pieces with no prefab id, or with a ';' in it, are skipped without notice, so
                // the output can have fewer piece lines than the list has pieces.
                if (string.IsNullOrEmpty(p.PrefabId) || p.PrefabId.IndexOf(';') >= 0) continue;
                sb.Append(p.PrefabId).Append(';')
                  .Append(string.IsNullOrEmpty(p.Category) ? "Misc" : SafeText(p.Category)).Append(';')
                  .Append(S(p.Px)).Append(';').Append(S(p.Py)).Append(';').Append(S(p.Pz)).Append(';')
                  .Append(S(p.Rx)).Append(';').Append(S(p.Ry)).Append(';').Append(S(p.Rz)).Append(';').Append(S(p.Rw)).Append(';')
                  .Append(string.IsNullOrEmpty(p.Info) ? "\"\"" : SafeText(p.Info)).Append(';')
                  .Append(S(p.Sx)).Append(';').Append(S(p.Sy)).Append(';').Append(S(p.Sz)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Comprueba si una altura local esta entre -abajo y arriba.
        /// </summary>
        public static bool InsideHeight(float y, float abajo, float arriba)
        {
            // abajo is a depth below zero: InsideHeight(-1, 2, 3) is true, and InsideHeight(-2.5,
            // 2, 3) is false.
            return y >= -abajo && y <= arriba;
        }

        /// <summary>
        /// Centra las piezas en horizontal, sin tocar la altura.
        /// </summary>
        public static void CenterHorizontal(List<BlueprintPiece> piezas)
        {
            if (piezas == null || piezas.Count == 0) return;
            // Sums are kept in double to limit rounding over up to thousands of pieces.
            double sx = 0, sz = 0;
            for (int i = 0; i < piezas.Count; i++) { sx += piezas[i].Px; sz += piezas[i].Pz; }
            // Subtracts the mean X and Z. Pieces at Px 0 and 10 give cx 5 and end at -5 and 5.
            float cx = (float)(sx / piezas.Count), cz = (float)(sz / piezas.Count);
            for (int i = 0; i < piezas.Count; i++)
            { var p = piezas[i]; p.Px -= cx; p.Pz -= cz; piezas[i] = p; }
        }

        /// <summary>
        /// La centra en horizontal y apoya su suelo en el origen.
        /// </summary>
        public static void Center(List<BlueprintPiece> piezas)
        {
            if (piezas == null || piezas.Count == 0) return;
            double sx = 0, sz = 0;
            // Besides centering horizontally, Center shifts Y so that the lowest piece ends at Py
            // 0.
            float minY = float.MaxValue;
            for (int i = 0; i < piezas.Count; i++)
            {
                sx += piezas[i].Px; sz += piezas[i].Pz;
                minY = Math.Min(minY, piezas[i].Py);
            }
            float cx = (float)(sx / piezas.Count), cz = (float)(sz / piezas.Count);
            for (int i = 0; i < piezas.Count; i++)
            {
                var p = piezas[i];
                p.Px -= cx; p.Py -= minY; p.Pz -= cz;
                piezas[i] = p;
            }
        }

        public static BlueprintPiece OnRing(string prefab, float angulo, float distancia, bool miraAlCentro)
        {
            // Angle 0 places the piece on +Z and angle 90 on +X, at the given distance from the
            // origin.
            double rad = angulo * Math.PI / 180d;
            // A yaw quaternion is (0, sin(θ/2), 0, cos(θ/2)), so dividing degrees by 360 instead
            // of 180 halves the angle. Adding 180 turns the piece to face the origin. For angle
            // 90, giro is π/4 and Ry = Rw ≈ 0.7071, a 90° yaw.
            double giro = (miraAlCentro ? angulo + 180f : angulo) * Math.PI / 360d;
            var p = new BlueprintPiece
            {
                PrefabId = prefab, Category = "Misc", Info = "",
                Px = (float)(Math.Sin(rad) * distancia),
                Py = 0,
                Pz = (float)(Math.Cos(rad) * distancia),
                Rx = 0, Ry = (float)Math.Sin(giro),
                Rz = 0, Rw = (float)Math.Cos(giro),
                Sx = 1, Sy = 1, Sz = 1
            };
            return p;
        }

        /// <summary>
        /// Busca un punto libre alrededor de las piezas, de forma determinista.
        /// </summary>
        public static void FindFreeSpot(List<BlueprintPiece> piezas, out float x, out float z)
        {
            // The radius is measured from the origin, not from the pieces' centroid.
            float r = piezas != null && piezas.Count > 0 ? Radius(piezas) : 0f;
            x = 0; z = -(r + FreeSpotMargin);
            float mejorDist = -1f;
            // Checks two rings of 16 directions each, with the second ring 1.5 farther out. For r
            // = 10 the distances are 12.5 and 14.
            for (int anillo = 0; anillo < 2; anillo++)
                for (int k = 0; k < FreeSpotDirections; k++)
                {
                    double ang = k * (2.0 * Math.PI / FreeSpotDirections);
                    float distancia = r + FreeSpotMargin + anillo * 1.5f;
                    float cx = (float)(Math.Sin(ang) * distancia);
                    float cz = (float)(Math.Cos(ang) * distancia);
                    float menor = float.MaxValue;
                    for (int i = 0; piezas != null && i < piezas.Count; i++)
                    {
                        float dx = piezas[i].Px - cx, dz = piezas[i].Pz - cz;
                        menor = Math.Min(menor, dx * dx + dz * dz);
                    }
                    // Keeps the candidate whose nearest piece is farthest away. A later candidate
                    // must beat the best by more than 0.01, so ties keep the earlier direction.
                    // The first candidate always beats the starting -1, so the result is always a
                    // ring point; with no pieces it is (0, 2.5).
                    if (menor > mejorDist + 0.01f) { mejorDist = menor; x = cx; z = cz; }
                }
        }

        public static float Radius(List<BlueprintPiece> piezas)
        {
            float r = 0f;
            // Uses horizontal distance only; height is ignored.
            for (int i = 0; piezas != null && i < piezas.Count; i++)
                r = Math.Max(r, (float)Math.Sqrt(piezas[i].Px * piezas[i].Px + piezas[i].Pz * piezas[i].Pz));
            return r;
        }

        /// <summary>
        /// Indica si el prefab parece un suelo.
        /// </summary>
        public static bool IsFloorPrefab(string prefabId)
        {
            if (string.IsNullOrEmpty(prefabId)) return false;
            // Case-insensitive substring match, so "stone_floor_2x2" and "Dirt_path" both count.
            return prefabId.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabId.IndexOf("foundation", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabId.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabId.IndexOf("paving", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabId.IndexOf("dirt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Altura de la planta baja. Sin suelo detectado, usa la pieza mas baja.
        /// </summary>
        public static float DetectGroundFloorY(IReadOnlyList<BlueprintPiece> piezas)
        {
            if (piezas == null || piezas.Count == 0) return 0f;
            float floorLow = float.MaxValue;
            bool sawFloor = false;
            for (int i = 0; i < piezas.Count; i++)
            {
                if (!IsFloorPrefab(piezas[i].PrefabId)) continue;
                if (piezas[i].Py < floorLow) floorLow = piezas[i].Py;
                sawFloor = true;
            }
            // Once any floor-like piece exists, only those pieces count, even if other pieces sit
            // lower.
            if (sawFloor) return floorLow;
            float low = float.MaxValue;
            for (int i = 0; i < piezas.Count; i++) if (piezas[i].Py < low) low = piezas[i].Py;
            return low == float.MaxValue ? 0f : low;
        }

        /// <summary>
        /// Indica si la pieza esta a la altura de la planta baja, con tolerancia.
        /// </summary>
        public static bool IsBaseFloorPiece(BlueprintPiece pieza, float groundFloorY, float tolerance = 0.5f)
        {
            // The window is asymmetric: 0.25 below and tolerance above. For a ground of 2, it
            // accepts Py from 1.75 to 2.5.
            return pieza.Py >= groundFloorY - 0.25f && pieza.Py <= groundFloorY + tolerance;
        }

        /// <summary>
        /// Resultados: Y del suelo base y cuantas piezas quedan a esa altura.
        /// </summary>
        public static void GetBaseFloorStats(IReadOnlyList<BlueprintPiece> piezas,
            out float groundFloorY, out int basePieceCount)
        {
            // The count uses the default tolerance of 0.5 above the detected floor.
            groundFloorY = DetectGroundFloorY(piezas);
            basePieceCount = 0;
            if (piezas == null) return;
            for (int i = 0; i < piezas.Count; i++)
                if (IsBaseFloorPiece(piezas[i], groundFloorY)) basePieceCount++;
        }

        /// <summary>
        /// Indica si la plantilla contiene un hogar o un fuego.
        /// </summary>
        public static bool ContainsHearth(IReadOnlyList<BlueprintPiece> piezas)
        {
            if (piezas == null) return false;
            for (int i = 0; i < piezas.Count; i++)
            {
                string p = piezas[i].PrefabId;
                if (string.IsNullOrEmpty(p)) continue;
                // Same case-insensitive substring matching as IsFloorPrefab.
                if (p.IndexOf("hearth", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.IndexOf("fire_pit", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.IndexOf("fireplace", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.IndexOf("bonfire", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        public const float GroundFloorHeight = 0.6f;
        public const float MinimumGap = 0.3f;
        public const float PillarSpacing = 1.4f;
        public const float StairGap = 0.5f;
        public const float GroundInset = 0.15f;
        public const float DoorOffset = 0.35f;
        public const int MaximumPillars = 12;
        public const int MaximumStairs = 20;

        /// <summary>Prefabs de pilares y escaleras, en orden de preferencia.</summary>
        public static readonly string[] StonePillars = { "stone_pillar", "wood_pole2", "wood_pole" };
        public static readonly string[] WoodPillars = { "wood_pole2", "stone_pillar", "wood_pole" };
        public static readonly string[] StoneStairs = { "stone_stair", "wood_stair" };
        public static readonly string[] WoodStairs = { "wood_stair", "stone_stair" };

        /// <summary>Cuantos pilares necesita cubrir un hueco entre piso y suelo.</summary>
        public static int PillarCount(float hueco, float alto)
        {
            // Gaps up to MinimumGap, or a pillar height of 0.05 or less, need no pillars.
            // Otherwise the result is ceil((gap + 0.3) / height) capped at 12: gap 2 with height 1
            // gives 3, and gap 10 with height 0.5 gives 21, capped to 12.
            if (hueco <= MinimumGap || alto <= 0.05f) return 0;
            return Math.Min(MaximumPillars, (int)Math.Ceiling((hueco + MinimumGap) / alto));
        }

        public static bool IsStone(IReadOnlyList<BlueprintPiece> piezas)
        {
            int stone = 0;
            for (int i = 0; piezas != null && i < piezas.Count; i++)
                if (piezas[i].PrefabId != null && piezas[i].PrefabId.IndexOf("stone", StringComparison.OrdinalIgnoreCase) >= 0) stone++;
            // Needs a strict majority of "stone" ids: 2 of 4 is not stone, and an empty or null
            // list is false.
            return piezas != null && stone * 2 > piezas.Count;
        }

        public static float Rotate(float giro, int pasos)
        {
            // Turns in 22.5° steps (16 per full turn). C# % keeps the sign of the left operand, so
            // negative results are shifted into [0, 360): giro 10 with pasos -1 gives -12.5, which
            // becomes 347.5.
            float v = (giro + pasos * 22.5f) % 360f;
            return v < 0 ? v + 360f : v;
        }

        public static string SafeText(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            // Turns ';' into ',' and line breaks into spaces so the text cannot split a field or a
            // line, then trims and caps at 200 characters.
            t = t.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return t.Length > 200 ? t.Substring(0, 200) : t;
        }

        public static string CleanPrefabName(string n)
        {
            if (n == null) return "";
            n = n.Trim();
            // Drops a parenthesized suffix: "wood_wall (12)" becomes "wood_wall". Because the
            // check is paren > 0, a name that starts with '(' is kept whole.
            int paren = n.IndexOf('(');
            return (paren > 0 ? n.Substring(0, paren) : n).Trim();
        }

        public static string SafeFileName(string n)
        {
            if (string.IsNullOrEmpty(n)) return "";
            var sb = new StringBuilder();
            string t = n.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Keeps only letters, digits, '_' and '-', so "My House.v2" becomes "MyHousev2".
                // char.IsLetterOrDigit also accepts non-ASCII letters. The result is capped at 64
                // characters.
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
            }
            var r = sb.ToString();
            return r.Length > 64 ? r.Substring(0, 64) : r;
        }

        static void Normalize(ref BlueprintPiece p)
        {
            double length = Math.Sqrt(
                (double)p.Rx * p.Rx + (double)p.Ry * p.Ry + (double)p.Rz * p.Rz + (double)p.Rw * p.Rw);
            // A near-zero quaternion, such as all zeros, becomes the identity rotation instead of
            // being divided by almost nothing.
            if (length < 0.000001)
            {
                p.Rx = p.Ry = p.Rz = 0;
                p.Rw = 1;
                return;
            }
            // Dividing by the length gives a unit quaternion, which lets parsed pieces pass the
            // 0.99–1.01 check in ConstructionValidationRules.Validate.
            p.Rx = (float)(p.Rx / length);
            p.Ry = (float)(p.Ry / length);
            p.Rz = (float)(p.Rz / length);
            p.Rw = (float)(p.Rw / length);
        }
    }
}
