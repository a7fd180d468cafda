// Stands in for the engine's MeshFilter, MeshRenderer and SkinnedMeshRenderer: a plain stand-in, not the real thing (nothing is skinned or drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds MeshBounds()
        {
            MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            if (filter != null && filter.sharedMesh != null)
            {
                return filter.sharedMesh.bounds;
            }
            return base.MeshBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_Bones = new Transform[0];
        private readonly Dictionary<int, float> m_BlendShapeWeights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        public float GetBlendShapeWeight(int index)
        {
            return m_BlendShapeWeights.TryGetValue(index, out float weight) ? weight : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            m_BlendShapeWeights[index] = value;
        }

        // Nothing is skinned here, so the baked mesh is a copy of the shared mesh in its bind pose.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh != null && sharedMesh != null)
            {
                mesh.CopyFrom(sharedMesh);
            }
        }

        protected override Bounds MeshBounds()
        {
            return sharedMesh != null ? sharedMesh.bounds : base.MeshBounds();
        }

        protected override Transform BoundsSpace()
        {
            return rootBone != null ? rootBone : transform;
        }
    }
}
