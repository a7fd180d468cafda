// Stand-in for the game's Ragdoll (the body left when a character dies); a plain stand-in, not the real thing.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public Renderer m_mainModel;
    public ZNetView m_nview;
    public float m_time;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_mainModel == null)
        {
            m_mainModel = GetComponentInChildren<SkinnedMeshRenderer>();
        }
    }

    public void Update()
    {
        m_time += Time.deltaTime;
        if (m_ttl > 0f && m_time > m_ttl)
        {
            Object.Destroy(gameObject);
        }
    }
}
