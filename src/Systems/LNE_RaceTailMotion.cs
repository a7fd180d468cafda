/*
 * Animates a race tail by swapping its skinned mesh for a private clone and rewriting that clone's
 * vertices, normals and tangents every LateUpdate. AttachTo picks the tail renderers and
 * Initialize picks the moving vertices, then fits a 25-joint chain along one mesh axis: z for
 * Tiefling, y otherwise. Each frame the smoothed horizontal speed drives a phase and the bend
 * angles per joint, and each vertex follows its interpolated joint. A Tauren tail is registered
 * under its VisEquipment so that AttachTaurenTuft, called after AttachTo, can add tuft meshes that
 * reuse the same deformation through DeformPoint. OnDestroy hands back the original meshes and
 * bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    // Swings a race tail by deforming a clone of its mesh along a chain of joints
    // fitted to the rest vertices. The clone replaces the shared mesh while the
    // component lives, and the original mesh and bounds are restored on destroy.
    [DefaultExecutionOrder(10000)]
    internal sealed class LNE_RaceTailMotion : MonoBehaviour
    {
        private SkinnedMeshRenderer _renderer;
        private Player _player;
        private Mesh _source, _mesh;
        /// <summary>
        /// _rest is read from the clone after any refinement, so indices into it match the mesh
        /// being written; the other arrays are per-frame output buffers that keep rest values for
        /// vertices left unmoved.
        /// </summary>
        private Vector3[] _rest, _vertices, _restNormals, _normals;
        private Vector4[] _restTangents, _tangents;
        /// <summary>
        /// Vertex indices that move. Tiefling and Tauren use every vertex; other races use those
        /// weighted at least 0.999 to bone index 0.
        /// </summary>
        private int[] _tail;
        /// <summary>
        /// 24 segments give 25 joints, so the joint arrays hold Segments + 1 entries and a segment
        /// index never exceeds 23.
        /// </summary>
        private const int Segments = 24;
        private Vector3[] _restJoints, _joints;
        private Quaternion[] _rotations;
        private int[] _segments;
        /// <summary>
        /// Precomputed per entry of _tail: the segment a vertex lies in and its 0..1 position
        /// inside it, so LateUpdate skips the division per frame.
        /// </summary>
        private float[] _fractions;
        /// <summary>
        /// _reach is the summed rest length of the chain and sizes the bounds growth; _base and
        /// _length span the tail along its axis; _motion is smoothed speed in 0..1.
        /// </summary>
        private float _reach, _base, _length, _phase, _motion;
        private bool _tiefling;
        private VisEquipment _taurenVis;
        private GameObject _tuftVisual;
        /// <summary>
        /// Static so the unreadable-tuft warning is logged once across all instances.
        /// </summary>
        private static bool _tuftUnreadableWarned;
        private Bounds _originalBounds;
        private readonly List<TailFollower> _followers = new List<TailFollower>();
        /// <summary>
        /// Lets AttachTaurenTuft find the tail belonging to an equipment object; entries are
        /// removed in OnDestroy.
        /// </summary>
        private static readonly Dictionary<VisEquipment, LNE_RaceTailMotion> TaurenTails =
            new Dictionary<VisEquipment, LNE_RaceTailMotion>();

        // The HAIRTAIL tuft is a separate mesh. It is re-posed every frame from a
        // copy of its own vertices, mapped into the tail's space through a bone
        // both meshes share and passed through the tail's deformation.
        private sealed class TailFollower
        {
            internal readonly SkinnedMeshRenderer Renderer;
            private readonly Mesh _source, _mesh;
            private readonly Vector3[] _rest, _vertices, _restNormals, _normals;
            private readonly Vector4[] _restTangents, _tangents;
            private readonly Matrix4x4 _toTail, _fromTail, _normalToTail, _normalFromTail;
            private readonly Bounds _bounds;

            /// <summary>
            /// The tuft mesh is cloned like the tail's. _toTail carries a point from tuft mesh
            /// space to the shared bone's space and on into tail mesh space. Normals need the
            /// inverse transpose, which is why the normal matrices are transposes of the opposite
            /// point matrices.
            /// </summary>
            internal TailFollower(SkinnedMeshRenderer renderer, LNE_RaceTailMotion owner)
            {
                Renderer = renderer;
                _source = renderer.sharedMesh;
                _mesh = Object.Instantiate(_source);
                _mesh.name = _source.name + "_LNE_TailTuft";
                _mesh.MarkDynamic();
                _rest = _source.vertices;
                _vertices = (Vector3[])_rest.Clone();
                _restNormals = _source.normals;
                _normals = (Vector3[])_restNormals.Clone();
                _restTangents = _source.tangents;
                _tangents = (Vector4[])_restTangents.Clone();
                SharedBone(owner._renderer, owner._source, renderer, _source, out int tailBone, out int tuftBone);
                _toTail = owner._source.bindposes[tailBone].inverse * _source.bindposes[tuftBone];
                _fromTail = _toTail.inverse;
                _normalToTail = _fromTail.transpose;
                _normalFromTail = _toTail.transpose;
                _bounds = renderer.localBounds;
                Bounds expanded = _bounds;
                // The tail's reach is converted into tuft space by the scale of _fromTail and
                // doubled, so a fully swung tuft is not culled.
                expanded.Expand(Vector3.one * (owner._reach * _fromTail.lossyScale.magnitude * 2f));
                renderer.localBounds = expanded;
                renderer.sharedMesh = _mesh;
            }

            internal void Update(LNE_RaceTailMotion owner)
            {
                // Stops once the renderer is gone or its mesh has been swapped by other code, so
                // the clone never overwrites a foreign mesh.
                if (Renderer == null || Renderer.sharedMesh != _mesh)
                    return;
                for (int v = 0; v < _rest.Length; v++)
                {
                    Vector3 p = _toTail.MultiplyPoint3x4(_rest[v]);
                    p = owner.DeformPoint(p, out Quaternion q);
                    _vertices[v] = _fromTail.MultiplyPoint3x4(p);
                    // Meshes without normals or tangents return empty arrays, so the length check
                    // skips those channels instead of indexing out of range.
                    if (_restNormals.Length == _rest.Length)
                        _normals[v] = _normalFromTail.MultiplyVector(q * _normalToTail.MultiplyVector(_restNormals[v])).normalized;
                    if (_restTangents.Length == _rest.Length)
                    {
                        Vector4 t = _restTangents[v];
                        Vector3 d = _fromTail.MultiplyVector(q * _toTail.MultiplyVector(new Vector3(t.x, t.y, t.z))).normalized;
                        _tangents[v] = new Vector4(d.x, d.y, d.z, t.w);
                    }
                }
                _mesh.vertices = _vertices;
                if (_normals.Length == _vertices.Length) _mesh.normals = _normals;
                if (_tangents.Length == _vertices.Length) _mesh.tangents = _tangents;
            }

            internal void Release()
            {
                // Restores only if the clone is still in place, then destroys the clone in every
                // case.
                if (Renderer != null && Renderer.sharedMesh == _mesh)
                {
                    Renderer.sharedMesh = _source;
                    Renderer.localBounds = _bounds;
                }
                Object.Destroy(_mesh);
            }
        }

        /// <summary>
        /// Only the three named races get tail motion. Each matching renderer that already has this
        /// component, has no mesh or has an unreadable mesh is skipped.
        /// </summary>
        internal static void AttachTo(GameObject visual, string race, Player player)
        {
            bool tiefling = race == "LNE_Tiefling";
            bool tauren = race == "LNE_Tauren";
            if (visual == null || (!tiefling && !tauren && race != "LNE_Draconian"))
                return;
            foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                bool owned = tiefling
                    ? LNE_RaceBodyTextureState.IsTieflingTail(renderer.name)
                    : renderer.name == (tauren ? "Cola" : "Dragon.001");
                if (!owned || renderer.sharedMesh == null || renderer.GetComponent<LNE_RaceTailMotion>() != null)
                    continue;
                if (!renderer.sharedMesh.isReadable)
                {
                    Debug.LogWarning("[LNE Tail] " + race + ": la malla de la cola requiere el bundle actualizado.");
                    continue;
                }
                LNE_RaceTailMotion motion = renderer.gameObject.AddComponent<LNE_RaceTailMotion>();
                // A failed Initialize leaves the clone unassigned, so the component is removed and
                // the original mesh keeps rendering.
                if (!motion.Initialize(renderer, player, tiefling, tauren))
                {
                    Destroy(motion);
                    continue;
                }
                if (tauren)
                {
                    motion._taurenVis = visual.GetComponentInParent<VisEquipment>();
                    if (motion._taurenVis != null)
                        TaurenTails[motion._taurenVis] = motion;
                }
            }
        }

        /// <summary>
        /// Returns false when bone weights do not match the vertex count or fewer than 8 vertices
        /// qualify, or when the tail has almost no length along its axis. Tauren meshes get two
        /// subdivision passes first, so the swing bends smoothly.
        /// </summary>
        private bool Initialize(SkinnedMeshRenderer renderer, Player player, bool tiefling, bool tauren)
        {
            _renderer = renderer;
            _player = player;
            _tiefling = tiefling;
            _source = renderer.sharedMesh;
            _mesh = Object.Instantiate(_source);
            if (tauren)
                LNE_TailMeshRefinement.Refine(_mesh, 2);
            _rest = _mesh.vertices;
            bool allVertices = tiefling || tauren;
            BoneWeight[] weights = allVertices ? System.Array.Empty<BoneWeight>() : _mesh.boneWeights;
            if (!allVertices && weights.Length != _rest.Length)
                return false;

            List<int> affected = new List<int>();
            float end = float.MinValue;
            _base = float.MaxValue;
            for (int i = 0; i < _rest.Length; i++)
            {
                if (!allVertices)
                {
                    BoneWeight weight = weights[i];
                    // Sums the weight of every slot that points at bone index 0. For example,
                    // weights of 0.6 and 0.4 both on bone 0 give 1.0 and the vertex moves; 0.9 on
                    // bone 0 and 0.1 elsewhere stay rigid.
                    float root = (weight.boneIndex0 == 0 ? weight.weight0 : 0f)
                        + (weight.boneIndex1 == 0 ? weight.weight1 : 0f)
                        + (weight.boneIndex2 == 0 ? weight.weight2 : 0f)
                        + (weight.boneIndex3 == 0 ? weight.weight3 : 0f);
                    if (root < 0.999f)
                        continue;
                }
                affected.Add(i);
                float u = tiefling ? _rest[i].z : _rest[i].y;
                _base = Mathf.Min(_base, u);
                end = Mathf.Max(end, u);
            }
            _length = end - _base;
            if (affected.Count < 8 || _length <= 0.00001f) return false;
            _tail = affected.ToArray();
            BuildChain();
            _vertices = (Vector3[])_rest.Clone();
            _restNormals = _mesh.normals;
            _normals = (Vector3[])_restNormals.Clone();
            _restTangents = _mesh.tangents;
            _tangents = (Vector4[])_restTangents.Clone();
            _mesh.name = _source.name + "_LNE_TailMotion";
            _mesh.MarkDynamic();
            Bounds expanded = _source.bounds;
            // Both the mesh bounds and the renderer's local bounds grow by twice the chain length,
            // because swung vertices leave the rest bounds.
            expanded.Expand(Vector3.one * (_reach * 2f));
            _mesh.bounds = expanded;
            _originalBounds = renderer.localBounds;
            Bounds overlay = _originalBounds;
            overlay.Expand(Vector3.one * (_reach * 2f));
            renderer.localBounds = overlay;
            renderer.sharedMesh = _mesh;
            // Seeds the phase from the low 10 bits of the instance id, so several tails do not
            // swing in step; id bits 1023 give 17.39 radians.
            _phase = (GetInstanceID() & 1023) * 0.017f;
            return true;
        }

        private float Along(Vector3 v) => _tiefling ? v.z : v.y;

        /// <summary>
        /// Each joint sits at an even step along the axis. Its other two coordinates are a
        /// tent-weighted average of tail vertices within 1.5 steps. If none fall in range, it uses
        /// the nearest vertex. With _length 0.48 the step is 0.02 and the radius 0.03, so a vertex
        /// 0.015 away weighs 0.5.
        /// </summary>
        private void BuildChain()
        {
            _restJoints = new Vector3[Segments + 1];
            _joints = new Vector3[Segments + 1];
            _rotations = new Quaternion[Segments + 1];
            for (int j = 0; j <= Segments; j++)
            {
                float u = _base + _length * j / (float)Segments;
                float radius = _length * 1.5f / Segments;
                Vector3 sum = Vector3.zero;
                Vector3 nearest = _rest[_tail[0]];
                float total = 0f, nearestDistance = float.MaxValue;
                foreach (int i in _tail)
                {
                    float distance = Mathf.Abs(Along(_rest[i]) - u);
                    if (distance < nearestDistance) { nearestDistance = distance; nearest = _rest[i]; }
                    float weight = Mathf.Max(0f, 1f - distance / radius);
                    sum += _rest[i] * weight;
                    total += weight;
                }
                Vector3 joint = total > 0f ? sum / total : nearest;
                if (_tiefling) joint.z = u; else joint.y = u;
                _restJoints[j] = joint;
                // _reach starts at zero and is only added to here, so BuildChain must run just
                // once per component.
                if (j > 0) _reach += (joint - _restJoints[j - 1]).magnitude;
            }
            _segments = new int[_tail.Length];
            _fractions = new float[_tail.Length];
            for (int n = 0; n < _tail.Length; n++)
            {
                // A vertex halfway along gives scaled 12, so segment 12 and fraction 0. The tip
                // gives 24, which is clamped to segment 23 with fraction 1, so s + 1 stays inside
                // the joint arrays.
                float scaled = Mathf.Clamp01((Along(_rest[_tail[n]]) - _base) / _length) * Segments;
                int s = Mathf.Min(Segments - 1, Mathf.FloorToInt(scaled));
                _segments[n] = s;
                _fractions[n] = scaled - s;
            }
        }

        /// <summary>
        /// Returns degrees for s in 0..1 along the tail. The gate is 0 up to s 0.1 and rises
        /// smoothly to 1 at s 0.28, which keeps the root still. Yaw is a wave travelling toward the
        /// tip with 28° to 44° amplitude depending on motion. Pitch is a smaller wave at 0.73 times
        /// the frequency, offset by 0.6. At s 0.19 and motion 0 the gate is 0.5 and yaw amplitude
        /// 14°.
        /// </summary>
        internal static Vector3 BendAngles(float s, float phase, float motion)
        {
            float gate = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s - 0.1f) / 0.18f));
            float amplitude = Mathf.Lerp(28f, 44f, motion) * gate;
            float yaw = amplitude * Mathf.Sin(phase - s * 6f);
            float pitch = Mathf.Lerp(8f, 13f, motion) * gate * Mathf.Sin(phase * 0.73f - s * 4.2f + 0.6f);
            return new Vector3(pitch, yaw, 0f);
        }

        private void UpdateChain()
        {
            _joints[0] = _restJoints[0];
            for (int j = 0; j <= Segments; j++)
            {
                Vector3 t = BendAngles(j / (float)Segments, _phase, _motion);
                // Yaw turns about the axis across the tail's length: y for Tiefling tails along z,
                // and z for the others along y.
                _rotations[j] = _tiefling ? Quaternion.Euler(t.x, t.y, 0f) : Quaternion.Euler(t.x, 0f, t.y);
                // Joint 0 stays at rest. Each later joint hangs off the previous one by the rest
                // segment turned by the previous joint's rotation. The rotations are not
                // accumulated along the chain.
                if (j > 0) _joints[j] = _joints[j - 1] + _rotations[j - 1] * (_restJoints[j] - _restJoints[j - 1]);
            }
        }

        private void LateUpdate()
        {
            if (_mesh == null || _renderer == null || _renderer.sharedMesh != _mesh)
                return;
            // A dead player's tail freezes in its last pose.
            if (_player != null && _player.IsDead()) return;
            Vector3 velocity = _player != null ? _player.GetVelocity() : Vector3.zero;
            velocity.y = 0f;
            // Frame-rate-independent easing: at 60 fps the blend factor is about 0.065 per frame,
            // so _motion settles within roughly a second.
            float motion = 1f - Mathf.Exp(-4f * Time.deltaTime);
            // Horizontal speed of 6 or more counts as full motion; vertical speed is ignored
            // through the line above.
            _motion = Mathf.Lerp(_motion, Mathf.Clamp01(velocity.magnitude / 6f), motion);
            _phase += Time.deltaTime * Mathf.Lerp(1.8f, 3.2f, _motion);
            // The phase keeps advancing while hidden, but the chain and meshes are only rebuilt if
            // the tail or any tuft is visible. Followers whose renderer was destroyed are released
            // on the way.
            bool live = _renderer.isVisible;
            for (int i = _followers.Count - 1; i >= 0; i--)
            {
                if (_followers[i].Renderer == null)
                {
                    _followers[i].Release();
                    _followers.RemoveAt(i);
                    continue;
                }
                live |= _followers[i].Renderer.isVisible;
            }
            if (!live) return;
            UpdateChain();
            bool hasNormals = _restNormals.Length == _rest.Length;
            bool hasTangents = _restTangents.Length == _rest.Length;
            for (int n = 0; n < _tail.Length; n++)
            {
                int i = _tail[n];
                float weight = (Along(_rest[i]) - _base) / _length;
                // Vertices in the first tenth stay at rest, matching the zero gate of BendAngles
                // there.
                if (weight <= 0.1f) continue;
                int s = _segments[n];
                float f = _fractions[n];
                Vector3 restCenter = Vector3.Lerp(_restJoints[s], _restJoints[s + 1], f);
                Vector3 animatedCenter = Vector3.Lerp(_joints[s], _joints[s + 1], f);
                Quaternion rotation = Quaternion.Slerp(_rotations[s], _rotations[s + 1], f);
                // Each vertex keeps its offset from the rest point on the chain, rotated and
                // carried to the animated point.
                _vertices[i] = animatedCenter + rotation * (_rest[i] - restCenter);
                if (hasNormals)
                {
                    _normals[i] = (rotation * _restNormals[i]).normalized;
                }
                if (hasTangents)
                {
                    Vector4 t = _restTangents[i];
                    Vector3 d = (rotation * new Vector3(t.x, t.y, t.z)).normalized;
                    _tangents[i] = new Vector4(d.x, d.y, d.z, t.w);
                }
            }
            _mesh.vertices = _vertices;
            if (hasNormals) _mesh.normals = _normals;
            if (hasTangents) _mesh.tangents = _tangents;
            // Followers run after UpdateChain because DeformPoint reads the joints and rotations
            // computed this frame.
            foreach (TailFollower follower in _followers)
                follower.Update(this);
        }

        /// <summary>
        /// Applies the same bend as LateUpdate to any point in tail mesh space, working out segment
        /// and fraction on the fly. The rotation is passed out so callers can turn normals and
        /// tangents.
        /// </summary>
        internal Vector3 DeformPoint(Vector3 point, out Quaternion rotation)
        {
            float u = (Along(point) - _base) / _length;
            if (u <= 0.1f) { rotation = Quaternion.identity; return point; }
            float scaled = Mathf.Clamp01(u) * Segments;
            int s = Mathf.Min(Segments - 1, Mathf.FloorToInt(scaled));
            float f = scaled - s;
            Vector3 restCenter = Vector3.Lerp(_restJoints[s], _restJoints[s + 1], f);
            Vector3 animatedCenter = Vector3.Lerp(_joints[s], _joints[s + 1], f);
            rotation = Quaternion.Slerp(_rotations[s], _rotations[s + 1], f);
            return animatedCenter + rotation * (point - restCenter);
        }

        internal static void AttachTaurenTuft(VisEquipment vis, GameObject eyebrows)
        {
            if (vis == null || eyebrows == null || !TaurenTails.TryGetValue(vis, out LNE_RaceTailMotion motion) || motion == null)
                return;
            // Calling again with the same eyebrows object does nothing once followers exist. A new
            // eyebrows object adds its tufts beside any existing followers.
            if (motion._tuftVisual == eyebrows && motion._followers.Count > 0)
                return;
            foreach (SkinnedMeshRenderer renderer in eyebrows.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.name != "HAIRTAIL" || renderer.sharedMesh == null)
                    continue;
                if (!renderer.sharedMesh.isReadable)
                {
                    if (!_tuftUnreadableWarned)
                    {
                        _tuftUnreadableWarned = true;
                        Debug.LogWarning("[LNE Tail] Tauren: el pelo de la cola (HAIRTAIL en "
                            + "cejatuaremasculino) necesita Read/Write activado en Unity "
                            + "para seguir a la cola.");
                    }
                    continue;
                }
                bool exists = false;
                foreach (TailFollower follower in motion._followers)
                    if (follower.Renderer == renderer) { exists = true; break; }
                if (!exists)
                    motion._followers.Add(new TailFollower(renderer, motion));
            }
            motion._tuftVisual = eyebrows;
        }

        /// <summary>
        /// Picks the first bone whose name matches in both renderers, but a shared "Hips" wins and
        /// ends the search. With no match, both indices stay 0. Counts are capped by the bindpose
        /// arrays so both lookups stay in range.
        /// </summary>
        private static void SharedBone(SkinnedMeshRenderer tail, Mesh tailMesh,
            SkinnedMeshRenderer tuft, Mesh tuftMesh, out int tailBone, out int tuftBone)
        {
            tailBone = 0; tuftBone = 0;
            Transform[] tailBones = tail != null ? tail.bones : null;
            Transform[] tuftBones = tuft != null ? tuft.bones : null;
            int tailCount = Mathf.Min(tailBones != null ? tailBones.Length : 0, tailMesh.bindposes.Length);
            int tuftCount = Mathf.Min(tuftBones != null ? tuftBones.Length : 0, tuftMesh.bindposes.Length);
            bool found = false;
            for (int u = 0; u < tuftCount; u++)
            {
                if (tuftBones[u] == null) continue;
                string name = BoneName(tuftBones[u]);
                for (int t = 0; t < tailCount; t++)
                {
                    if (tailBones[t] == null || BoneName(tailBones[t]) != name) continue;
                    bool deformer = name == "Hips";
                    if (!found || deformer)
                    {
                        tailBone = t; tuftBone = u; found = true;
                    }
                    if (deformer) return;
                }
            }
        }

        private static string BoneName(Transform bone)
        {
            string name = bone.name;
            // Compares bones without an "LNE_" prefix, keeping only the text after the last
            // underscore: "LNE_Tauren_Hips" becomes "Hips".
            return name.StartsWith("LNE_", System.StringComparison.Ordinal)
                ? name.Substring(name.LastIndexOf('_') + 1)
                : name;
        }

        private void OnDestroy()
        {
            // The cast to object compares the raw reference, so the entry is still removed when
            // the VisEquipment has already been destroyed. It is removed only if it still points
            // at this component.
            if ((object)_taurenVis != null && TaurenTails.TryGetValue(_taurenVis, out var active) && active == this)
                TaurenTails.Remove(_taurenVis);
            foreach (TailFollower follower in _followers)
                follower.Release();
            _followers.Clear();
            if (_mesh == null) return;
            if (_renderer != null && _renderer.sharedMesh == _mesh)
            {
                _renderer.sharedMesh = _source;
                _renderer.localBounds = _originalBounds;
            }
            Object.Destroy(_mesh);
        }
    }
}
