// Stand-in for Valheim: VisEquipment, what a character looks like (model, skin, hair, beard).
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Player m_playerComponent;

    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_hairItem;
    private int m_beardItem;

    /// <summary>
    /// These setters only store the value, whereas Valheim also updates the visible model.
    /// </summary>
    public void SetModel(int index)
    {
        m_modelIndex = index;
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
    }

    public void SetHairItem(int hash)
    {
        m_hairItem = hash;
    }

    public void SetBeardItem(int hash)
    {
        m_beardItem = hash;
    }
}
