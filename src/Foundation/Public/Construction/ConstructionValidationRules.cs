/*
 * Limits and checks applied to a blueprint and to operation ids. Validate rejects a null, empty or
 * oversized blueprint, and any piece with a bad prefab id, a non-finite or out-of-range position,
 * a rotation that is not near unit length, or a scale outside 0.05–8. On failure reason is always
 * "blueprint_invalid"; on success it is empty.
 */
using System;

namespace PRIRONOR.Foundation.Public.Construction
{
    public static class ConstructionValidationRules
    {
        public const int MaximumQueuedJobs = 4;
        public const int PiecesPerBatch = 12;
        public const float MaximumRadius = 120f;
        public const string OperationKey = "mt_blueprint_operation_v2";
        public const string PieceIndexKey = "mt_blueprint_index_v2";
        public const string OriginKey = "mt_blueprint_origin_v2";
        public const string YawKey = "mt_blueprint_yaw_v2";

        public static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static bool ValidOperationId(string id)
        {
            // Ids must be 1 to 160 characters long with no line breaks.
            return !string.IsNullOrEmpty(id) && id.Length <= 160
                && id.IndexOf('\n') < 0 && id.IndexOf('\r') < 0;
        }

        public static bool Validate(BlueprintDefinition blueprint, out string reason)
        {
            reason = "blueprint_invalid";
            if (blueprint == null || blueprint.Pieces.Count == 0 || blueprint.Pieces.Count > BlueprintRules.MaximumPieces)
                return false;
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                BlueprintPiece p = blueprint.Pieces[i];
                if (string.IsNullOrWhiteSpace(p.PrefabId) || p.PrefabId.Length > 160
                    || p.PrefabId.IndexOfAny(new[] { ';', '\n', '\r' }) >= 0
                    || !IsFinite(p.Px) || !IsFinite(p.Py) || !IsFinite(p.Pz)
                    || Math.Abs(p.Py) > MaximumRadius
                    || p.Px * p.Px + p.Pz * p.Pz > MaximumRadius * MaximumRadius
                    || !IsFinite(p.Rx) || !IsFinite(p.Ry) || !IsFinite(p.Rz) || !IsFinite(p.Rw)
                    || !ValidScale(p.Sx) || !ValidScale(p.Sy) || !ValidScale(p.Sz))
                    return false;
                double lengthSquared = (double)p.Rx * p.Rx + (double)p.Ry * p.Ry + (double)p.Rz * p.Rz + (double)p.Rw * p.Rw;
                // The squared length must be within about 1% of one. The parsers normalize
                // rotations, so parsed pieces pass this check.
                if (lengthSquared < 0.99 || lengthSquared > 1.01) return false;
            }
            reason = string.Empty;
            return true;
        }

        private static bool ValidScale(float value)
        {
            return IsFinite(value) && value >= 0.05f && value <= 8f;
        }
    }
}
