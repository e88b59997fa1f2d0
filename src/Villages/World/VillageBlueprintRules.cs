/*
 * Checks and normalises author blueprints for village use, and supplies a seeded index for picking
 * which author plan a cell tries first. TryPrepare runs Foundation's construction validation and
 * requires exactly one hearth piece. It then shifts every piece so the hearth sits at the origin,
 * rejects plans that reach too far horizontally, and validates the rebuilt plan again.
 * VillageCustomPlacement uses SelectionStart to choose where it starts in the catalogue.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Construction;

namespace PRIRONOR.Villages.World
{
    /// <summary>
    /// Prepares portable village-author plans for the Foundation construction
    /// queue. The required hearth always becomes the plan's anchor, while
    /// every part keeps its locally rebased position and rotation.
    /// </summary>
    public static class VillageBlueprintRules
    {
        public const string HearthPrefab = "MT_Village_Hearth_v2";
        /// <summary>
        /// Horizontal limit in world units from the hearth; height offsets are not limited.
        /// </summary>
        public const float MaximumRadius = 22f;

        public static bool TryPrepare(BlueprintDefinition input,
                                      out BlueprintDefinition prepared,
                                      out string reason)
        {
            prepared = null;
            if (!ConstructionValidationRules.Validate(input, out reason)) return false;

            // -1 means no hearth has been found yet; a second hearth ends preparation with the
            // multiple-hearth reason.
            var anchor = -1;
            for (var index = 0; index < input.Pieces.Count; index++)
            {
                if (input.Pieces[index].PrefabId != HearthPrefab) continue;
                if (anchor >= 0)
                {
                    reason = "village_blueprint_multiple_hearths";
                    return false;
                }
                anchor = index;
            }
            if (anchor < 0)
            {
                reason = "village_blueprint_hearth_required";
                return false;
            }

            var hearth = input.Pieces[anchor];
            var pieces = new List<BlueprintPiece>(input.Pieces.Count);
            for (var index = 0; index < input.Pieces.Count; index++)
            {
                var piece = input.Pieces[index];
                piece.Px -= hearth.Px;
                piece.Py -= hearth.Py;
                piece.Pz -= hearth.Pz;
                // Example: a hearth at (10, 0, 10) and a piece at (30, 2, 25) give an offset of
                // (20, 2, 15); 400 + 225 = 625 exceeds 484, the square of 22, so the plan is
                // rejected.
                var horizontalSquared = piece.Px * piece.Px + piece.Pz * piece.Pz;
                if (horizontalSquared > MaximumRadius * MaximumRadius)
                {
                    reason = "village_blueprint_radius_exceeded";
                    return false;
                }
                if (index != anchor) pieces.Add(piece);
            }
            // The hearth is appended last at the origin, so the prepared plan lists it after every
            // other piece.
            hearth.Px = hearth.Py = hearth.Pz = 0f;
            pieces.Add(hearth);

            prepared = new BlueprintDefinition(input.Id, input.Name, pieces);
            // The rebased plan is validated again; on failure its reason is what the caller
            // receives.
            return ConstructionValidationRules.Validate(prepared, out reason);
        }

        /// <summary>
        /// Returns -1 for an empty or negative count, otherwise an index from 0 to count-1 derived
        /// from the world id and cell coordinates, so a given world and cell pick the same starting
        /// plan as long as the catalogue does not change.
        /// </summary>
        internal static int SelectionStart(long world, int cellX, int cellZ, int count)
        {
            return count <= 0
                ? -1
                : (int)(unchecked((ulong)(world
                    ^ ((long)(uint)cellX * 73856093L)
                    ^ ((long)(uint)cellZ * 19349663L))) % (ulong)count);
        }
    }
}
