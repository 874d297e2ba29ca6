// Stand-in for Valheim: ItemStand, a stand or hook an item is hung on, its item name kept in the ZDO.
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public string m_name = "";

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool HaveAttachment()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString("item", "") != "";
    }
}
