// Stands in for the game's ZNetView (plain stand-in, not the real thing): ties a GameObject to its ZDO and carries the object's RPCs;
// in this single process an RPC to any peer reaches the handlers registered on this object.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public bool m_syncInitialScale;

    // Set while the menu makes its character preview: such an object gets no ZDO and drops its ZNetView.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        // A menu preview keeps no network object at all.
        if (m_forceDisableInit)
        {
            Destroy(this);
            return;
        }
        if (ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        if (m_syncInitialScale)
        {
            m_zdo.Set("scale", transform.localScale);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid())
        {
            m_zdo.Set("scale", scale);
        }
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid())
        {
            InvokeRPC(m_zdo.GetOwner(), method, parameters);
        }
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        Deliver(ZDOMan.GetSessionID(), method, parameters);
    }

    internal void Deliver(long sender, string method, object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method.GetStableHashCode(), out Delegate handler))
        {
            RpcDelivery.Invoke(handler, method, sender, parameters);
        }
    }
}
