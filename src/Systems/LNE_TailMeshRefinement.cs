/*
 * Subdivides a single-submesh mesh in place, with one or more passes that each quarter every
 * triangle. Each pass copies the mesh's current arrays into a RefineState, adds one vertex per
 * edge through Midpoint, then writes every array back. The edge cache lets triangles sharing an
 * edge share its new vertex, so no cracks appear. Channels the mesh lacks stay empty and are not
 * written. Two passes give 16 triangles per original triangle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObleTo.Systems
{
    // Splits every triangle into four at cached edge midpoints, keeping winding
    // and interpolating normals, tangents, UVs and bone weights. Meshes with more
    // than one submesh or with vertex colours are left unchanged.
    internal static class LNE_TailMeshRefinement
    {
        /// <summary>
        /// Per-pass working copies passed by ref so Midpoint can append to them; the cache lives
        /// for one pass only.
        /// </summary>
        private struct RefineState
        {
            public Dictionary<long, int> cache;
            public List<Vector3> vertices, normals;
            public List<Vector4> tangents;
            public List<Vector2> uv, uv2;
            public List<BoneWeight> weights;
        }
        internal static void Refine(Mesh mesh, int passes)
        {
            // Meshes with vertex colours are left alone, because colours are not carried to new
            // vertices.
            if (mesh.subMeshCount != 1 || mesh.colors.Length != 0)
                return;

            for (int pass = 0; pass < passes; pass++)
            {
                var s = new RefineState
                {
                    vertices = new List<Vector3>(mesh.vertices),
                    normals = new List<Vector3>(mesh.normals),
                    tangents = new List<Vector4>(mesh.tangents),
                    uv = new List<Vector2>(mesh.uv), uv2 = new List<Vector2>(mesh.uv2),
                    weights = new List<BoneWeight>(mesh.boneWeights), cache = new Dictionary<long, int>()
                };
                int[] source = mesh.triangles;
                var triangles = new List<int>(source.Length * 4);
                for (int i = 0; i < source.Length; i += 3)
                {
                    int a = source[i]; int b = source[i + 1]; int c = source[i + 2];
                    int ab = Midpoint(a, b, ref s); int bc = Midpoint(b, c, ref s); int ca = Midpoint(c, a, ref s);
                    // The three corner triangles and the middle one each keep the a, b, c order,
                    // so facing is unchanged.
                    triangles.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
                }
                // Past 65535 vertices, 16-bit indices cannot address every vertex, so the index
                // format must switch before the triangles are assigned.
                if (s.vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = s.vertices.ToArray();
                if (s.normals.Count > 0) mesh.normals = s.normals.ToArray();
                if (s.tangents.Count > 0) mesh.tangents = s.tangents.ToArray();
                if (s.uv.Count > 0) mesh.uv = s.uv.ToArray();
                if (s.uv2.Count > 0) mesh.uv2 = s.uv2.ToArray();
                if (s.weights.Count > 0) mesh.boneWeights = s.weights.ToArray();
                mesh.triangles = triangles.ToArray();
            }
        }

        /// <summary>
        /// Averages two bone weights. Each weight is halved and summed per bone, the four largest
        /// are kept and renormalised, and empty slots are padded with bone 0 at weight 0. For
        /// example, a with bone 3 at 1.0 and b with bones 3 and 5 at 0.5 each give bone 3 at 0.75
        /// and bone 5 at 0.25. If nothing is positive, a is returned.
        /// </summary>
        private static BoneWeight Mix(BoneWeight a, BoneWeight b)
        {
            var totals = new Dictionary<int, float>();
            Accumulate(a.boneIndex0, a.weight0, ref totals);
            Accumulate(a.boneIndex1, a.weight1, ref totals);
            Accumulate(a.boneIndex2, a.weight2, ref totals);
            Accumulate(a.boneIndex3, a.weight3, ref totals);
            Accumulate(b.boneIndex0, b.weight0, ref totals);
            Accumulate(b.boneIndex1, b.weight1, ref totals);
            Accumulate(b.boneIndex2, b.weight2, ref totals);
            Accumulate(b.boneIndex3, b.weight3, ref totals);
            var sorted = new List<KeyValuePair<int, float>>(totals);
            sorted.Sort((x, y) => y.Value.CompareTo(x.Value));
            while (sorted.Count < 4) sorted.Add(new KeyValuePair<int, float>(0, 0f));
            float total = sorted[0].Value + sorted[1].Value + sorted[2].Value + sorted[3].Value;
            if (total <= 0f) return a;
            return new BoneWeight
            {
                boneIndex0 = sorted[0].Key, weight0 = sorted[0].Value / total,
                boneIndex1 = sorted[1].Key, weight1 = sorted[1].Value / total,
                boneIndex2 = sorted[2].Key, weight2 = sorted[2].Value / total,
                boneIndex3 = sorted[3].Key, weight3 = sorted[3].Value / total
            };
        }

        private static int Midpoint(int a, int b, ref RefineState s)
        {
            // Smaller index in the high 32 bits and larger in the low, so edges a-b and b-a share
            // one key and one midpoint.
            long key = ((long)Mathf.Min(a, b) << 32) | (uint)Mathf.Max(a, b);
            if (s.cache.TryGetValue(key, out int existing)) return existing;
            int index = s.vertices.Count;
            s.vertices.Add((s.vertices[a] + s.vertices[b]) * 0.5f);
            if (s.normals.Count > 0) s.normals.Add((s.normals[a] + s.normals[b]).normalized);
            if (s.tangents.Count > 0)
            {
                Vector4 x = s.tangents[a], y = s.tangents[b];
                Vector3 t = new Vector3(x.x + y.x, x.y + y.y, x.z + y.z).normalized;
                // The handedness in w is taken from the first end.
                s.tangents.Add(new Vector4(t.x, t.y, t.z, x.w));
            }
            if (s.uv.Count > 0) s.uv.Add((s.uv[a] + s.uv[b]) * 0.5f);
            if (s.uv2.Count > 0) s.uv2.Add((s.uv2[a] + s.uv2[b]) * 0.5f);
            if (s.weights.Count > 0) s.weights.Add(Mix(s.weights[a], s.weights[b]));
            s.cache[key] = index;
            return index;
        }

        private static void Accumulate(int bone, float weight, ref Dictionary<int, float> weights)
        {
            // Zero and negative weights add nothing, so empty slots never introduce bones.
            if (weight <= 0f) return;
            weights[bone] = (weights.TryGetValue(bone, out float current) ? current : 0f) + weight * 0.5f;
        }
    }
}
