// Stand-in for the game's HUD (EnemyHud, Hud, Chat speech rows, DamageText, Menu, InventoryGui, Localization): which characters show a nameplate, floating texts, the pause menu, the inventory window.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 10f;
    public GameObject m_hudRoot;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public GameObject m_healthRoot;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public GuiBar m_healthFast;
        public GuiBar m_healthSlow;
        public GuiBar m_healthFastFriendly;
        public TMPro.TextMeshProUGUI m_healthText;
        public TMPro.TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
    }

    private void Awake()
    {
        instance = this;
        if (m_hudRoot == null) { m_hudRoot = new GameObject("EnemyHudRoot"); m_hudRoot.transform.SetParent(transform, false); }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (c != player && TestShow(c, true)) ShowHud(c, false);
        UpdateHuds(player, null, Time.deltaTime);
    }

    private bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (player == null || c == null || c.IsDead() || c.m_hideHud) return false;
        float distance = Vector3.Distance(player.transform.position, c.transform.position);
        return c.IsBoss() || distance <= m_maxShowDistance && isVisible;
    }

    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.TryGetValue(c, out HudData data)) { data.m_hoverTimer = 0f; return; }
        var gui = new GameObject("EnemyHud " + c.m_name, typeof(RectTransform));
        gui.transform.SetParent(m_hudRoot.transform, false);
        var health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(gui.transform, false);
        data = new HudData
        {
            m_character = c, m_gui = gui, m_hoverTimer = 0f, m_healthRoot = health,
            m_healthFast = GuiBar.Create("health_fast", health.transform),
            m_healthSlow = GuiBar.Create("health_slow", health.transform),
            m_healthFastFriendly = GuiBar.Create("health_fast_friendly", health.transform),
            m_healthText = Label("HealthText", health.transform),
            m_name = Label("Name", gui.transform),
            m_level2 = (RectTransform)new GameObject("level_2", typeof(RectTransform)).transform,
            m_level3 = (RectTransform)new GameObject("level_3", typeof(RectTransform)).transform,
        };
        data.m_level2.SetParent(gui.transform, false);
        data.m_level3.SetParent(gui.transform, false);
        m_huds[c] = data;
    }

    private static TMPro.TextMeshProUGUI Label(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<TMPro.TextMeshProUGUI>();
    }

    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        foreach (Character c in m_huds.Keys.ToArray())
        {
            HudData data = m_huds[c];
            data.m_hoverTimer += dt;
            if (c == null || c.IsDead() || data.m_hoverTimer > 60f || player == null)
            {
                Destroy(data.m_gui);
                m_huds.Remove(c);
                continue;
            }
            data.m_name.text = Localization.instance.Localize(c.m_name);
            data.m_level2.gameObject.SetActive(c.GetLevel() == 2);
            data.m_level3.gameObject.SetActive(c.GetLevel() == 3);
            float health = c.GetHealth(), max = c.GetMaxHealth();
            (c.m_faction == Character.Faction.Players ? data.m_healthFastFriendly : data.m_healthFast).SetValue(max > 0f ? health / max : 0f);
            data.m_healthSlow.SetValue(max > 0f ? health / max : 0f);
            data.m_healthText.text = Mathf.CeilToInt(health) + " / " + Mathf.CeilToInt(max);
        }
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    private bool m_userHidden;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => !m_userHidden;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public partial class Chat : Terminal
{
    public partial class NpcText
    {
        public string m_topic;
        public string m_text;
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance = 20f;
        public GameObject m_gui;
        public float m_ttl;
        public float m_timeout;
    }

    public static Chat instance;
    private readonly List<NpcText> m_npcTexts = new List<NpcText>();
    private GameObject m_npcTextRoot;

    private void Awake()
    {
        instance = this;
        m_npcTextRoot = new GameObject("NpcTexts");
        m_npcTextRoot.transform.SetParent(transform, false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate() => UpdateNpcTexts(Time.deltaTime);

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        if (talker == null) return;
        foreach (NpcText old in m_npcTexts.Where(r => r.m_go == talker).ToArray())
        {
            Destroy(old.m_gui);
            m_npcTexts.Remove(old);
        }
        if (string.IsNullOrEmpty(text)) return;
        var gui = new GameObject(large ? "NpcTextLarge" : "NpcText", typeof(RectTransform));
        gui.transform.SetParent(m_npcTextRoot.transform, false);
        m_npcTexts.Add(new NpcText { m_topic = topic, m_text = text, m_go = talker, m_offset = offset, m_cullDistance = cullDistance, m_gui = gui, m_ttl = ttl });
        // Each line an NPC says is also written to the Unity log with its prefab name and topic,
        // which the game's own Chat does not do.
        Debug.Log("[Say] " + Utils.GetPrefabName(talker) + ": " + (string.IsNullOrEmpty(topic) ? "" : topic + " - ") + Localization.instance.Localize(text));
    }

    private void UpdateNpcTexts(float dt)
    {
        foreach (NpcText row in m_npcTexts.ToArray())
        {
            row.m_timeout += dt;
            if (row.m_go == null || row.m_timeout > row.m_ttl)
            {
                Destroy(row.m_gui);
                m_npcTexts.Remove(row);
                continue;
            }
            row.m_gui.transform.position = row.m_go.transform.position + row.m_offset;
        }
    }
}

public partial class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;
    public float m_maxTextDistance = 30f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType textType = type switch
        {
            HitData.DamageModifier.Immune => TextType.Immune,
            HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant or HitData.DamageModifier.SlightlyResistant => TextType.Resistant,
            HitData.DamageModifier.Weak or HitData.DamageModifier.VeryWeak or HitData.DamageModifier.SlightlyWeak => TextType.Weak,
            _ => TextType.Normal,
        };
        ShowText(textType, pos, Mathf.CeilToInt(dmg).ToString(), player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        // Every damage number or label is also written to the Unity log before any in-world text
        // is placed, which the game's DamageText does not do.
        Debug.Log("[DamageText " + type + "] " + text);
        float distance = Camera.main != null ? Vector3.Distance(Camera.main.transform.position, pos) : 0f;
        if (m_worldTextBase != null) AddInworldText(type, pos, distance, text, player);
    }
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !InventoryGui.IsVisible()) { if (m_visible) Hide(); else Show(); }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

/// <summary>The inventory window: the player's grid and an opened container's, a row for each stack with its count.</summary>
public partial class InventoryGui
{
    private Container m_currentContainer;
    private InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;

    private void Start()
    {
        m_playerGrid = Hud.Panel("PlayerGrid", transform).gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = Hud.Panel("ContainerGrid", transform).gameObject.AddComponent<InventoryGrid>();
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    /// <summary>Tab opens and closes the window, Esc closes it (after the pause menu has let that Esc pass).</summary>
    private void LateUpdate()
    {
        if (Player.m_localPlayer == null || Console.IsVisible()) return;
        if (m_visible && (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape))) Hide();
        else if (!m_visible && Input.GetKeyDown(KeyCode.Tab) && !Menu.IsVisible()) Show(null);
    }

    private void DrawGrids(Player player)
    {
        m_playerGrid.m_inventory = player.GetInventory();
        m_containerGrid.m_inventory = m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        DrawGrid(m_playerGrid, m_containerGrid, 440f, player.GetPlayerName());
        if (m_containerGrid.m_inventory != null) DrawGrid(m_containerGrid, m_playerGrid, 660f, m_currentContainer.GetHoverName());
    }

    /// <summary>The grid's stacks in slot order; clicking one drags it onto the other grid's first empty slot.</summary>
    private static void DrawGrid(InventoryGrid grid, InventoryGrid other, float x, string title)
    {
        // The window is drawn with Unity's immediate-mode GUI as a title plus one button per
        // stack, where the game's InventoryGui lays out slot elements and moves stacks by dragging
        // them.
        GUI.Label(new Rect(x, 10f, 210f, 20f), title);
        float y = 10f;
        foreach (ItemDrop.ItemData item in grid.m_inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToArray())
        {
            if (!GUI.Button(new Rect(x, y += 22f, 210f, 20f), Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack) || other.m_inventory == null) continue;
            Vector2i slot = other.m_inventory.FindEmptySlot(true);
            if (slot.x >= 0) other.DropItem(grid.m_inventory, item, item.m_stack, slot);
        }
    }
}

public partial class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>
    /// The instance starts empty with English selected and translates only words added through
    /// AddWord, while the game's Localization loads its language tables when first used.
    /// </summary>
    public static Localization instance => s_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                string key = text.Substring(i + 1, end - i - 1);
                sb.Append(key.Length > 0 && m_translations.TryGetValue(key, out string word) ? word : text.Substring(i, end - i));
                i = end;
            }
            else sb.Append(text[i++]);
        }
        return sb.ToString();
    }
}
