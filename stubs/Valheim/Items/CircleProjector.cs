// Stand-in for Valheim: CircleProjector, the ring of markers drawn around an area (a data holder, nothing is drawn).
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
}
