// Stand-in for Valheim: Player, the local player: identity, messages, teleporting, hover and piece placement.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    private long m_playerID;
    private string m_playerName = "";
    private bool m_godMode;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private GameObject m_placementGhost;
    private GameObject m_hovering;
    private Transform m_attachPoint;
    private Ship m_standingOnShip;
    private Skills m_skills;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    private void Update()
    {
        m_standingOnShip = ShipUnder();
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += Time.deltaTime;
        if (m_teleportTimer >= 2f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_teleporting = false;
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // distantTeleport is ignored here: the move always lands after a fixed 2 seconds in
        // Update, whereas Valheim waits for the destination area to load on a distant teleport.
        if (IsTeleporting())
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public override bool IsAttached()
    {
        return m_attachPoint != null;
    }

    public Transform GetAttachPoint()
    {
        return m_attachPoint;
    }

    public Ship GetStandingOnShip()
    {
        return m_standingOnShip;
    }

    // The ship whose hull is the ground under the player's feet: within its solid collider's
    // outline, at most a little above its deck.
    private Ship ShipUnder()
    {
        Vector3 feet = transform.position;
        foreach (Ship ship in Ship.Instances)
        {
            foreach (Collider c in ship.GetComponentsInChildren<Collider>())
            {
                Bounds b = c.bounds;
                if (!c.isTrigger && feet.x >= b.min.x && feet.x <= b.max.x && feet.z >= b.min.z && feet.z <= b.max.z
                    && feet.y >= b.min.y - 0.1f && feet.y <= b.max.y + 0.3f)
                {
                    return ship;
                }
            }
        }
        return null;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public void SetHoverObject(GameObject go)
    {
        m_hovering = go;
    }

    public bool InPlaceMode()
    {
        return m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    }

    public bool PlaceAt(Piece prefab, Vector3 pos)
    {
        m_placementGhost = new GameObject(prefab.gameObject.name + "_ghost");
        m_placementGhost.transform.position = pos;
        m_placementGhost.transform.rotation = transform.rotation;
        bool placed = TryPlacePiece(prefab);
        Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null)
        {
            return false;
        }
        // Places the piece with no check of placement validity or build requirements and consumes
        // no materials, unlike Valheim's TryPlacePiece.
        GameObject placed = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        Piece p = placed.GetComponent<Piece>();
        if (p != null)
        {
            p.SetCreator(GetPlayerID());
        }
        return true;
    }

    public bool IsKnownMaterial(string name)
    {
        if (m_knownMaterial.Contains(name))
        {
            return true;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_shared.m_name == name)
            {
                m_knownMaterial.Add(name);
                return true;
            }
        }
        return false;
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null)
        {
            m_skills.RaiseSkill(skill, value);
        }
    }

    public override float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    }
}
