// Stand-in for Valheim: Switch, a use point that calls its owner's callbacks (a smelter's ore and fuel inputs).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Holding the use key never repeats the use in this stub, while Valheim's Switch can
        // repeat it at a set interval while held.
        if (hold || m_onUse == null)
        {
            return false;
        }
        return m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_onUse != null && m_onUse(this, user, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_onHover != null ? m_onHover() : m_hoverText;
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
