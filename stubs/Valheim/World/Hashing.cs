// Stand-in for Valheim: StringExtensionMethods (a stable string hash) and Utils (prefab names, flat distances).
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same number in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str ?? "")
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        return gameObject == null ? "" : GetPrefabName(gameObject.name);
    }

    // A clone is named "Prefab(Clone)" and copies may get " (1)": both are cut off.
    public static string GetPrefabName(string name)
    {
        if (name == null)
        {
            return "";
        }
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (clone >= 0)
        {
            name = name.Substring(0, clone);
        }
        int copy = name.IndexOf(" (", System.StringComparison.Ordinal);
        if (copy >= 0)
        {
            name = name.Substring(0, copy);
        }
        return name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
