// Stand-in for Valheim: Bed, a claimable bed whose owner is kept in its ZDO, with a spawn point.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    }

    public bool IsMine()
    {
        return Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    }

    public Vector3 GetSpawnPoint()
    {
        return m_spawnPoint != null ? m_spawnPoint.position : transform.position;
    }

    private void RPC_SetOwner(long sender, long uid, string name)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string owner = GetOwnerName();
        string text;
        if (owner.Length == 0)
        {
            text = "$piece_bed_unclaimed\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_claim";
        }
        else
        {
            text = owner + "'s $piece_bed";
            if (IsMine())
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep";
            }
        }
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return "$piece_bed";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        Player player = human as Player;
        if (player == null)
        {
            return false;
        }
        if (GetOwner() == 0L)
        {
            m_nview.InvokeRPC("SetOwner", player.GetPlayerID(), player.GetPlayerName());
            return true;
        }
        // Using one's own claimed bed does nothing more here, whereas in Valheim it sets the spawn
        // point and can start sleep.
        if (!IsMine())
        {
            human.Message(MessageHud.MessageType.Center, "$msg_notyourbed");
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
