// Stand-in for Valheim: CraftingStation, a workbench or cauldron that recipes name and that shows when in use.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public bool m_craftRequireFire = true;
    public GameObject m_inUseObject;

    private float m_useTimer = 10f;

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    private void Update()
    {
        m_useTimer += Time.deltaTime;
        if (m_inUseObject != null)
        {
            m_inUseObject.SetActive(InUse());
        }
    }

    /// <summary>
    /// Always 1 in this stub, unlike the game, which adds the station's attached extensions to its
    /// level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true)
    {
        return 1;
    }

    public void PokeInUse()
    {
        m_useTimer = 0f;
    }

    public bool InUse()
    {
        return m_useTimer < 1f;
    }

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        PokeInUse();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
