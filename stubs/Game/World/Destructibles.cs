// Stands in for the game's damageable world objects WearNTear (building part), Destructible, TreeBase, MineRock and MineRock5
// (plain stand-ins, not the real thing): a hit is sent to the object's owner as an RPC, which takes the hit's total damage off the
// health kept in the ZDO (per hit area for rocks) and removes what reaches zero; a broken MineRock5 area drops from the rock's drop table.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : HealthInZdo
{
    public WearNTear()
    {
        m_health = 100f;
    }
}

public class Destructible : HealthInZdo
{
}

// Stand-in only, with no counterpart in the game: the damage path WearNTear and Destructible share here.
public abstract class HealthInZdo : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public ZNetView m_nview;

    private static readonly int s_health = "health".GetStableHashCode();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(s_health, m_health) - hit.GetTotalDamage();
        zdo.Set(s_health, health);
        if (health <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public class TreeBase : MonoBehaviour
{
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public GameObject m_areaRoot;
    public ZNetView m_nview;

    private Collider[] m_hitAreas;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = (m_areaRoot != null ? m_areaRoot : gameObject).GetComponentsInChildren<Collider>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData, int>("Hit", RPC_Hit);
        }
    }

    public int GetAreaIndex(Collider area)
    {
        return System.Array.IndexOf(m_hitAreas, area);
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_hitCollider == null)
        {
            return;
        }
        int index = GetAreaIndex(hit.m_hitCollider);
        if (index >= 0)
        {
            m_nview.InvokeRPC("Hit", hit, index);
        }
    }

    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length || m_hitAreas[hitAreaIndex] == null)
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        string key = "Health" + hitAreaIndex;
        float health = zdo.GetFloat(key, m_health) - hit.GetTotalDamage();
        zdo.Set(key, health);
        if (health > 0f)
        {
            return;
        }
        m_hitAreas[hitAreaIndex].gameObject.SetActive(false);
        m_hitAreas[hitAreaIndex] = null;
        foreach (Collider area in m_hitAreas)
        {
            if (area != null)
            {
                return;
            }
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;

    private List<HitArea> m_hitAreas;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
        }
    }

    public void SetupColliders()
    {
        if (m_hitAreas != null)
        {
            return;
        }
        m_hitAreas = new List<HitArea>();
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        }
    }

    public int GetAreaIndex(Collider area)
    {
        SetupColliders();
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            if (m_hitAreas[i].m_collider == area)
            {
                return i;
            }
        }
        return -1;
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_hitCollider == null)
        {
            return;
        }
        int index = GetAreaIndex(hit.m_hitCollider);
        if (index >= 0)
        {
            m_nview.InvokeRPC("RPC_Damage", hit, index);
        }
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        SetupColliders();
        if (!m_nview.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count)
        {
            return;
        }
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f)
        {
            return;
        }
        // Area health is kept only in memory here, so it is lost on reload and not shared with
        // other peers; the game's MineRock5 stores each area's health in the ZDO.
        area.m_health -= hit.GetTotalDamage();
        if (area.m_health > 0f)
        {
            return;
        }
        // A broken area drops its share of the rock's drop table where it stood.
        foreach (GameObject drop in m_dropItems.GetDropList())
        {
            Object.Instantiate(drop, area.m_collider.bounds.center, Quaternion.identity);
        }
        area.m_collider.gameObject.SetActive(false);
        foreach (HitArea other in m_hitAreas)
        {
            if (other.m_health > 0f)
            {
                return;
            }
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
