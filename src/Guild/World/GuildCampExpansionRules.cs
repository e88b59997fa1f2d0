/*
 * Lists, in camp-local coordinates, every piece the upgrade adds: side and north stake walls, the
 * circle, torches and four timber towers. Build runs once during static initialisation and fixes
 * the list in Pieces. Callers read Pieces by index through Count and TryGet. PrefabFor maps a kind
 * to a prefab name, and IsOptional says whether a missing prefab may be skipped.
 */
using System.Collections.Generic;

namespace PRIRONOR.Guild.World;

/// <summary>Pure local geometry for the camp upgrade; this type has no world side effects.</summary>
internal enum GuildCampExpansionKind { Wall, Gate, Torch, Circle, Paving, Pole, Platform, Ladder, Railing }

/// <summary>
/// X is lateral and Z is forward from the layout origin. Y is added to the ground height, or to the
/// shared base for tower pieces.
/// </summary>
internal struct GuildCampExpansionPiece
{
    public GuildCampExpansionKind Kind { get; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float Yaw { get; }
    /// <summary>-1 for ground pieces, otherwise the index of the tower.</summary>
    public int Tower { get; }
    public GuildCampExpansionPiece(GuildCampExpansionKind kind, float x, float y, float z, float yaw, int tower = -1)
    { Kind = kind; X = x; Y = y; Z = z; Yaw = yaw; Tower = tower; }
}

internal static class GuildCampExpansionRules
{
    public const float SanctuaryHalfWidth = 5f;
    public const float SanctuaryNorth = 16f;
    public const float TowerHeight = 4f;
    public const float TowerInset = 1f;
    public const float CircleZ = 12f;

    public static int Count => Pieces.Length;

    /// <summary>
    /// Initialised before RemovedFences and LegacyPavingZ in textual order, so Build must not read
    /// those arrays.
    /// </summary>
    private static readonly GuildCampExpansionPiece[] Pieces = Build();
    /// <summary>
    /// Local (x, z) spots of the north-gap fences. Used for both fence matching and wall removal.
    /// </summary>
    public static readonly float[][] RemovedFences = { new[] { -1f, 8f }, new[] { 1f, 8f } };
    /// <summary>Centre positions of the old paving blocks.</summary>
    public static readonly float[] LegacyPavingZ = { -7f, -5f, -3f, 3f, 5f, 7f, 9f };

    /// <summary>
    /// An out-of-range index gives false and a default piece.
    /// </summary>
    public static bool TryGet(int index, out GuildCampExpansionPiece piece)
    {
        if (index < 0 || index >= Pieces.Length) { piece = default; return false; }
        piece = Pieces[index];
        return true;
    }
    /// <summary>
    /// Kinds whose prefab may be absent without holding back the upgrade.
    /// </summary>
    public static bool IsOptional(GuildCampExpansionKind kind)
        => kind == GuildCampExpansionKind.Circle || kind == GuildCampExpansionKind.Paving ||
           kind == GuildCampExpansionKind.Ladder || kind == GuildCampExpansionKind.Railing;

    public static string PrefabFor(GuildCampExpansionKind kind) => kind switch
    {
        GuildCampExpansionKind.Wall => "stake_wall",
        GuildCampExpansionKind.Gate => GatePrefab,
        GuildCampExpansionKind.Torch => "piece_groundtorch_wood",
        GuildCampExpansionKind.Circle => "MT_PortalGremio",
        GuildCampExpansionKind.Paving => "stone_floor_2x2",
        GuildCampExpansionKind.Pole => "wood_pole2",
        GuildCampExpansionKind.Platform => "wood_floor",
        GuildCampExpansionKind.Ladder => "wood_stepladder",
        GuildCampExpansionKind.Railing => "wood_wall_half",
        _ => string.Empty,
    };

    public const string GatePrefab = "MT_Guild_Camp_Gate_v2";

    /// <summary>
    /// A positive value gives 180, and zero or negative gives 0. Ladders on +Z towers are therefore
    /// turned half round relative to those on -Z towers.
    /// </summary>
    public static float LadderYaw(int sz) => sz > 0 ? 180f : 0f;

    private static GuildCampExpansionPiece[] Build()
    {
        var pieces = new List<GuildCampExpansionPiece>(80);
        var southWall = 8f; var wallStep = 2f;
        // (16 - 8) / 2 = 4 rows, centred at z 9, 11, 13 and 15, with one wall on each side at x =
        // ±5.
        var wallRows = (int)System.Math.Round((SanctuaryNorth - southWall) / wallStep);
        for (var i = 0; i < wallRows; i++)
        {
            var wallZ = southWall + wallStep * (i + 0.5f);
            pieces.Add(new(GuildCampExpansionKind.Wall, -SanctuaryHalfWidth, 0f, wallZ, 90f));
            pieces.Add(new(GuildCampExpansionKind.Wall, SanctuaryHalfWidth, 0f, wallZ, 90f));
        }

        // 10 / 2 = 5 slots along z 16, at x -4, -2, 0, 2 and 4. Slots that SiteEntranceRules
        // reports as the opening are left empty.
        var northSpan = (int)System.Math.Round(2f * SanctuaryHalfWidth / wallStep);
        for (var i = 0; i < northSpan; i++)
        {
            var x = -SanctuaryHalfWidth + wallStep * (i + 0.5f);
            if (PRIRONOR.Foundation.Public.World.SiteEntranceRules.AtRectangleOpening(x, wallStep)) continue;
            pieces.Add(new(GuildCampExpansionKind.Wall, x, 0f, SanctuaryNorth, 0f));
        }

        pieces.Add(new(GuildCampExpansionKind.Circle, 0f, 0f, CircleZ, 180f));

        pieces.Add(new(GuildCampExpansionKind.Torch, -4f, 0f, 15f, 0f));
        pieces.Add(new(GuildCampExpansionKind.Torch, 4f, 0f, 15f, 0f));
        pieces.Add(new(GuildCampExpansionKind.Torch, -2.6f, 0f, southWall + 0.8f, 0f));
        pieces.Add(new(GuildCampExpansionKind.Torch, 2.6f, 0f, southWall + 0.8f, 0f));

        // Four towers, numbered 0 to 3 in loop order at (-9,-7), (-9,7), (9,-7) and (9,7). Each
        // has eight poles at corner offsets of ±0.9 in rows at heights 0 and 2, and a platform at
        // 4. It also has a torch 0.5 toward z 0 and x 0, two ladder steps on its side facing z 0,
        // and railings on its two outer edges: 14 pieces per tower.
        var tower = 0;
        for (var visitorSide = -1; visitorSide <= 1; visitorSide += 2)
        for (var inward = -1; inward <= 1; inward += 2)
        {
            var x = visitorSide * 9f;
            var z = inward * 7f;
            for (var i = -1; i <= 1; i += 2)
            for (var j = -1; j <= 1; j += 2)
            for (var row = 0; row < 2; row++)
                pieces.Add(new(GuildCampExpansionKind.Pole, x + i * .9f, row * 2f, z + j * .9f, 0f, tower));
            pieces.Add(new(GuildCampExpansionKind.Platform, x, TowerHeight, z, 0f, tower));
            pieces.Add(new(GuildCampExpansionKind.Torch, x - visitorSide * .5f, TowerHeight, z - inward * .5f, 0f, tower));
            // Two stacked steps lead up to the platform.
            var yaw = LadderYaw(inward);
            pieces.Add(new(GuildCampExpansionKind.Ladder, x, 0f, z - inward * 1.5f, yaw, tower));
            pieces.Add(new(GuildCampExpansionKind.Ladder, x, 2f, z - inward * .5f, yaw, tower));
            pieces.Add(new(GuildCampExpansionKind.Railing, x + visitorSide * 1f, TowerHeight, z, 90f, tower));
            pieces.Add(new(GuildCampExpansionKind.Railing, x, TowerHeight, z + inward * 1f, 0f, tower));
            tower++;
        }
        return pieces.ToArray();
    }
}
