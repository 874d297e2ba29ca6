// Stand-in for Valheim: Container, a chest whose Inventory is kept in its ZDO's "items".
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public GameObject m_destroyedLootPrefab;

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;
    private byte[] m_lastData;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set("addedDefaultItems", true);
        }
        Load();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            CheckForChanges();
        }
        if (m_inUse && !InventoryGui.IsVisible())
        {
            SetInUse(false);
        }
    }

    private void CheckForChanges()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (data != null && (m_lastData == null || !data.SequenceEqual(m_lastData)))
        {
            Load();
        }
    }

    private void AddDefaultItems()
    {
        if (m_defaultItems == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
        {
            m_inventory.AddItem(item);
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_open != null)
        {
            m_open.SetActive(inUse);
        }
        if (m_closed != null)
        {
            m_closed.SetActive(!inUse);
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
    }

    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private)
        {
            return true;
        }
        return m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name;
        if (m_inventory != null && m_inventory.NrOfItems() == 0)
        {
            text += " ( $piece_container_empty )";
        }
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        Player player = character as Player;
        long playerID = player != null ? player.GetPlayerID() : 0L;
        // m_checkGuardStone is never read in this stub, whereas Valheim also refuses to open a
        // chest inside a ward that the player has no access to.
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        if (m_inUse || (playerID != 0L && !CheckAccess(playerID)))
        {
            m_nview.InvokeRPC(uid, "OpenRespons", false);
            return;
        }
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        if (InventoryGui.instance != null)
        {
            SetInUse(true);
            InventoryGui.instance.Show(this);
        }
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        Save();
    }

    private void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
        ZPackage pkg;
        if (data != null && data.Length > 0)
        {
            pkg = new ZPackage(data);
        }
        else
        {
            string text = zdo.GetString(ZDOVars.s_items, "");
            if (text.Length == 0)
            {
                m_lastData = data;
                return;
            }
            pkg = new ZPackage(text);
        }
        m_lastData = data;
        m_loading = true;
        m_inventory.Load(pkg);
        m_loading = false;
    }
}
