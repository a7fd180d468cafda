// Stand-in for the game's EffectList (a list of effect prefabs spawned together); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns a copy of each enabled prefab (matching the variant, or all when variant is -1) at the point.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerID = default(ZDOID))
    {
        List<GameObject> created = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return created.ToArray();
        }
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)
            {
                continue;
            }
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform))
            {
                Transform child = parent.Find(effect.m_childTransform);
                if (child != null)
                {
                    parent = child;
                }
            }
            Quaternion rotation = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            GameObject instance = Object.Instantiate(effect.m_prefab, basePos, rotation);
            if (effect.m_scale)
            {
                instance.transform.localScale = effect.m_prefab.transform.localScale * scale;
            }
            if (effect.m_attach && parent != null)
            {
                instance.transform.SetParent(parent, true);
            }
            created.Add(instance);
        }
        return created.ToArray();
    }
}
