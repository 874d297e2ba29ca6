// Stand-in for Valheim: Heightmap (flat ground at y = 0 but where levelled, one biome, painted cultivated spots), TerrainOp and TerrainModifier.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    private struct Paint
    {
        public Vector3 m_center;
        public float m_radius;
        public TerrainModifier.PaintType m_type;
    }

    private static Heightmap s_world;

    // The biome of the whole flat world; the example may change it.
    public Biome m_biome = Biome.Meadows;

    private readonly List<Paint> m_paints = new List<Paint>();

    // Circles of ground levelled to a height (a TerrainOp's level); the last one covering a point wins.
    private readonly List<Vector4> m_levels = new List<Vector4>();

    // The world has one heightmap, made when first asked for.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        if (s_world == null)
        {
            s_world = new GameObject("Heightmap").AddComponent<Heightmap>();
        }
        return s_world;
    }

    public Biome GetBiome(Vector3 point)
    {
        return m_biome;
    }

    public void LevelCircle(Vector3 center, float radius)
    {
        m_levels.Add(new Vector4(center.x, center.y, center.z, radius));
    }

    // The ground's height at a point: 0, or the last levelled circle covering it.
    public float GetHeight(Vector3 worldPos)
    {
        float h = 0f;
        foreach (Vector4 l in m_levels)
        {
            if (Utils.DistanceXZ(new Vector3(l.x, 0f, l.z), worldPos) <= l.w)
            {
                h = l.y;
            }
        }
        return h;
    }

    public void PaintCircle(Vector3 center, float radius, TerrainModifier.PaintType type)
    {
        m_paints.Add(new Paint { m_center = center, m_radius = radius, m_type = type });
    }

    // The last paint covering the point wins; unpainted ground is grass.
    private TerrainModifier.PaintType PaintAt(Vector3 point, out bool painted)
    {
        painted = false;
        TerrainModifier.PaintType type = TerrainModifier.PaintType.Reset;
        foreach (Paint paint in m_paints)
        {
            if (Utils.DistanceXZ(paint.m_center, point) <= paint.m_radius)
            {
                painted = true;
                type = paint.m_type;
            }
        }
        return type;
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        return PaintAt(worldPos, out bool painted) == TerrainModifier.PaintType.Cultivate && painted;
    }

    // r = dirt, g = cultivated, b = paved.
    public Color GetPaintMask(Vector3 worldPos)
    {
        TerrainModifier.PaintType type = PaintAt(worldPos, out bool painted);
        if (!painted || type == TerrainModifier.PaintType.Reset)
        {
            return new Color(0f, 0f, 0f, 0f);
        }
        return new Color(type == TerrainModifier.PaintType.Dirt ? 1f : 0f, type == TerrainModifier.PaintType.Cultivate ? 1f : 0f, type == TerrainModifier.PaintType.Paved ? 1f : 0f, 0f);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
        ClearVegetation
    }
}

public class TerrainOp : MonoBehaviour
{
    [System.Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
    }

    public Settings m_settings = new Settings();

    // Placed in the world, the operation paints the ground under it once and removes itself.
    private void Start()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }
        if (m_settings.m_level)
        {
            Heightmap.FindHeightmap(transform.position).LevelCircle(transform.position, m_settings.m_levelRadius);
        }
        if (m_settings.m_paintCleared)
        {
            Heightmap.FindHeightmap(transform.position).PaintCircle(transform.position, m_settings.m_paintRadius, m_settings.m_paintType);
        }
        Object.Destroy(gameObject);
    }
}
