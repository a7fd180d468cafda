// Stands in for the game's Game (the running world session; plain stand-in, not the real thing): the player profile, the player
// prefab it spawns and logout.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;
    public bool m_shuttingDown;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public void Logout()
    {
        m_shuttingDown = true;
        if (Player.m_localPlayer != null)
        {
            Object.Destroy(Player.m_localPlayer.gameObject);
        }
    }
}
