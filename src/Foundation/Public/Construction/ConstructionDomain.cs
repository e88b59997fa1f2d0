/*
 * Data types for construction: a blueprint source catalog, a blueprint descriptor, placement
 * options, one piece's placement, a plan, and a placement result. Most expose only private setters
 * and are fixed once constructed; the options and piece placements are settable by anyone.
 * ConstructionReceiptRules tracks which piece indices of an expected build have been confirmed. It
 * accepts each index at most once, and only when the count and fingerprint match the values it was
 * created with.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Construction
{
    public sealed class ConstructionCatalog
    {
        public string Id { get; private set; }
        public Assembly ResourceAssembly { get; private set; }
        public string ResourcePrefix { get; private set; }
        public string LocalFolder { get; private set; }
        public Func<string, string> PrefabMapper { get; private set; }

        public ConstructionCatalog(string id, Assembly resourceAssembly, string resourcePrefix,
            string localFolder, Func<string, string> prefabMapper = null)
        {
            Id = id;
            ResourceAssembly = resourceAssembly;
            // A null prefix is stored as an empty string; the other arguments, including null, are
            // stored as given.
            ResourcePrefix = resourcePrefix ?? string.Empty;
            LocalFolder = localFolder;
            PrefabMapper = prefabMapper;
        }
    }

    public sealed class BlueprintDescriptor
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public int PieceCount { get; private set; }

        public BlueprintDescriptor(string id, string name, int pieceCount)
        {
            Id = id;
            Name = name;
            PieceCount = pieceCount;
        }
    }

    public sealed class ConstructionPlacementOptions
    {
        public string OperationId { get; set; }
        public long CreatorId { get; set; }
        public float HeightOffset { get; set; }
        /// <summary>
        /// AutoFoundation and FillTerrain start true; every other flag starts false.
        /// </summary>
        public bool AutoFoundation { get; set; } = true;
        public bool FillTerrain { get; set; } = true;
        public Func<bool> CanContinue { get; set; }
        public bool AllowCreatorStructures { get; set; }
        public bool AllowCharacters { get; set; }
        public bool AllowTrees { get; set; }
        public bool PreserveRelativeHeight { get; set; }
        public bool OpenEntrances { get; set; }
        public bool BedrockPlatform { get; set; }
    }

    public sealed class ConstructionPiecePlacement
    {
        public GameObject Prefab { get; set; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; } = Quaternion.identity;
        public Vector3 Scale { get; set; } = Vector3.one;
        public string Info { get; set; }
        public bool AddedSupport { get; set; }

        /// <summary>
        /// Indica si esta pieza reproduce el nivel del suelo de la plantilla.
        /// </summary>
        public bool IsBaseFloor { get; set; }
    }

    public sealed class ConstructionPlan
    {
        public IReadOnlyList<ConstructionPiecePlacement> Pieces { get; private set; }

        public ConstructionPlan(IReadOnlyList<ConstructionPiecePlacement> pieces)
        {
            Pieces = pieces;
        }
    }

    public sealed class ConstructionPlacementResult
    {
        public bool Success { get; private set; }
        public int PlacedCount { get; private set; }
        public string Reason { get; private set; }
        public string OperationId { get; private set; }
        public IReadOnlyList<GameObject> SpawnedPieces { get; private set; }

        public ConstructionPlacementResult(bool success, string reason, string operationId,
            IReadOnlyList<GameObject> pieces, int placedCount = -1)
        {
            Success = success;
            Reason = reason;
            OperationId = operationId;
            SpawnedPieces = pieces;
            // A negative placedCount, the default, means the count comes from the pieces list, or
            // 0 if the list is null. Three spawned pieces with no count give 3, while an explicit
            // 2 stays 2.
            PlacedCount = placedCount >= 0 ? placedCount : (pieces != null ? pieces.Count : 0);
        }
    }

    public sealed class ConstructionReceiptRules
    {
        private readonly int _expected;
        private readonly string _fingerprint;
        private readonly HashSet<int> _seen = new HashSet<int>();

        public int ExistingCount { get { return _seen.Count; } }
        /// <summary>
        /// Only distinct in-range indices are ever stored, so reaching the expected count means
        /// every index from 0 to expected-1 was accepted.
        /// </summary>
        public bool IsComplete { get { return _seen.Count == _expected; } }

        public ConstructionReceiptRules(int expected, string fingerprint)
        {
            // expected must be from 1 to MaximumPieces (4000).
            if (expected <= 0 || expected > BlueprintRules.MaximumPieces)
                throw new ArgumentOutOfRangeException("expected");
            if (string.IsNullOrEmpty(fingerprint))
                throw new ArgumentException("Receipt fingerprint is required.", "fingerprint");
            _expected = expected;
            _fingerprint = fingerprint;
        }

        public bool TryAccept(int index, int expected, string fingerprint, bool matchesPlacement)
        {
            // A receipt must have an in-range index, the same expected count, an ordinally equal
            // fingerprint and a matching placement. Because of short-circuiting, _seen.Add runs
            // only when all of these pass, so rejected receipts never mark an index, and a
            // repeated index returns false.
            return index >= 0 && index < _expected && expected == _expected
                && fingerprint == _fingerprint && matchesPlacement && _seen.Add(index);
        }

        public bool HasPiece(int index) { return _seen.Contains(index); }
    }
}
