// Stand-in for Valheim: Vagon, a cart with a container that a character hitches to its attach point and tows.
using System.Collections.Generic;
using UnityEngine;

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();

    public string m_name = "Wagon";
    public Transform m_attachPoint;
    public float m_detachDistance = 2f;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public Container m_container;

    private ZNetView m_nview;
    private GameObject m_attachedObject;

    private void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    private void FixedUpdate()
    {
        if (m_attachedObject == null)
        {
            m_attachedObject = null;
            return;
        }
        Vector3 target = m_attachedObject.transform.position + m_attachOffset;
        Vector3 point = m_attachPoint != null ? m_attachPoint.position : transform.position;
        if (Vector3.Distance(target, point) > m_detachDistance)
        {
            Detach();
            return;
        }
        // The cart is moved straight by the offset each physics step in this stub, while Valheim's
        // Vagon tows it through a physics joint.
        transform.position += target - point;
    }

    public bool IsAttached()
    {
        return m_attachedObject != null;
    }

    public bool IsAttached(Character character)
    {
        return character != null && m_attachedObject == character.gameObject;
    }

    public bool InUse()
    {
        return (m_container != null && m_container.IsInUse()) || IsAttached();
    }

    private bool CanAttach(GameObject go)
    {
        if (go == null || transform.up.y < 0.1f || InUse())
        {
            return false;
        }
        Vector3 point = m_attachPoint != null ? m_attachPoint.position : transform.position;
        return Vector3.Distance(go.transform.position + m_attachOffset, point) < m_detachDistance;
    }

    private void AttachTo(GameObject go)
    {
        Detach();
        m_attachedObject = go;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }
    }

    private void Detach()
    {
        m_attachedObject = null;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null)
        {
            return false;
        }
        if (m_attachedObject == character.gameObject)
        {
            Detach();
            return true;
        }
        if (!CanAttach(character.gameObject))
        {
            return false;
        }
        AttachTo(character.gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cart_attach";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
