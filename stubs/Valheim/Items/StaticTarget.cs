// Stand-in for Valheim: StaticTarget, a non-creature thing monsters may attack (pieces derive from it).
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}
