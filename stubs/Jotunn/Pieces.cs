// Stand-in for Jotunn's PieceManager: custom pieces go into ZNetScene and their piece table (e.g. "_HammerPieceTable"), with resources and build category.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        internal readonly Dictionary<string, CustomPiece> Pieces = new Dictionary<string, CustomPiece>();
        private readonly List<string> _categories = new List<string>();
        private bool _worldStarted;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null) { Logger.LogWarning("Skipping a piece without a Piece prefab."); return false; }
            string name = customPiece.PiecePrefab.name;
            if (Pieces.ContainsKey(name)) { Logger.LogWarning("Piece " + name + " was already added."); return false; }
            Pieces[name] = customPiece;
            if (_worldStarted) Register(customPiece);
            return true;
        }

        internal void RegisterAll()
        {
            _worldStarted = true;
            foreach (var p in Pieces.Values.ToList()) Register(p);
        }

        private void Register(CustomPiece piece)
        {
            piece.Piece.m_resources = RequirementConfig.GetRequirements(piece.Requirements);
            if (!string.IsNullOrEmpty(piece.Category)) piece.Piece.m_category = Category(piece.Category);
            PrefabManager.Register(piece.PiecePrefab);
            if (string.IsNullOrEmpty(piece.PieceTable)) return;
            PieceTable table = FindTable(piece.PieceTable);
            if (table == null) { Logger.LogWarning("Piece table " + piece.PieceTable + " not found for " + piece.PiecePrefab.name + "."); return; }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        /// <summary>The game's category of that name, or a new one numbered after the game's own.</summary>
        private Piece.PieceCategory Category(string name)
        {
            if (Enum.TryParse(name, true, out Piece.PieceCategory category)) return category;
            if (!_categories.Contains(name)) _categories.Add(name);
            int last = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Where(v => v < 100).Max();
            return (Piece.PieceCategory)(last + 1 + _categories.IndexOf(name));
        }

        /// <summary>A piece table by name: a build tool's table in ObjectDB, else any loaded one.</summary>
        private static PieceTable FindTable(string name)
        {
            if (ObjectDB.instance != null)
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                    if (table != null && table.name == name) return table;
                }
            return Resources.FindObjectsOfTypeAll<PieceTable>().FirstOrDefault(t => t.name == name);
        }
    }
}
