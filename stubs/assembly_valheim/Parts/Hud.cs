// Stand-in for the game's HUD parts that the Hud part reads (hotkey bar, Eitr bar, key hints, messages, damage texts) and the player's hotbar keys, mouse look (turning the camera), vitals and foods.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud
{
    public GameObject m_healthPanel;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public GuiBar m_eitrBarFast;
    public GuiBar m_eitrBarSlow;
    public TMP_Text m_eitrText;
    public TMP_Text m_healthText;
    public TMP_Text m_staminaText;
    public RectTransform m_statusEffectListRoot;
    private bool m_pieceSelectionVisible;
    private bool m_radialVisible;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance != null && instance.m_radialVisible;

    /// <summary>The HUD prefab's parts: vitals panels, the Eitr bar, the status list and the hotkey bar; with the key hints and messages beside them.</summary>
    private void Start()
    {
        m_healthPanel = Panel("HealthPanel", transform).gameObject;
        m_healthText = Label("HealthText", m_healthPanel.transform);
        m_staminaBar2Root = Panel("StaminaBar2", transform);
        m_staminaText = Label("StaminaText", m_staminaBar2Root);
        m_statusEffectListRoot = Panel("StatusEffects", transform);
        m_eitrBarRoot = Panel("EitrBar", transform);
        m_eitrBarSlow = GuiBar.Create("bar_slow", m_eitrBarRoot);
        m_eitrBarFast = GuiBar.Create("bar_fast", m_eitrBarRoot);
        m_eitrText = Label("EitrText", m_eitrBarRoot);

        var bar = Panel("HotKeyBar", transform);
        bar.gameObject.SetActive(false);
        bar.gameObject.AddComponent<HotkeyBar>().m_elementPrefab = HotkeyBar.ElementPrefab();
        bar.gameObject.SetActive(true);
        Panel("KeyHints", transform).gameObject.AddComponent<KeyHints>();
        Panel("MessageHud", transform).gameObject.AddComponent<MessageHud>();
    }

    /// <summary>The vitals' numbers, the local player's values each frame.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
        m_staminaText.text = Mathf.CeilToInt(player.GetStamina()).ToString();
        UpdateEitr(player, Time.deltaTime);
    }

    internal static RectTransform Panel(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    internal static TMP_Text Label(string name, Transform parent)
    {
        var text = Panel(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = "";
        return text;
    }
}

/// <summary>A bar whose fill image is m_bar, m_width wide at full value.</summary>
public partial class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    private float m_width = 100f;
    private float m_value = 1f;

    internal static GuiBar Create(string name, Transform parent)
    {
        var root = Hud.Panel(name, parent);
        var bar = root.gameObject.AddComponent<GuiBar>();
        bar.m_bar = Hud.Panel("bar", root);
        bar.m_bar.gameObject.AddComponent<Image>();
        return bar;
    }

    public void SetWidth(float width)
    {
        m_width = width;
        SetValue(m_value);
    }

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
    }

    public void SetColor(Color color) => m_bar.GetComponent<Image>().color = color;
}

/// <summary>The hotbar: one element per hotbar key, cloned from m_elementPrefab.</summary>
public partial class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;

    /// <summary>The element: icon, key binding, amount and the equipped/durability/queued/selected marks, on a button.</summary>
    internal static GameObject ElementPrefab()
    {
        var element = Hud.Panel("HotkeyElement", null).gameObject;
        element.SetActive(false);
        var icon = Hud.Panel("icon", element.transform).gameObject.AddComponent<Image>();
        Hud.Label("binding", element.transform);
        Hud.Label("amount", element.transform);
        foreach (var mark in new[] { "equiped", "durability", "queued", "selected" })
            Hud.Panel(mark, element.transform).gameObject.SetActive(false);
        element.AddComponent<Button>().targetGraphic = icon;
        return element;
    }

    private void Awake()
    {
        for (int i = 0; i < 8; i++)
        {
            var element = Instantiate(m_elementPrefab, transform);
            element.transform.localPosition = new Vector3(i * m_elementSpace, 0f, 0f);
            element.transform.Find("binding").GetComponent<TMP_Text>().text = (i + 1).ToString();
            element.SetActive(true);
        }
    }

    private void OnEnable() { }
}

/// <summary>Key hints at the bottom of the screen; the combat hints show while the player holds a weapon.</summary>
public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    private GameObject m_combatHints;

    private void Awake()
    {
        instance = this;
        m_combatHints = Hud.Label("CombatHints", transform).gameObject;
        m_combatHints.GetComponent<TMP_Text>().text = "Attack Mouse-1";
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() => UpdateHints();

    private void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
        m_combatHints.SetActive(weapon != null && weapon.m_shared.m_skillType != Skills.SkillType.Unarmed);
    }
}

/// <summary>The message texts of the screen; unlock messages are kept in their list.</summary>
public partial class MessageHud
{
    public static MessageHud instance;
    public int m_maxUnlockMsgSpace = 110;
    private TMP_Text m_messageText;
    private Image m_messageIcon;
    private List<GameObject> m_unlockMessages = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_messageText = Hud.Label("MessageText", transform);
        m_messageIcon = Hud.Panel("MessageIcon", transform).gameObject.AddComponent<Image>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class DamageText
{
    public GameObject m_worldTextBase = WorldText();
    public float m_largeFontSize = 24f;

    private static GameObject WorldText()
    {
        var text = Hud.Label("WorldText", null);
        text.gameObject.SetActive(false);
        return text.gameObject;
    }

    /// <summary>A number in the world at pos, seen from distance; it stays on screen for a moment.</summary>
    private void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        var go = Instantiate(m_worldTextBase, transform);
        go.GetComponent<TMP_Text>().text = text;
        go.SetActive(true);
        Destroy(go, 1.5f);
    }
}

public partial class Player
{
    public partial class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    private readonly List<Food> m_foods = new List<Food>();
    private Vector2 m_mouseLook;
    private float m_eitr;
    private float m_maxEitr;

    public List<Food> GetFoods() => m_foods;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;

    /// <summary>Hotbar keys 1-8 use or equip the item in that slot of the inventory's first row.</summary>
    private void UpdateHotbar()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        for (int i = 0; i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) UseHotbarItem(i + 1);
        SetMouseLook(ZInput.GetMouseDelta());
    }

    private bool TakeInput() => !IsDead() && !Console.IsVisible() && !Menu.IsVisible();

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return;
        if (!item.IsEquipable()) { Debug.Log("[Hotbar] used " + item.m_shared.m_name); UseItem(m_inventory, item, false); return; }
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>The mouse look: a pixel turns the look one degree (up looks up, pitch within 89 degrees), and the camera,
    /// 2 m up and 3 m behind the player, turns with it.</summary>
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_mouseLook = mouseLook;
        if (mouseLook == Vector2.zero) return;
        float yaw = Mathf.Atan2(m_lookDir.x, m_lookDir.z) * Mathf.Rad2Deg + mouseLook.x;
        float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(m_lookDir.y, -1f, 1f)) * Mathf.Rad2Deg - mouseLook.y, -89f, 89f);
        m_lookDir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
        if (GameCamera.instance != null) GameCamera.instance.transform.SetPositionAndRotation(transform.position + Vector3.up * 2f - m_lookDir * 3f, Quaternion.LookRotation(m_lookDir));
    }
}

public partial class ZInput
{
    /// <summary>How far the mouse moved in this frame.</summary>
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool IsGamepadActive() => false;
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetDurabilityPercentage() => GetMaxDurability() > 0f ? m_durability / GetMaxDurability() : 1f;
    }
}

public partial class Inventory
{
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
}

public static partial class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}

/// <summary>The effects played when the inventory opens.</summary>
public partial class InventoryGui
{
    private EffectList m_openInventoryEffects = new EffectList();
}

/// <summary>Windows and camera modes that take the player's input; none of them is opened in this world.</summary>
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class GameCamera
{
    private bool m_freeFly;

    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

public partial class PlayerCustomizaton : MonoBehaviour
{
    private static bool s_barberVisible;

    public static bool IsBarberGuiVisible() => s_barberVisible;
}

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}
