// Stand-in for the game: not the real code, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;
    private InventoryGrid m_containerGrid;
    private bool m_visible;

    private void Awake()
    {
        GameObject grid = new GameObject("ContainerGrid");
        grid.transform.SetParent(transform, false);
        m_containerGrid = grid.AddComponent<InventoryGrid>();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
        UpdateContainer();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    private void Update()
    {
        if (m_visible)
        {
            UpdateContainer();
        }
    }

    private void UpdateContainer()
    {
        if (m_currentContainer == null || m_currentContainer.GetInventory() == null)
        {
            m_currentContainer = null;
            return;
        }
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), Player.m_localPlayer, null);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
    }

    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    public void UpdateInventory(Inventory inv, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inv;
        UpdateGui(player, dragItem);
    }

    // One slot element per grid cell, showing the icon of the item in it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (Element old in m_elements)
            {
                Destroy(old.m_go);
            }
            m_elements.Clear();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    GameObject go = new GameObject("slot " + x + "," + y);
                    go.transform.SetParent(transform, false);
                    m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go, m_icon = go.AddComponent<Image>() });
                }
            }
        }
        // Only the icon is set here; Valheim's grid also shows stack counts, durability and
        // equipped marks.
        foreach (Element element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_icon.enabled = item != null;
            if (item != null)
            {
                element.m_icon.color = Color.white;
                element.m_icon.sprite = item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            }
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    // stand-in control: the texts shown, localized, newest last
    public readonly List<string> Shown = new List<string>();

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        // The type and icon are ignored and the text is only recorded here; Valheim's MessageHud
        // places TopLeft and Center messages differently and shows them on screen.
        Shown.Add(amount > 0 ? text + " x" + amount : text);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public Image m_iconElement;
    }

    public static Minimap instance;

    // stand-in control: the pins on the map
    public readonly List<PinData> Pins = new List<PinData>();

    /// <summary>
    /// The save, isChecked and ownerID arguments are ignored here; in Valheim a pin added with save
    /// set is kept with the map data.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        GameObject icon = new GameObject("pin " + name);
        icon.transform.SetParent(transform, false);
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_iconElement = icon.AddComponent<Image>() };
        Pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin != null && Pins.Remove(pin) && pin.m_iconElement != null)
        {
            Destroy(pin.m_iconElement.gameObject);
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    private Vector3 m_windDir = Vector3.forward;
    private float m_windIntensity;

    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;

    // stand-in control
    public void SetWind(Vector3 dir, float intensity)
    {
        m_windDir = dir.normalized;
        m_windIntensity = Mathf.Clamp01(intensity);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private float m_distance = 4f;
    private float m_minDistance = 1f;
    private float m_maxDistance = 6f;
    private float m_zoomSens = 10f;

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    // Behind the local player's head, m_distance back along the look direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        Vector3 look = player.GetLookDir();
        // No raycast keeps the camera out of terrain or walls here, unlike Valheim's camera, which
        // pulls in when something blocks the view.
        pos = player.transform.position + Vector3.up * 1.8f - look * m_distance;
        float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(look.y, Mathf.Sqrt(look.x * look.x + look.z * look.z)) * Mathf.Rad2Deg;
        rot = Quaternion.Euler(pitch, yaw, 0f);
    }
}

public class Localization
{
    public static Localization instance;
    public static event Action OnLanguageChange;
    private static readonly Dictionary<string, string> s_keys = new Dictionary<string, string> { { "KEY_Use", "E" }, { "KEY_AltPlace", "Left Shift" } };
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_words[key] = text;

    public void SetLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        OnLanguageChange?.Invoke();
    }

    public string Localize(string text)
    {
        return text == null ? "" : Regex.Replace(text, @"\$(\w+)", m =>
            m_words.TryGetValue(m.Groups[1].Value, out string word) || s_keys.TryGetValue(m.Groups[1].Value, out word) ? word : m.Value);
    }
}
