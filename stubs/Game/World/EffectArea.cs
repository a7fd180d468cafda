// Stands in for the game's EffectArea (a fire/heat/... zone given by the object's collider; plain stand-in, not the real thing).
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    public void Awake()
    {
        s_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || (area.m_type & type) == 0)
            {
                continue;
            }
            Collider collider = area.GetComponent<Collider>();
            if (collider == null || !collider.enabled)
            {
                continue;
            }
            // Only the collider's world bounding box, grown by radius on each side, is tested, not
            // its shape, so a point in a box corner outside a sphere collider still counts, unlike
            // the game's overlap test.
            Bounds bounds = collider.bounds;
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            if (p.x >= min.x - radius && p.x <= max.x + radius && p.y >= min.y - radius && p.y <= max.y + radius && p.z >= min.z - radius && p.z <= max.z + radius)
            {
                return area;
            }
        }
        return null;
    }
}
