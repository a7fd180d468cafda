// Stand-in for the game's MagicaCloth2 cloth package (MagicaCloth, ColliderComponent, MagicaCapsuleCollider) (plain stand-in, not the real package): components that keep their settings; no cloth is simulated.
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaCloth : MonoBehaviour
    {
        // The colliders the cloth collides with.
        public System.Collections.Generic.List<ColliderComponent> colliderList = new System.Collections.Generic.List<ColliderComponent>();
    }

    public class ColliderComponent : MonoBehaviour
    {
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction
        {
            X = 0,
            Y = 1,
            Z = 2
        }

        public Direction direction = Direction.X;
        public bool alignedOnCenter = true;
        public bool reverseDirection;

        private float m_startRadius = 0.02f;
        private float m_endRadius = 0.02f;
        private float m_length = 0.1f;

        public void SetSize(float startRadius, float endRadius, float length)
        {
            m_startRadius = startRadius;
            m_endRadius = endRadius;
            m_length = length;
        }

        // There is no cloth simulation here to hand the new settings to.
        public void UpdateParameters()
        {
        }
    }
}
