// Stand-in for Valheim: PrivateArea, a ward with a radius that its creator switches on and that permits listed players.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public GameObject m_enabledEffect;
    public CircleProjector m_areaMarker;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_allAreas.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);
    }

    private void SetEnabled(bool enabled)
    {
        // The stub writes the flag straight into the ZDO wherever it runs, while the game asks the
        // ward's owner to make the change through an RPC.
        m_nview.GetZDO().Set("enabled", enabled);
        if (m_enabledEffect != null)
        {
            m_enabledEffect.SetActive(enabled);
        }
    }

    private bool IsPermitted(long playerID)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        int n = m_nview.GetZDO().GetInt("permitted", 0);
        for (int i = 0; i < n; i++)
        {
            if (m_nview.GetZDO().GetLong("pu_id" + i, 0L) == playerID)
            {
                return true;
            }
        }
        return false;
    }

    private void AddPermitted(long playerID)
    {
        int n = m_nview.GetZDO().GetInt("permitted", 0);
        m_nview.GetZDO().Set("pu_id" + n, playerID);
        m_nview.GetZDO().Set("permitted", n + 1);
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || player == null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (m_piece != null && m_piece.GetCreator() == player.GetPlayerID())
        {
            SetEnabled(!IsEnabled());
        }
        else if (!IsEnabled() && !IsPermitted(player.GetPlayerID()))
        {
            // The stub only ever adds a player who is not yet listed, while in the game this use
            // toggles the entry, so a listed player is taken off the list again.
            AddPermitted(player.GetPlayerID());
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        string text = m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
