// Stand-in for Valheim: PlayerController and Talker, parts of the player prefab (input and voice).
using UnityEngine;

public class PlayerController : MonoBehaviour
{
}

public class Talker : MonoBehaviour
{
}
