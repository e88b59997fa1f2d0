/*
 * Fixed pixel offsets from the wheel center for the icon and name of each of eight sectors,
 * clockwise from the top, with negative y upward.
 */
namespace PRIRONOR.Hud.Wheel;

internal readonly struct WheelContentLayout
{
    internal readonly float IconX, IconY, NameX, NameY;

    internal WheelContentLayout(float iconX, float iconY, float nameX, float nameY)
    {
        IconX = iconX;
        IconY = iconY;
        NameX = nameX;
        NameY = nameY;
    }
}

internal static class SkillWheelLayoutRules
{
    internal const float NameWidth = 92f;
    internal const float NameHeight = 42f;
    internal const float IconSize = 56f;

    /// <summary>
    /// The sector must be 0 to 7; any other index throws.
    /// </summary>
    internal static WheelContentLayout Get(int sector) => Sectors[sector];

    private static readonly WheelContentLayout[] Sectors =
    {
        new(0f, -185f, 0f, -137f),
        new(116f, -150f, 131f, -100f),
        new(174f, -27f, 174f, 28f),
        new(123f, 96f, 118f, 144f),
        new(0f, 154f, 0f, 202f),
        new(-123f, 96f, -118f, 144f),
        new(-174f, -27f, -174f, 28f),
        new(-116f, -150f, -131f, -100f)
    };
}
