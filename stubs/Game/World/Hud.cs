// Stands in for the game's Hud and EnemyHud (plain stand-ins, not the real thing): the HUD root object, which each frame takes the
// local player's status effects as the icons it shows, and the list of nearby characters whose health bars would show (nothing drawn).
using System.Collections.Generic;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public GameObject m_pieceSelectionWindow;
    public List<StatusEffect> m_shownStatusEffects = new List<StatusEffect>();
    public float m_staminaBarFlashTime;

    public void Awake()
    {
        instance = this;
        m_rootObject = gameObject;
        m_pieceSelectionWindow = new GameObject("PieceSelection");
        m_pieceSelectionWindow.transform.SetParent(transform, false);
        m_pieceSelectionWindow.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        UpdateStatusEffects(new List<StatusEffect>(player.GetSEMan().GetStatusEffects()));
    }

    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        m_shownStatusEffects.Clear();
        m_shownStatusEffects.AddRange(statusEffects);
    }

    public void StaminaBarEmptyFlash()
    {
        // This stub only records the time; no stamina bar flashes, unlike the game's HUD.
        m_staminaBarFlashTime = Time.time;
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public float m_maxShowDistance = 10f;
    public List<Character> m_shownCharacters = new List<Character>();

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

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        m_shownCharacters.Clear();
        if (player == null)
        {
            return;
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != player && TestShow(c, true))
            {
                m_shownCharacters.Add(c);
            }
        }
    }

    public bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        return c != null && !c.IsDead() && isVisible && player != null && Vector3.Distance(player.transform.position, c.transform.position) <= m_maxShowDistance;
    }

    public void RemoveCharacterHud(Character character)
    {
        m_shownCharacters.Remove(character);
    }
}
