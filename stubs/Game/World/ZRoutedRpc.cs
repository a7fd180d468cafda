// Stands in for the game's ZRoutedRpc (plain stand-in, not the real thing): named RPCs between peers; in this single process every
// call reaches the handler registered here, with the calling peer's id as sender; a call for another peer runs as that peer.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public long GetServerPeerID()
    {
        return s_host != null ? s_host.Session : ZDOMan.GetSessionID();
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

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender = ZDOMan.GetSessionID();
        // A call for another peer runs as that peer: a client whose own character is the local player. A call such a peer makes
        // to the server runs as the host again.
        Player peerPlayer = targetPeerID != Everybody && targetPeerID != sender ? PeerPlayer(targetPeerID) : null;
        if (peerPlayer != null)
        {
            RunAs(targetPeerID, false, peerPlayer, peerPlayer.GetZDOID(), () => Deliver(sender, methodName, parameters));
        }
        else if (s_host != null && targetPeerID == s_host.Session)
        {
            Identity host = s_host;
            RunAs(host.Session, host.Server, host.LocalPlayer, host.Character, () => Deliver(sender, methodName, parameters));
        }
        else
        {
            Deliver(sender, methodName, parameters);
        }
    }

    // Who this process is while it plays another peer's part, and who the host was.
    private sealed class Identity
    {
        internal long Session;
        internal bool Server;
        internal Player LocalPlayer;
        internal ZDOID Character;
    }

    private static Identity s_host;

    private static void RunAs(long session, bool server, Player localPlayer, ZDOID character, Action action)
    {
        var current = new Identity
        {
            Session = ZDOMan.GetSessionID(),
            Server = ZNet.m_isServer,
            LocalPlayer = Player.m_localPlayer,
            Character = ZNet.instance != null ? ZNet.instance.LocalPlayerCharacterID : ZDOID.None
        };
        Identity host = s_host;
        s_host = host ?? current;
        if (session == s_host.Session)
        {
            s_host = null;
        }
        Become(session, server, localPlayer, character);
        try
        {
            action();
        }
        finally
        {
            Become(current.Session, current.Server, current.LocalPlayer, current.Character);
            s_host = host;
        }
    }

    private static void Become(long session, bool server, Player localPlayer, ZDOID character)
    {
        ZDOMan.SetSessionID(session);
        ZNet.m_isServer = server;
        Player.m_localPlayer = localPlayer;
        ZNet.instance?.SetCharacterID(character);
    }

    private static Player PeerPlayer(long peerID)
    {
        ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(peerID) : null;
        if (peer == null)
        {
            return null;
        }
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player != null && player.GetZDOID() == peer.m_characterID)
            {
                return player;
            }
        }
        return null;
    }

    internal void Deliver(long sender, string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate handler))
        {
            RpcDelivery.Invoke(handler, methodName, sender, parameters);
        }
    }
}
