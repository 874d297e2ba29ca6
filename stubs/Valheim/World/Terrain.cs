// Stand-in for Valheim: Heightmap (flat ground, one biome, painted cultivated spots), TerrainOp and TerrainModifier.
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
        if (m_settings.m_paintCleared)
        {
            Heightmap.FindHeightmap(transform.position).PaintCircle(transform.position, m_settings.m_paintRadius, m_settings.m_paintType);
        }
        Object.Destroy(gameObject);
    }
}
