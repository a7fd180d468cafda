// Stands in for the game's ZDOMan (plain stand-in, not the real thing): creates, finds and destroys the ZDOs of this process.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;
    private uint m_nextUid = 1U;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    // For the RPC stand-in, while this process plays another peer's part.
    internal static void SetSessionID(long sessionID)
    {
        s_sessionID = sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++));
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None)
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }
}
