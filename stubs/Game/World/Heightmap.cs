// Stands in for the game's Heightmap terrain tile (plain stand-in, not the real thing): a flat square at the tile's height; its Biome names the game's biomes.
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

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;

    public void Awake()
    {
        s_heightmaps.Add(this);
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap != null && heightmap.IsPointInside(point))
            {
                return heightmap;
            }
        }
        return null;
    }

    public bool GetHeight(Vector3 worldPos, out float height)
    {
        // This stub gives the tile's own y for every point, even outside the tile (where it
        // returns false), while the game samples heights across its tile.
        height = transform.position.y;
        return IsPointInside(worldPos);
    }

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return point.x >= center.x - half && point.x <= center.x + half && point.z >= center.z - half && point.z <= center.z + half;
    }
}
