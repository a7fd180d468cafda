// Stands in for the game's ZoneSystem (plain stand-in, not the real thing): flat ground at y = 0 unless a Heightmap covers the point,
// one sea level, and the world's global keys (a real set).
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public float GetGroundHeight(Vector3 p)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        return heightmap != null && heightmap.GetHeight(p, out float height) ? height : 0f;
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name.ToLowerInvariant());
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }
}
