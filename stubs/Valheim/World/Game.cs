// Stand-in for Valheim: Game (the running world), EnvMan (the day clock from network time), Menu, ZInput, ZLog, Localization.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ZLog.Log("Game started.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;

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

    private double Seconds()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    }

    // 0 is midnight, 0.25 sunrise, 0.5 noon, 0.75 sunset.
    public float GetDayFraction()
    {
        return (float)(Seconds() % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (instance == null)
        {
            return false;
        }
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    // The stand-in has no weather: it is never wet.
    public static bool IsWet()
    {
        return false;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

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

    // Escape first closes an open text box or inventory; otherwise it opens the pause menu or closes it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape, false))
        {
            return;
        }
        if (TextInput.IsVisible())
        {
            TextInput.instance.Hide();
        }
        else if (InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }
        else
        {
            m_visible = !m_visible;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }
}

public static class ZLog
{
    public static void Log(object o)
    {
        System.Console.WriteLine(o);
    }
}

public class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    public static Localization instance
    {
        get
        {
            // The lazily made instance starts with no words, so every token stays untranslated
            // until AddWord fills it, while Valheim's Localization loads its translation files.
            if (s_instance == null)
            {
                s_instance = new Localization();
            }
            return s_instance;
        }
    }

    public void AddWord(string key, string value)
    {
        m_translations[key.StartsWith("$") ? key.Substring(1) : key] = value;
    }

    // Known $tokens become their words; unknown ones stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}
