// Stand-in for the game's map and what the map part reads around it (Minimap with its pins, explored state, small and large map and their click handlers; MessageHud and Player.Message; Localization.m_instance; GameCamera; TextInput; the few world queries): plain.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public bool m_doubleSize;
        public float m_worldSize;
        public bool m_animate;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        /// <summary>The pin's name and place on the large map.</summary>
        public Text m_nameElement;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinNameRootSmall;
    private RectTransform m_pinNameRootLarge;
    public RectTransform m_smallMarker;
    public RectTransform m_windMarker;
    public Text m_biomeNameSmall;
    /// <summary>Map pixels a side and metres a pixel: the world is m_textureSize * m_pixelSize metres wide.</summary>
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    /// <summary>Share of the whole map that each view shows across (its uvRect width).</summary>
    public float m_smallZoom = 0.01f;
    public float m_largeZoom = 0.1f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 1f;

    public readonly List<PinData> m_pins = new List<PinData>();
    private bool[] m_explored;
    private MapMode m_mode = MapMode.None;
    /// <summary>The large map shows the local player's position plus this offset.</summary>
    private Vector3 m_mapOffset;
    private float m_exploreTimer;
    private float m_lastClick = -10f;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        var canvas = new GameObject("Minimap", typeof(RectTransform));
        canvas.transform.SetParent(transform, false);
        canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        m_smallRoot = Panel("small", canvas.transform);
        m_mapImageSmall = Panel("map", m_smallRoot.transform).AddComponent<RawImage>();
        Place(m_mapImageSmall.rectTransform, new Vector2(Screen.width - 148f, Screen.height - 148f), new Vector2(256f, 256f));
        m_pinRootSmall = (RectTransform)Panel("pin_root", m_smallRoot.transform).transform;
        Place(m_pinRootSmall, m_mapImageSmall.rectTransform.localPosition, new Vector2(256f, 256f));
        m_pinNameRootSmall = (RectTransform)Panel("pin_name_root", m_smallRoot.transform).transform;
        Place(m_pinNameRootSmall, m_mapImageSmall.rectTransform.localPosition, new Vector2(256f, 256f));
        m_smallMarker = (RectTransform)Panel("player_marker", m_smallRoot.transform).transform;
        Place(m_smallMarker, m_mapImageSmall.rectTransform.localPosition, new Vector2(16f, 16f));
        m_windMarker = (RectTransform)Panel("wind_marker", m_smallRoot.transform).transform;
        Place(m_windMarker, m_mapImageSmall.rectTransform.localPosition + new Vector3(-110f, 110f), new Vector2(24f, 24f));
        m_biomeNameSmall = Panel("biome", m_smallRoot.transform).AddComponent<Text>();
        Place(m_biomeNameSmall.rectTransform, m_mapImageSmall.rectTransform.localPosition + new Vector3(0f, -140f), new Vector2(256f, 24f));
        m_largeRoot = Panel("large", canvas.transform);
        m_mapImageLarge = Panel("map", m_largeRoot.transform).AddComponent<RawImage>();
        Place(m_mapImageLarge.rectTransform, new Vector2(Screen.width / 2f, Screen.height / 2f), new Vector2(Screen.width, Screen.height));
        m_pinNameRootLarge = (RectTransform)Panel("pin_name_root", m_largeRoot.transform).transform;
        Place(m_pinNameRootLarge, m_mapImageLarge.rectTransform.localPosition, m_mapImageLarge.rectTransform.sizeDelta);
        SetMapMode(MapMode.Small);
    }

    private void Start() { }

    private void OnDestroy() { if (instance == this) instance = null; }

    private static GameObject Panel(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>Screen-space overlay: a rect's local position is its centre on the screen.</summary>
    private static void Place(RectTransform rt, Vector3 centre, Vector2 size)
    {
        rt.localPosition = centre;
        rt.sizeDelta = size;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!InTextInput() && ZInput.GetKeyDown(KeyCode.M, false)) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        m_exploreTimer += Time.deltaTime;
        if (m_exploreTimer >= m_exploreInterval)
        {
            m_exploreTimer = 0f;
            Explore(player.transform.position, m_exploreRadius);
        }
        if (m_mode == MapMode.Large)
        {
            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom * (1f - scroll * 0.1f), 0.01f, 1f);
            if (Input.GetMouseButtonDown(0))
            {
                if (Time.time - m_lastClick < 0.3f) OnMapDblClick();
                else OnMapLeftClick();
                m_lastClick = Time.time;
            }
        }
        Vector3 centre = player.transform.position;
        m_mapImageSmall.uvRect = View(centre, m_smallZoom);
        m_mapImageLarge.uvRect = View(centre + m_mapOffset, m_largeZoom);
        m_biomeNameSmall.text = "$biome_" + player.GetCurrentBiome().ToString().ToLowerInvariant();
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null) pin.m_uiElement.localPosition = MapPoint(m_mapImageSmall, pin.m_pos);
            if (m_mode != MapMode.Large || pin.m_nameElement == null) continue;
            pin.m_nameElement.rectTransform.localPosition = MapPoint(m_mapImageLarge, pin.m_pos);
            pin.m_nameElement.text = (Localization.instance.Localize(pin.m_name) + " (" + Mathf.RoundToInt(pin.m_pos.x) + ", " + Mathf.RoundToInt(pin.m_pos.z) + ")").Trim();
        }
    }

    private float WorldSize => m_textureSize * m_pixelSize;

    private Rect View(Vector3 centre, float zoom) =>
        new Rect(centre.x / WorldSize + 0.5f - zoom / 2f, centre.z / WorldSize + 0.5f - zoom / 2f, zoom, zoom);

    /// <summary>Where a world point falls inside a map image, relative to its centre.</summary>
    private Vector3 MapPoint(RawImage map, Vector3 world)
    {
        Rect uv = map.uvRect;
        Vector2 size = map.rectTransform.sizeDelta;
        return new Vector3(((world.x / WorldSize + 0.5f - uv.x) / uv.width - 0.5f) * size.x,
                           ((world.z / WorldSize + 0.5f - uv.y) / uv.height - 0.5f) * size.y);
    }

    /// <summary>The world point under the mouse on the large map (screen coordinates, y up).</summary>
    private Vector3 ScreenToWorldPoint(Vector3 mouse)
    {
        RectTransform rt = m_mapImageLarge.rectTransform;
        Vector3 local = rt.InverseTransformPoint(mouse);
        Rect r = rt.rect;
        Rect uv = m_mapImageLarge.uvRect;
        float fx = uv.x + (local.x - r.xMin) / r.width * uv.width;
        float fz = uv.y + (local.y - r.yMin) / r.height * uv.height;
        return new Vector3((fx - 0.5f) * WorldSize, 0f, (fz - 0.5f) * WorldSize);
    }

    private static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    private PinData PinUnder(Vector3 world, float radius)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            float d = DistanceXZ(pin.m_pos, world);
            if (d < bestDistance) { bestDistance = d; best = pin; }
        }
        return best;
    }

    private float ClickRadius => m_largeZoom * WorldSize / Mathf.Max(1f, m_mapImageLarge.rectTransform.sizeDelta.x) * 16f;

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    /// <summary>True while the map's own text field is being typed into; the stand-in has no pin-name field.</summary>
    public static bool InTextInput() => false;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (mode != MapMode.Large) m_mapOffset = Vector3.zero;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    /// <summary>A click on the large map checks or unchecks the pin under the mouse.</summary>
    public void OnMapLeftClick()
    {
        PinData pin = PinUnder(ScreenToWorldPoint(Input.mousePosition), ClickRadius);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    /// <summary>A double click on the large map adds a pin there.</summary>
    public void OnMapDblClick()
    {
        AddPin(ScreenToWorldPoint(Input.mousePosition), PinType.Icon0, "", true, false, 0L, default(Splatform.PlatformUserID));
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        if (Player.m_localPlayer != null) m_mapOffset = point - Player.m_localPlayer.transform.position;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        GameObject element = Panel("pin", m_pinRootSmall);
        pin.m_uiElement = (RectTransform)element.transform;
        pin.m_iconElement = element.AddComponent<Image>();
        pin.m_uiElement.sizeDelta = new Vector2(16f, 16f);
        pin.m_nameElement = Panel("pin_name", m_pinNameRootLarge).AddComponent<Text>();
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null || !m_pins.Remove(pin)) return;
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_nameElement != null) Destroy(pin.m_nameElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        pin.m_nameElement = null;
    }

    /// <summary>Removes the nearest pin within radius of pos.</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = PinUnder(pos, radius);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    /// <summary>Marks a found place: adds its pin unless one of that type is already there.</summary>
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        foreach (PinData pin in m_pins)
            if (pin.m_type == type && DistanceXZ(pin.m_pos, pos) < 1f) return false;
        AddPin(pos, type, name, true, false, 0L, default(Splatform.PlatformUserID));
        if (showMap) ShowPointOnMap(pos);
        return true;
    }

    private bool Pixel(Vector3 p, out int x, out int y)
    {
        x = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f);
        y = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize;
    }

    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        if (!Pixel(p, out int cx, out int cy)) return;
        for (int y = Mathf.Max(0, cy - r); y <= Mathf.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Mathf.Max(0, cx - r); x <= Mathf.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_explored[y * m_textureSize + x] = true;
    }

    public bool IsExplored(Vector3 p) => Pixel(p, out int x, out int y) && m_explored[y * m_textureSize + x];
}

namespace Splatform
{
    public partial struct PlatformUserID { }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public partial class Player
{
    /// <summary>A message shown to the local player: printed.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this != m_localPlayer) return;
        // The icon and priority arguments are ignored, and the message is only written to the log,
        // unlike the game, which passes it to MessageHud to show on screen.
        Debug.Log("[Message " + type + "] " + Localization.instance.Localize(msg) + (amount > 1 ? " x" + amount : ""));
    }

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
}

public partial class Heightmap
{
    public Biome m_biome = Biome.Meadows;

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap != null ? heightmap.m_biome : WorldGenerator.instance.GetBiome(point);
    }
}

public partial class Localization
{
    /// <summary>The same instance under the field name that reflection reads.</summary>
    private static Localization m_instance;

    static Localization() { m_instance = instance; }
}

public partial class ZNet
{
    /// <summary>The stand-in world's id, fixed as a saved world's is: what the plugins generate from it lands in the same
    /// cells on every start.</summary>
    private static long s_worldUID = 0x5EED5EEDL;

    public long GetWorldUID() => s_worldUID;
}

public partial class ZInput
{
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}

public partial class Chat
{
    private bool m_hasFocus;

    public bool HasFocus() => m_hasFocus;
}



public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    /// <summary>
    /// Only registers the instance, unlike the game's GameCamera, which also moves and aims the
    /// main camera every frame.
    /// </summary>
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class Character
{
    /// <summary>Tamed state, kept in the creature's ZDO.</summary>
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed", false);
}

public partial class ZoneSystem
{
    /// <summary>The terrain height under a point, or 0 where no terrain is loaded.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        return heightmap != null && heightmap.GetWorldHeight(p, out float height) ? height : 0f;
    }
}

public partial class EnvMan
{
    public Vector3 m_windDir = Vector3.forward;

    public Vector3 GetWindDir() => m_windDir;
}
