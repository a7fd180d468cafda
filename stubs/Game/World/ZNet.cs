// Stands in for the game's ZNet (plain stand-in, not the real thing): the session of this process, which is the server (a local
// host: server and admin); other peers are entries added to its peer list.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer = true;

    public SyncedList m_adminList = new SyncedList();

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime;
    private ZDOID m_characterID = ZDOID.None;

    public ZDOID LocalPlayerCharacterID
    {
        get { return m_characterID; }
    }

    public void Awake()
    {
        instance = this;
        new ZRoutedRpc(m_isServer);
        new ZDOMan(NewUID());
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
    }

    /// <summary>
    /// Only the server counts here, so the admin list is never consulted; in the game, a client
    /// whose id is on the admin list also counts.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost()
    {
        return IsServer();
    }

    public bool ListContainsId(SyncedList list, string id)
    {
        return list != null && list.Contains(id);
    }

    public List<ZNetPeer> GetPeers()
    {
        return new List<ZNetPeer>(m_peers);
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    private static long NewUID()
    {
        var random = new System.Random();
        return 1L + random.Next(int.MaxValue - 1);
    }
}
