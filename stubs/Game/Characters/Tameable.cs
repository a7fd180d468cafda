// Stand-in for the game's Tameable (a creature that becomes tame after being fed for a while); a plain stand-in, not the real thing.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public float m_remainingTime = 1800f;
    public Character m_character;
    public BaseAI m_baseAI;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_baseAI = GetComponent<BaseAI>();
        m_remainingTime = m_tamingTime;
    }

    public string GetHoverText()
    {
        if (m_character == null)
        {
            return "";
        }
        if (m_character.IsTamed())
        {
            return m_character.m_name + " ( $hud_tame )";
        }
        int percent = Mathf.RoundToInt((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);
        return m_character.m_name + " ( $hud_tameness " + percent + "% )";
    }

    /// <summary>
    /// Here the remaining time lives only in this field, so it is neither saved nor shared; the
    /// game's Tameable keeps it in the object's ZDO.
    /// </summary>
    public float GetRemainingTime()
    {
        return m_remainingTime;
    }

    public void DecreaseRemainingTime(float time)
    {
        m_remainingTime -= time;
        if (m_remainingTime <= 0f)
        {
            m_remainingTime = 0f;
            Tame();
        }
    }

    public void Tame()
    {
        if (m_baseAI != null)
        {
            m_baseAI.m_tamed = true;
            m_baseAI.SetAlerted(false);
        }
        if (m_baseAI is MonsterAI monster)
        {
            monster.m_targetCreature = null;
        }
    }
}
