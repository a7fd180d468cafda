// Stands in for the engine's Renderer base class: a plain stand-in, not the real thing (keeps materials and settings, draws nothing).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        // Which slots already hold this renderer's own copy (made on the first read of .material).
        private bool[] m_Owned = new bool[0];
        private readonly MaterialPropertyBlock m_Block = new MaterialPropertyBlock();
        private readonly Dictionary<int, MaterialPropertyBlock> m_SlotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds? m_LocalBounds;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        // Nothing is culled here: a renderer is visible when it would be drawn at all.
        public bool isVisible
        {
            get { return enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set
            {
                m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
                m_Owned = new bool[m_Materials.Length];
            }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                    m_Owned = new bool[1];
                }
                m_Materials[0] = value;
                m_Owned[0] = false;
            }
        }

        // The first read gives this renderer its own copy of the shared material, as the engine does.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null)
                {
                    return null;
                }
                if (!m_Owned[0])
                {
                    Material copy = new Material(m_Materials[0]);
                    copy.name = m_Materials[0].name + " (Instance)";
                    m_Materials[0] = copy;
                    m_Owned[0] = true;
                }
                return m_Materials[0];
            }
            set
            {
                sharedMaterial = value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block.CopyFrom(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (!m_SlotBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock block))
            {
                block = new MaterialPropertyBlock();
                m_SlotBlocks[materialIndex] = block;
            }
            block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.CopyFrom(m_Block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.CopyFrom(m_SlotBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock block) ? block : null);
        }

        // Bounds in the renderer's own space: what was set, else the mesh's bounds.
        public Bounds localBounds
        {
            get { return m_LocalBounds ?? MeshBounds(); }
            set { m_LocalBounds = value; }
        }

        // World-space box around the local bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Transform space = BoundsSpace();
                if (space == null)
                {
                    return local;
                }
                Vector3 min = local.min;
                Vector3 max = local.max;
                Bounds world = new Bounds(space.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                    world.Encapsulate(space.TransformPoint(corner));
                }
                return world;
            }
        }

        protected virtual Bounds MeshBounds()
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        protected virtual Transform BoundsSpace()
        {
            return transform;
        }
    }
}
