// Stands in for the engine's Mesh: a plain stand-in, not the real thing (keeps its arrays; bounds and normals compute for real).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        // Arrays are copied in and out, as the engine does, so callers never share them.
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_Uv = new Vector2[0];
        private Vector2[] m_Uv2 = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Bounds bounds { get; set; }

        // Only kept: indices are plain ints here, whatever the format.
        public Rendering.IndexFormat indexFormat { get; set; }

        public bool isReadable
        {
            // Always true here; in Unity a mesh imported without Read/Write enabled reports false,
            // and scripts cannot read its data.
            get { return true; }
        }

        public int vertexCount
        {
            get { return m_Vertices.Length; }
        }

        public int subMeshCount
        {
            // Read-only here; in Unity subMeshCount can also be set, which adds or drops
            // sub-meshes.
            get { return m_SubMeshes.Count; }
        }

        // No code here adds blend shapes, so a mesh has none.
        public int blendShapeCount
        {
            get { return 0; }
        }

        public Vector3[] vertices
        {
            get { return Copy(m_Vertices); }
            set { m_Vertices = Copy(value); }
        }

        public Vector3[] normals
        {
            get { return Copy(m_Normals); }
            set { m_Normals = Copy(value); }
        }

        public Vector4[] tangents
        {
            get { return Copy(m_Tangents); }
            set { m_Tangents = Copy(value); }
        }

        public Vector2[] uv
        {
            get { return Copy(m_Uv); }
            set { m_Uv = Copy(value); }
        }

        public Vector2[] uv2
        {
            get { return Copy(m_Uv2); }
            set { m_Uv2 = Copy(value); }
        }

        /// <summary>
        /// Get-only here and filled only through colors32, while Unity's colors can be set as well.
        /// </summary>
        public Color[] colors
        {
            get { return Copy(m_Colors); }
        }

        /// <summary>
        /// Set-only here, while Unity's colors32 can also be read back.
        /// </summary>
        public Color32[] colors32
        {
            set
            {
                Color32[] source = value ?? new Color32[0];
                m_Colors = new Color[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    m_Colors[i] = source[i];
                }
            }
        }

        public BoneWeight[] boneWeights
        {
            get { return Copy(m_BoneWeights); }
            set { m_BoneWeights = Copy(value); }
        }

        public Matrix4x4[] bindposes
        {
            get { return Copy(m_Bindposes); }
            set { m_Bindposes = Copy(value); }
        }

        // All sub-meshes' indices in order; setting them makes a single sub-mesh and recomputes the bounds.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in m_SubMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            return Copy(m_SubMeshes[submesh]);
        }

        public MeshTopology GetTopology(int submesh)
        {
            // Always Triangles here, whatever the indices hold; Unity returns the topology the
            // sub-mesh was given, such as lines, points or quads.
            return MeshTopology.Triangles;
        }

        // Nothing is uploaded to a GPU here, so the hint for frequent updates changes nothing.
        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_Vertices[0];
            Vector3 max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex, then normalised.
        public void RecalculateNormals()
        {
            Vector3[] result = new Vector3[m_Vertices.Length];
            foreach (int[] sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i];
                    int b = sub[i + 1];
                    int c = sub[i + 2];
                    Vector3 n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    result[a] = result[a] + n;
                    result[b] = result[b] + n;
                    result[c] = result[c] + n;
                }
            }
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i].normalized;
            }
            m_Normals = result;
        }

        public void CopyFrom(Mesh source)
        {
            m_Vertices = Copy(source.m_Vertices);
            m_Normals = Copy(source.m_Normals);
            m_Tangents = Copy(source.m_Tangents);
            m_Uv = Copy(source.m_Uv);
            m_Uv2 = Copy(source.m_Uv2);
            m_Colors = Copy(source.m_Colors);
            m_BoneWeights = Copy(source.m_BoneWeights);
            m_Bindposes = Copy(source.m_Bindposes);
            m_SubMeshes = new List<int[]>();
            foreach (int[] sub in source.m_SubMeshes)
            {
                m_SubMeshes.Add(Copy(sub));
            }
            bounds = source.bounds;
        }

        private static T[] Copy<T>(T[] array)
        {
            return array == null ? new T[0] : (T[])array.Clone();
        }
    }
}
