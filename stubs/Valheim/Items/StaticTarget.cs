// Stand-in for Valheim: StaticTarget, a non-creature thing monsters may attack (pieces derive from it).
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;

    public virtual bool IsPriorityTarget()
    {
        return m_primaryTarget;
    }
}
