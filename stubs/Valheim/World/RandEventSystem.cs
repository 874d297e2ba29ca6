// Stand-in for Valheim: RandEventSystem and RandomEvent, one event at a time (a raid) that runs at a place for its duration.
using System.Collections.Generic;
using UnityEngine;

public class RandomEvent
{
    public string m_name = "";
    public float m_duration = 60f;
    public string m_startMessage = "";
    public string m_endMessage = "";
    public Vector3 m_pos = Vector3.zero;
    public float m_time;
    public bool m_active;

    public RandomEvent Clone()
    {
        return (RandomEvent)MemberwiseClone();
    }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    // Known events by name; an unknown name starts a plain event of 60 s.
    public List<RandomEvent> m_events = new List<RandomEvent>();

    private RandomEvent m_randomEvent;
    private RandomEvent m_forcedEvent;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (m_randomEvent == null)
        {
            return;
        }
        m_randomEvent.m_time += Time.deltaTime;
        if (m_randomEvent.m_time >= m_randomEvent.m_duration)
        {
            ResetRandomEvent();
        }
    }

    public RandomEvent GetCurrentRandomEvent()
    {
        return m_randomEvent;
    }

    public RandomEvent GetActiveEvent()
    {
        return m_randomEvent != null && m_randomEvent.m_active ? m_randomEvent : null;
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        // The game's lookup starts nothing for a name it does not know, unlike this stub.
        RandomEvent known = m_events.Find(e => e.m_name == name);
        RandomEvent ev = known != null ? known.Clone() : new RandomEvent { m_name = name };
        ev.m_pos = pos;
        ev.m_time = 0f;
        ev.m_active = true;
        m_randomEvent = ev;
        if (MessageHud.instance != null && !string.IsNullOrEmpty(ev.m_startMessage))
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ev.m_startMessage);
        }
    }

    public void ResetRandomEvent()
    {
        RandomEvent ev = m_randomEvent;
        m_randomEvent = null;
        m_forcedEvent = null;
        if (ev != null && MessageHud.instance != null && !string.IsNullOrEmpty(ev.m_endMessage))
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ev.m_endMessage);
        }
    }
}
