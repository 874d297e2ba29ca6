// Stand-in for Valheim: Procreation, the breeding settings of a tameable animal.
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public GameObject m_offspring;
}
