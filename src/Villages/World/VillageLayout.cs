/*
 * Defines the kinds of camp piece, a slot pairing a kind with a camp-local position and yaw, and
 * the fixed 37-slot camp built once when VillageLayoutRules is first used. Callers walk slots by
 * index through Count and TryGetPlacement and map each kind to a prefab name with PrefabFor.
 * VillageFarm picks its crop plots from these slots and centres its pen on PenCenterX and
 * PenCenterZ.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    // What a village camp is made of.
    internal enum VillagePieceKind
    {
        /// <summary>
        /// Hearth is pinned to 0 and the rest follow in order, so inserting a kind renumbers every
        /// kind after it.
        /// </summary>
        Hearth = 0,
        Bench,
        Torch,
        Workbench,
        Woodpile,
        Fence,
        Carrot,
        Turnip,
        AlarmBell,
        Table,
        Chair,
        Cauldron,
        Box,
        Rune,
        Statue,
        Pyre,
    }

    // One slot of the camp sketch. Positions are camp-local; the site's rotation is applied at spawn time.
    internal struct VillagePiecePlacement
    {
        internal VillagePieceKind Kind { get; }
        internal float X { get; }
        internal float Z { get; }
        internal float Yaw { get; }

        internal VillagePiecePlacement(VillagePieceKind kind, float x, float z, float yaw)
        {
            Kind = kind;
            X = x;
            Z = z;
            Yaw = yaw;
        }
    }

    // The fixed camp layout around the hearth and the vanilla prefab behind each kind of piece.
    internal static class VillageLayoutRules
    {
        internal const float FootprintRadius = 22f;
        internal const float MinimumPieceSpacing = 1.5f;
        /// <summary>
        /// Middle of the pen: x 2 sits between its side fences at -1 and 5, and z 11 between its
        /// rails at 9 and 13.
        /// </summary>
        internal const float PenCenterX = 2f;
        internal const float PenCenterZ = 11f;

        /// <summary>
        /// Built in the static initializer; an inconsistent count throws there and surfaces as a
        /// type-initialization failure on first use.
        /// </summary>
        private static readonly VillagePiecePlacement[] Placements = Build();

        internal static int Count
        {
            get { return Placements.Length; }
        }

        internal static bool TryGetPlacement(int index, out VillagePiecePlacement placement)
        {
            // Out-of-range indices return false with a default slot rather than throwing.
            if (index < 0 || index >= Placements.Length)
            {
                placement = default(VillagePiecePlacement);
                return false;
            }

            placement = Placements[index];
            return true;
        }

        internal static string PrefabFor(VillagePieceKind kind)
        {
            switch (kind)
            {
                case VillagePieceKind.Hearth:
                    return "MT_Village_Hearth_v2";
                case VillagePieceKind.Bench:
                    return "piece_bench01";
                case VillagePieceKind.Torch:
                    return "piece_groundtorch_wood";
                case VillagePieceKind.Workbench:
                    return "piece_workbench";
                case VillagePieceKind.Woodpile:
                    return "wood_stack";
                case VillagePieceKind.Fence:
                    return "wood_fence";
                case VillagePieceKind.Carrot:
                    return "Pickable_Carrot";
                case VillagePieceKind.Turnip:
                    return "Pickable_Turnip";
                case VillagePieceKind.AlarmBell:
                    return "MT_Village_AlarmBell";
                case VillagePieceKind.Table:
                    return "piece_table";
                case VillagePieceKind.Chair:
                    return "piece_chair";
                // Cauldron, Box, Rune, Statue and Pyre have no case and map to null; the layout
                // places none of them.
                default:
                    return null;
            }
        }

        internal static bool IsRequired(VillagePieceKind kind)
        {
            return kind == VillagePieceKind.Hearth
                || kind == VillagePieceKind.Bench
                || kind == VillagePieceKind.Fence
                || kind == VillagePieceKind.AlarmBell;
        }

        private static VillagePiecePlacement[] Build()
        {
            // The count is tallied by hand: 7 around the hearth, 3 at the table, 3 to the west, 11
            // field fences, 6 crops and 7 pen fences make 37.
            VillagePiecePlacement[] pieces = new VillagePiecePlacement[37];

            int n = 0;
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Hearth, 0f, 0f, 0f);

            // Three benches around the hearth, two torches and the alarm bell.
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Bench, -2.5f, 0f, 90f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Bench, 2.5f, 0f, 270f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Bench, 0f, -2.5f, 0f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Torch, -4f, -4f, 45f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Torch, 4f, -4f, 315f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.AlarmBell, -4f, 2f, 0f);

            // A table with two chairs behind the hearth.
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Table, 0f, -7f, 0f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Chair, -1.6f, -7f, 90f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Chair, 1.6f, -7f, 270f);

            // Workbench and two woodpiles to the west.
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Workbench, -9f, -2f, 90f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Woodpile, -10f, 3f, 0f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Woodpile, -10f, 5f, 0f);

            // The fenced field: rails along both long sides, three posts across the ends.
            for (float x = 7f; x <= 13f; x += 2f)
            {
                pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, x, -9f, 0f);
                pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, x, -15f, 0f);
            }

            // The west end has one rail, at z -13, and the east end two, at -11 and -13.
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 6f, -13f, 90f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 14f, -11f, 90f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 14f, -13f, 90f);

            // One row of carrots and one of turnips inside the field.
            for (float x = 8f; x <= 12f; x += 2f)
            {
                pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Carrot, x, -11f, 0f);
                pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Turnip, x, -13f, 0f);
            }

            // The livestock pen, open in the middle of its hearth-facing side.
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 0f, 9f, 0f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 4f, 9f, 0f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 0f, 13f, 0f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 2f, 13f, 0f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 4f, 13f, 0f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, -1f, PenCenterZ, 90f);
            pieces[n++] = new VillagePiecePlacement(VillagePieceKind.Fence, 5f, PenCenterZ, 90f);

            // Fewer than 37 slots trips this check; more would already fail on the array index
            // above.
            if (n != pieces.Length)
            {
                throw new InvalidOperationException("Village layout count is inconsistent.");
            }

            return pieces;
        }
    }
}
