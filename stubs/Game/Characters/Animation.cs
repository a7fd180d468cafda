// Stand-ins for the game's ZSyncAnimation (animator parameters shared over the network) and CharacterAnimEvent (animation events and speed); plain stand-ins, not the real things.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;
    public ZNetView m_nview;
    public Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    public List<string> m_triggers = new List<string>();

    public static int GetHash(string name)
    {
        return Animator.StringToHash(name);
    }

    public virtual void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_nview = GetComponent<ZNetView>();
    }

    public void SetTrigger(string name)
    {
        // Only the local Animator is set and the value recorded; the game's ZSyncAnimation also
        // writes these values to the network object so that other peers follow.
        m_triggers.Add(name);
        if (m_animator != null)
        {
            m_animator.SetTrigger(name);
        }
    }

    public void SetBool(int hash, bool value)
    {
        m_bools[hash] = value;
        if (m_animator != null)
        {
            m_animator.SetBool(hash, value);
        }
    }

    public void SetBool(string name, bool value)
    {
        SetBool(GetHash(name), value);
    }

    public void SetFloat(string name, float value)
    {
        if (m_animator != null)
        {
            m_animator.SetFloat(name, value);
        }
    }

    public void SetSpeed(float speed)
    {
        if (m_animator != null)
        {
            m_animator.speed = speed;
        }
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public float m_pauseTimer;

    public virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_animator == null || m_pauseTimer <= 0f)
        {
            return;
        }
        m_pauseTimer -= fixedDeltaTime;
        if (m_pauseTimer <= 0f)
        {
            m_animator.speed = 1f;
        }
    }

    // Animation event: changes the animation speed for a short while.
    public void Speed(float speedScale)
    {
        if (m_animator == null)
        {
            return;
        }
        m_animator.speed = speedScale;
        m_pauseTimer = 1f;
    }
}
