// Stand-in for the game's DamageText (floating numbers over hit or healed characters); a plain stand-in, not the real thing: it keeps the shown texts, draws nothing.
using System.Collections.Generic;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus
    }

    public class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public string m_text;
        public float m_timer;
    }

    public static DamageText instance;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();
    public float m_textDuration = 1.5f;

    public virtual void Awake()
    {
        instance = this;
    }

    public void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            m_worldTexts[i].m_timer += Time.deltaTime;
            if (m_worldTexts[i].m_timer > m_textDuration)
            {
                m_worldTexts.RemoveAt(i);
            }
        }
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType textType = TextType.Normal;
        switch (type)
        {
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant:
                textType = TextType.Resistant;
                break;
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak:
            case HitData.DamageModifier.SlightlyWeak:
                textType = TextType.Weak;
                break;
            case HitData.DamageModifier.Immune:
                textType = TextType.Immune;
                break;
        }
        ShowText(textType, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        string text = type == TextType.Heal ? "+" + dmg.ToString("0.#") : dmg.ToString("0.#");
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = text });
    }
}
