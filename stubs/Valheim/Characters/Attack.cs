// Stand-in for Valheim: Attack, the swing settings of a weapon (its animation and combo).
using System;

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public int m_attackRandomAnimations;
}
