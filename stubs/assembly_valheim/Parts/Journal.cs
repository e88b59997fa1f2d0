// Stand-in for the game members that the journal reads: world UID, biome lookup, chat focus, inventory and map visibility.
using UnityEngine;

public partial class ZNet
{
    private static long s_worldUID;

    public long GetWorldUID() => s_worldUID != 0L ? s_worldUID : (s_worldUID = GetUID() ^ 0x5EEDL);
}

public partial class Heightmap
{
    public Biome m_biome = Biome.Meadows;

    /// <summary>The biome of the heightmap under the point; the land around the start, with none, is Meadows.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap != null ? heightmap.m_biome : Biome.Meadows;
    }
}

public partial class Player
{
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
}

public partial class Chat
{
    private bool m_hasFocus;

    public bool HasFocus() => m_hasFocus;
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private bool m_largeOpen;

    public static bool IsOpen() => instance != null && instance.m_largeOpen;
}
