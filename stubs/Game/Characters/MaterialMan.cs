// Stand-in for the game's MaterialMan (per-renderer material property overrides); a plain stand-in, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public class PropertyContainer
    {
        public GameObject m_gameObject;
        public MaterialPropertyBlock m_propertyBlock;
        public Renderer[] m_renderers;

        public PropertyContainer(GameObject go, MaterialPropertyBlock block)
        {
            m_gameObject = go;
            m_propertyBlock = block;
            m_renderers = go.GetComponentsInChildren<Renderer>(true);
        }
    }

    public static MaterialMan instance;
    public Dictionary<int, PropertyContainer> m_containers = new Dictionary<int, PropertyContainer>();
    public MaterialPropertyBlock m_propertyBlock;

    public virtual void Awake()
    {
        instance = this;
        m_propertyBlock = new MaterialPropertyBlock();
    }

    public void RegisterRenderers(GameObject gameObject)
    {
        // This stub only records the renderers; nothing here applies material overrides to them,
        // as the game's MaterialMan does.
        m_containers[gameObject.GetInstanceID()] = new PropertyContainer(gameObject, m_propertyBlock);
    }
}
