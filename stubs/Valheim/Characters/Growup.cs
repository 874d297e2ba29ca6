// Stand-in for Valheim: Growup, a young animal that becomes its grown prefab.
using UnityEngine;

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
}
