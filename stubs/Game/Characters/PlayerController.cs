// Stand-in for the game's PlayerController (turns local input into Player controls); a plain stand-in, not the real thing.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public Player m_character;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    // A click reaches the player at its frame's fixed step; a frame that runs none keeps it for the next one.
    private bool m_attack, m_secondary;
    private int m_fixedFrame = -1;

    public void Update()
    {
        if (m_fixedFrame != Time.frameCount)
        {
            m_attack |= Input.GetMouseButtonDown(0);
            m_secondary |= Input.GetMouseButtonDown(2);
        }
    }

    public void FixedUpdate()
    {
        m_fixedFrame = Time.frameCount;
        if (m_character == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        bool attack = m_attack || Input.GetMouseButtonDown(0), secondary = m_secondary || Input.GetMouseButtonDown(2);
        m_attack = m_secondary = false;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.UpArrow)) move += Vector3.forward;
        if (Input.GetKey(KeyCode.DownArrow)) move -= Vector3.forward;
        if (Input.GetKey(KeyCode.LeftArrow)) move -= Vector3.right;
        if (Input.GetKey(KeyCode.RightArrow)) move += Vector3.right;
        move = m_character.transform.rotation * move;
        bool block = Input.GetMouseButton(1);
        bool jump = Input.GetKeyDown(KeyCode.Space);
        bool run = Input.GetKey(KeyCode.LeftShift);
        // Crouch (sneak) while Left Ctrl is held.
        bool crouch = Input.GetKey(KeyCode.LeftControl);
        m_character.SetControls(move, attack, false, secondary, false, block, block, jump, crouch, run, false, false);
    }

    public bool TakeInput()
    {
        return m_character != null && m_character.TakeInput();
    }
}
