// Stands in for the game's ZNetPeer, its connection types ZRpc, ISocket and ZSocket2, and SyncedList (plain stand-ins, not the real thing):
// another peer of the session, known by id, player name, character and host name.
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public ZRpc m_rpc;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady()
    {
        return m_uid != 0L;
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket()
    {
        return m_socket;
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket2 : ISocket
{
    private readonly string m_hostName;

    public ZSocket2(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName()
    {
        return m_hostName;
    }
}

public class SyncedList
{
    private readonly System.Collections.Generic.List<string> m_list = new System.Collections.Generic.List<string>();

    public bool Contains(string s)
    {
        return m_list.Contains(s);
    }

    public void Add(string s)
    {
        if (!m_list.Contains(s))
        {
            m_list.Add(s);
        }
    }

    public void Remove(string s)
    {
        m_list.Remove(s);
    }
}
