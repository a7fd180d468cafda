// Stand-in for UnityEngine.Cloth (plain stand-in, not the real engine): the plug-in finds it by type name and reads it by reflection; no cloth is simulated.
namespace UnityEngine
{
    public struct ClothSphereColliderPair
    {
        public SphereCollider first { get; set; }
        public SphereCollider second { get; set; }
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];
        public ClothSphereColliderPair[] sphereColliders { get; set; } = new ClothSphereColliderPair[0];

        // There is no simulated motion to forget.
        public void ClearTransformMotion()
        {
        }
    }
}
