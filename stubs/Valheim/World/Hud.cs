// Stand-in for Valheim: the game's screens as data (MessageHud, Hud, Minimap pins, InventoryGui, TextInput, StoreGui); messages print to the terminal.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    // Stand-in only: the last message shown, for the example to read.
    public string LastMessage = "";
    public MessageType LastType;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Messages go out at once here, each replacing LastMessage, and the icon is ignored; the
        // game queues top-left messages and shows them in turn.
        text = Localization.instance.Localize(text);
        if (amount > 1)
        {
            text = text + " x" + amount;
        }
        LastMessage = text;
        LastType = type;
        System.Console.WriteLine((type == MessageType.Center ? "[centre] " : "[top left] ") + text);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public Text m_hoverName;
    public Image m_crosshair;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;

    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        // save, isChecked and ownerID are ignored in this stub, and no icon or map marker is made;
        // the game keeps them on the pin and draws it.
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    // Stand-in only: the pins on the map, for the example to read.
    public List<PinData> GetPins()
    {
        return m_pins;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    // As the game does: walking more than 4 m from the open chest closes it (Escape is the Menu's).
    private void Update()
    {
        if (m_visible && m_currentContainer != null && Player.m_localPlayer != null
            && Vector3.Distance(m_currentContainer.transform.position, Player.m_localPlayer.transform.position) > 4f)
        {
            Hide();
        }
    }

    public void Show(Container container, int activeGroup = 1)
    {
        // Nothing opens here and activeGroup is ignored; only the flag read by IsVisible and the
        // container are set.
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_queuedSign;
    private string m_topic = "";
    private int m_charLimit;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
        System.Console.WriteLine("[text input] " + Localization.instance.Localize(topic) + ": " + (sign.GetText() ?? ""));
    }

    // Stand-in only: types the text into the open box and confirms it, as the player would.
    public void Submit(string text)
    {
        if (!m_visible || m_queuedSign == null)
        {
            return;
        }
        if (m_charLimit > 0 && text.Length > m_charLimit)
        {
            text = text.Substring(0, m_charLimit);
        }
        TextReceiver sign = m_queuedSign;
        Hide();
        sign.SetText(text);
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        // m_visible is never set in this stub, so this is always false, while the game's is true
        // while a trader's store is open.
        return instance != null && instance.m_visible;
    }
}
