/*
 * On the server, every ten seconds, takes the position of the local player and of each connected
 * peer and finds the 1200m world cell each one stands in. If MonolithRules gives that cell a
 * monolith, no global key marks it as placed, and the player is within 180m of the cell's seeded
 * point, FindSite scans around that point and the monument prefab is spawned on the first valid
 * spot. The cell's global key is then set so later checks skip it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Monument
{
    /// <summary>
    /// Servidor: monta os monolitos determinísticos do mundo quando um
    /// jogador se aproxima do ponto de uma célula sorteada. A chave global
    /// da célula impede que o mesmo monolito seja montado de novo.
    /// </summary>
    public sealed class MonolithPlacer : MonoBehaviour
    {
        /// <summary>
        /// Mask of accepted biomes; a candidate passes when its biome shares any bit with it.
        /// </summary>
        public const Heightmap.Biome Biomes = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain
            | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.Mistlands;

        private const float Interval = 10f;
        /// <summary>Distância até o ponto da célula na qual o monolito é montado.</summary>
        private const float Near = 180f;

        private float _next;
        /// <summary>
        /// Packed keys of cells whose surroundings gave no valid spot; kept only in memory, so
        /// these cells are skipped until this component is recreated.
        /// </summary>
        private readonly HashSet<long> _noSite = new HashSet<long>();
        private readonly List<Vector3> _players = new List<Vector3>(16);
        private readonly List<Piece> _pieces = new List<Piece>(64);

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Interval;

            var net = ZNet.instance;
            if (net == null || !net.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null || WorldGenerator.instance == null)
                return;

            _players.Clear();
            // The host's own player has no peer entry, so it is added directly; peers contribute
            // their reference positions.
            if (Player.m_localPlayer != null) _players.Add(Player.m_localPlayer.transform.position);
            var peers = net.GetPeers();
            for (int i = 0; i < peers.Count; i++)
                if (peers[i] != null) _players.Add(peers[i].m_refPos);

            long world = net.GetWorldUID();
            for (int i = 0; i < _players.Count; i++)
                Check(world, _players[i]);
        }

        private void Check(long world, Vector3 player)
        {
            int cx = MonolithRules.CellOf(player.x), cy = MonolithRules.CellOf(player.z);
            // Packs cx into the high 32 bits and cy into the low 32; the uint cast stops a
            // negative cy from sign-extending over cx, so cell (1,-1) gives (1<<32) ^ 0xFFFFFFFF.
            long key = ((long)cx << 32) ^ (uint)cy;
            if (_noSite.Contains(key) || !MonolithRules.HasMonolith(world, cx, cy)) return;

            string cell = MonolithRules.CellKey(cx, cy);
            if (ZoneSystem.instance.GetGlobalKey(cell)) return;

            // The seeded point lies 20–80% across the cell on each axis, so it is at least 240m
            // from any cell edge.
            MonolithRules.CellPoint(world, cx, cy, out float x, out float z);
            if (new Vector2(player.x - x, player.z - z).magnitude > Near) return;

            if (!FindSite(new Vector3(x, 0f, z), out var site)) { _noSite.Add(key); return; }

            var prefab = ZNetScene.instance.GetPrefab("MT_MonumentoPotencias_Mundo");
            // Returning before the key is set leaves the cell to be retried on a later tick.
            if (prefab == null) return;
            UnityEngine.Object.Instantiate(prefab, site, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZoneSystem.instance.SetGlobalKey(cell);
        }

        /// <summary>Bioma certo + terreno plano + sem base + fora de NoBuild.</summary>
        private bool FindSite(Vector3 center, out Vector3 site)
        {
            var wg = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            // Scans a 7x7 grid of 49 candidates 8m apart, reaching 24m from the centre on each
            // axis, and returns the first that passes.
            for (int gx = -3; gx <= 3; gx++)
                for (int gz = -3; gz <= 3; gz++)
                {
                    float x = center.x + gx * 8f, z = center.z + gz * 8f;
                    if ((wg.GetBiome(x, z) & Biomes) == 0) continue;
                    float h = wg.GetHeight(x, z);
                    if (h < water + 1.5f) continue;

                    bool flat = true;
                    for (int i = 0; i < 8 && flat; i++)
                    {
                        float a = i * Mathf.PI / 4f;
                        // Samples eight points on a 3m circle at 45° steps; the spot counts as
                        // flat only when every sample is within 1.2m of the centre height.
                        flat = Mathf.Abs(wg.GetHeight(x + Mathf.Sin(a) * 3f, z + Mathf.Cos(a) * 3f) - h) < 1.2f;
                    }
                    if (!flat) continue;

                    var p = new Vector3(x, h, z);
                    if (HasBase(p) || Location.IsInsideNoBuildLocation(p)) continue;
                    site = p;
                    return true;
                }
            site = Vector3.zero;
            return false;
        }

        private bool HasBase(Vector3 p)
        {
            _pieces.Clear();
            Piece.GetAllPiecesInRadius(p, 30f, _pieces);
            for (int i = 0; i < _pieces.Count; i++)
                if (_pieces[i] != null && _pieces[i].GetCreator() != 0L) return true;
            return false;
        }
    }
}
