// Stand-in for Valheim: Ship, a boat that knows the players aboard, and Chair, a seat on it or elsewhere.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ship here only tracks who is aboard through its trigger; it has none of Valheim's floating,
/// sailing or steering.
/// </summary>
public class Ship : MonoBehaviour
{
    public static List<Ship> Instances { get; } = new List<Ship>();

    private static Ship s_currentShip;

    private readonly List<Player> m_players = new List<Player>();

    private void OnEnable()
    {
        if (!Instances.Contains(this))
        {
            Instances.Add(this);
        }
    }

    private void OnDisable()
    {
        Instances.Remove(this);
        if (s_currentShip == this)
        {
            s_currentShip = null;
        }
    }

    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider != null ? collider.GetComponent<Player>() : null;
        if (player == null || m_players.Contains(player))
        {
            return;
        }
        m_players.Add(player);
        if (player == Player.m_localPlayer)
        {
            s_currentShip = this;
        }
    }

    private void OnTriggerExit(Collider collider)
    {
        Player player = collider != null ? collider.GetComponent<Player>() : null;
        if (player == null)
        {
            return;
        }
        m_players.Remove(player);
        if (player == Player.m_localPlayer && s_currentShip == this)
        {
            s_currentShip = null;
        }
    }

    public static Ship GetLocalShip()
    {
        return s_currentShip;
    }

    public bool HasPlayerOnboard()
    {
        m_players.RemoveAll(p => p == null);
        return m_players.Count > 0;
    }
}

/// <summary>
/// Chair here is fields only and cannot be used, unlike Valheim's Chair, which the player interacts
/// with to sit.
/// </summary>
public class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public bool m_inShip;
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
}
