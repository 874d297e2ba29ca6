// Stand-in for Valheim: Door, whose open state (-1, 0, 1) is the ZDO "state" int set through the "UseDoor" RPC.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public GameObject m_doorObject;
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        InvokeRepeating("UpdateState", 0f, 0.2f);
    }

    private int GetState()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;
    }

    private void UpdateState()
    {
        if (m_doorObject != null && m_nview != null && m_nview.IsValid())
        {
            // This stub turns the door object by the state times 90 degrees, while the game passes
            // the state to the door's animator.
            m_doorObject.transform.localRotation = Quaternion.Euler(0f, GetState() * 90f, 0f);
        }
    }

    private bool HaveKey(Humanoid character)
    {
        return m_keyItem == null
            || (character != null && character.GetInventory() != null
                && character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (!HaveKey(character))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_door_needkey");
            return true;
        }
        Vector3 dir = (character.transform.position - transform.position).normalized;
        bool forward = Vector3.Dot(transform.forward, dir) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        int state = GetState();
        if (state == 0)
        {
            state = forward ? 1 : -1;
        }
        else if (!m_canNotBeClosed)
        {
            state = 0;
        }
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
        UpdateState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (GetState() != 0 ? "$piece_door_close" : "$piece_door_open");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
