/*
 * Draws a glowing green vein overlay on a player whose fel overload is active, and shares that
 * state so other clients can see it too. The static class builds one procedural vein texture,
 * caches it for the whole process, and wraps it in an additive material. A Harmony postfix on
 * Player.Awake attaches one controller to each player. That controller checks four times a second
 * whether to show the veins. For the local player it also writes the result to the player's ZDO,
 * and for remote players it reads that flag back. Once shown, a skinned overlay copies the body
 * mesh, bones and blend shapes and pulses with a heartbeat.
 */
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    /// <summary>
    /// Venas de energía vil procedurales: lóbulos irregulares en forma de gota
    /// y líneas de fractura que se ramifican, no bandas paralelas regulares.
    /// </summary>
    internal static class LNE_OrcovilFelVeins
    {
        private const int TextureSize = 256;
        /// <summary>
        /// Cached for the whole process; it is built on the first call and reused by every
        /// controller's material afterwards.
        /// </summary>
        private static Texture2D _veins;

        /// <summary>
        /// The key of the ZDO bool that holds the shared overload flag; the local owner writes it
        /// and remote copies read it.
        /// </summary>
        internal static readonly int OverloadZdoHash =
            StringExtensionMethods.GetStableHashCode("LNE_OrcovilFelOverloadVisual");
        internal static readonly Color VeinColor = new Color(0.42f, 1f, 0.1f, 1f);

        /// <summary>
        /// Each call asks the kit for a material built on the shared texture, with additive
        /// blending.
        /// </summary>
        internal static Material VeinMaterial()
        {
            return LNE_RaceVfxKit.Mat(VeinTexture(), additive: true);
        }

        private static Texture2D VeinTexture()
        {
            if (_veins != null) return _veins;
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, mipChain: true)
            {
                name = "LNE_OrcovilFelVeins"
            };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            // The field is set before the pixels are filled in; any later call returns this same
            // object.
            _veins = texture;

            Color32[] pixels = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    float u = x / (float)TextureSize;
                    float v = y / (float)TextureSize;
                    // Three noise layers at scales 7, 15 and 3 with separate seeds: broad lobes,
                    // fine cracks, and a low-frequency mask for where cracks may appear.
                    float macroA = LNE_RaceVfxKit.Fbm(u * 7.0f + 3.1f, v * 7.0f + 1.7f, 41);
                    float macroB = LNE_RaceVfxKit.Fbm(u * 15.0f + 9.3f, v * 15.0f + 4.2f, 57);
                    float blotch = LNE_RaceVfxKit.Fbm(u * 3.0f + 11.0f, v * 3.0f + 2.0f, 63);
                    // Folding the noise around 0.5 gives a ridge that reaches 1 where the noise
                    // crosses its midpoint, so thin bright lines follow the noise contours.
                    float ridgeA = 1.0f - Mathf.Abs(macroA - 0.5f) * 2.0f;
                    float ridgeB = 1.0f - Mathf.Abs(macroB - 0.5f) * 2.0f;
                    // The high power keeps only the very tops of the ridges; for example ridgeA
                    // 0.9 gives about 0.098, while 0.7 gives almost nothing.
                    float lobes = Mathf.Pow(Mathf.Clamp01(ridgeA), 22.0f);
                    // The blotch mask is 0 at or below 0.38 and rises to 1 at 0.63, so cracks show
                    // only in some patches and at most 80 percent strength.
                    float cracks = Mathf.Pow(Mathf.Clamp01(ridgeB), 34.0f)
                        * Mathf.Clamp01((blotch - 0.38f) / 0.25f) * 0.8f;
                    // A softer power-7 halo adds a faint glow around each lobe; at ridgeA 0.9 it
                    // adds about 0.105, which gives an alpha of about 0.20.
                    float fracture = Mathf.Pow(Mathf.Clamp01(ridgeA), 7.0f) * 0.22f;
                    float alpha = Mathf.Clamp01(Mathf.Max(lobes, cracks) + fracture);
                    // Brightness never drops below 55 percent and rises with vein strength; at a
                    // strength of 0.098 it is about 151 out of 255.
                    byte heat = (byte)(255f * Mathf.Clamp01(0.55f + 0.45f * Mathf.Max(lobes, cracks)));
                    pixels[y * TextureSize + x] = new Color32(heat, heat, heat, (byte)(alpha * 255f));
                }
            }

            _veins.SetPixels32(pixels);
            // Mipmaps are rebuilt, then the CPU copy is released, so the pixels cannot be read or
            // changed after this point.
            _veins.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            Object.DontDestroyOnLoad(_veins);
            return _veins;
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            /// <summary>
            /// Adds the controller only if it is missing, so a second Awake on the same object does
            /// not stack overlays.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != null && __instance.GetComponent<LNE_OrcovilFelVeinsController>() == null)
                    __instance.gameObject.AddComponent<LNE_OrcovilFelVeinsController>();
            }
        }
    }

    internal sealed class LNE_OrcovilFelVeinsController : MonoBehaviour
    {
        private Player _player;
        private float _nextCheck;
        private bool _shown;
        private float _shownAt;
        /// <summary>
        /// Starts at -1, which matches neither 0 nor 1, so the first Publish always writes the
        /// flag.
        /// </summary>
        private int _published = -1;
        private SkinnedMeshRenderer _body;
        private SkinnedMeshRenderer _overlay;
        private GameObject _eyes;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            if (_player == null) return;

            // Death is checked every frame and not on the 0.25 s schedule, so the veins vanish at
            // once.
            if (_shown && _player.IsDead())
            {
                Hide();
                return;
            }

            // The other checks run at most four times a second. If Show found no body, _shown
            // stays false and the next check tries again.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.25f;
            bool shouldShow = Evaluate();
            if (shouldShow && !_shown) Show();
            else if (!shouldShow && _shown) Hide();
            else if (shouldShow &&
                     (_overlay == null || _body == null ||
                      !_body.gameObject.activeInHierarchy))
            {
                // El cuerpo del propietario pudo reconstruirse sin pasar por
                // nuestro ciclo de vida. Recreamos el overlay de forma idempotente.
                Hide();
                // Hide followed by Show rebuilds the overlay against the current body renderer.
                Show();
            }
        }

        /// <summary>
        /// El jugador local consulta el sistema de energía vil; los jugadores
        /// remotos leen la marca publicada en su ZDO.
        /// </summary>
        private bool Evaluate()
        {
            bool active = false;
            try
            {
                // Any failure, such as a missing network view, counts as not overloaded.
                if (LNE_OrcovilFelEnergySystem.IsOrcovil(_player) && !_player.IsDead())
                {
                    if (_player == Player.m_localPlayer)
                        active = LNE_OrcovilFelEnergySystem.IsFelOverloadedForVisuals(_player);
                    else
                    {
                        ZDO zdo = _player.m_nview != null && _player.m_nview.IsValid()
                            ? _player.m_nview.GetZDO() : null;
                        active = zdo != null && zdo.GetBool(LNE_OrcovilFelVeins.OverloadZdoHash, false);
                    }
                }
            }
            catch
            {
                active = false;
            }

            Publish(active);
            return active;
        }

        private void Publish(bool active)
        {
            // Only the local player publishes; Evaluate also runs for remote players, but their
            // calls end here.
            if (_player != Player.m_localPlayer) return;
            int value = active ? 1 : 0;
            // Writes to the ZDO only when the value changes. If a write is skipped because the
            // view is not owned, _published stays unchanged, so the write is retried on the next
            // check.
            if (value == _published) return;
            try
            {
                if (_player.m_nview == null || !_player.m_nview.IsValid() ||
                    !_player.m_nview.IsOwner()) return;
                _player.m_nview.GetZDO().Set(LNE_OrcovilFelVeins.OverloadZdoHash, active);
                _published = value;
            }
            catch
            {
                // La puerta local seguirá siendo determinista.
            }
        }

        private void Show()
        {
            _body = FindBody();
            // Without a body mesh nothing is built, and _shown stays false.
            if (_body == null || _body.sharedMesh == null) return;
            try
            {
                GameObject go = new GameObject("LNE_OrcovilFelVeins");
                go.transform.SetParent(_player.transform, false);
                go.layer = _body.gameObject.layer;

                // Sharing the body's mesh, bones and root bone makes the overlay deform with the
                // same skeleton and sit exactly on the skin.
                _overlay = go.AddComponent<SkinnedMeshRenderer>();
                _overlay.sharedMesh = _body.sharedMesh;
                _overlay.bones = _body.bones;
                _overlay.rootBone = _body.rootBone;
                _overlay.localBounds = _body.localBounds;
                _overlay.updateWhenOffscreen = true;
                _overlay.quality = _body.quality;
                _overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _overlay.receiveShadows = false;

                Material mat = LNE_OrcovilFelVeins.VeinMaterial();
                // One material slot per submesh, so every part of the body gets veins; a mesh that
                // reports zero submeshes still gets one slot.
                int count = Mathf.Max(1, _body.sharedMesh.subMeshCount);
                Material[] mats = new Material[count];
                for (int i = 0; i < count; i++) mats[i] = mat;
                _overlay.sharedMaterials = mats;
                CopyBlendShapes();
                // Starts at intensity zero; LateUpdate fades it in.
                LNE_RaceVfxKit.Tint(_overlay, LNE_OrcovilFelVeins.VeinColor, 0f);

                _eyes = LNE_RaceVfxKit.EyeGlow(_player.transform, LNE_OrcovilFelVeins.VeinColor);
                _shown = true;
                _shownAt = Time.time;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[LNE Orcovil] Venas viles: " + ex.Message);
                // Removes whatever was already created before the failure.
                Hide();
            }
        }

        private void Hide()
        {
            // Resets every reference, so Show can be called again at once.
            if (_overlay != null) Object.Destroy(_overlay.gameObject);
            _overlay = null;
            if (_eyes != null) Object.Destroy(_eyes);
            _eyes = null;
            _body = null;
            _shown = false;
        }

        private void LateUpdate()
        {
            if (!_shown || _overlay == null) return;
            if (!_overlay.enabled) _overlay.enabled = true;

            float now = Time.time;
            // Fades in over 1.4 s: half brightness 0.7 s after Show.
            float ramp = Mathf.Clamp01((now - _shownAt) / 1.4f);
            float phase = Mathf.Repeat(now, 1.1f);
            // A heartbeat with a 1.1 s period: a strong pulse at 0.08 s and a weaker one at 0.32
            // s. The multiplier is about 1.4 at the first peak, about 1.10 at the second, and 0.55
            // between beats.
            float heartbeat = Mathf.Exp(-Mathf.Pow((phase - 0.08f) / 0.07f, 2f)) +
                              0.65f * Mathf.Exp(-Mathf.Pow((phase - 0.32f) / 0.08f, 2f));
            LNE_RaceVfxKit.Tint(_overlay, LNE_OrcovilFelVeins.VeinColor, ramp * (0.55f + 0.85f * heartbeat));
            // Copied every frame after animation, so facial or body blend shapes on the overlay
            // match the body.
            CopyBlendShapes();
        }

        private void CopyBlendShapes()
        {
            if (_body == null || _overlay == null || _body.sharedMesh == null) return;
            int shapes = _body.sharedMesh.blendShapeCount;
            for (int i = 0; i < shapes; i++) _overlay.SetBlendShapeWeight(i, _body.GetBlendShapeWeight(i));
        }

        // Elige un único renderer de carne: el de más vértices, descartando
        // por nombre ojos, dientes, pelo y otras mallas auxiliares.
        private SkinnedMeshRenderer FindBody()
        {
            // The visual root is the first active transform whose name has the LNE_RaceVisual_
            // prefix and contains Orcovil, ignoring case; with no such root there is no body.
            Transform root = null;
            foreach (Transform child in _player.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child.name.StartsWith("LNE_RaceVisual_", System.StringComparison.Ordinal) &&
                    child.name.IndexOf("Orcovil", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    child.gameObject.activeInHierarchy)
                {
                    root = child;
                    break;
                }
            }
            if (root == null) return null;
            SkinnedMeshRenderer best = null;
            int bestVertices = 0;
            // Passing false skips inactive renderers; disabled renderers and renderers without a
            // mesh are also skipped below.
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (renderer == null || !renderer.enabled || renderer.sharedMesh == null) continue;
                string name = renderer.name.ToLowerInvariant();
                if (name.Contains("puas") || name.Contains("eye") || name.Contains("ojo") ||
                    name.Contains("teeth") || name.Contains("diente") || name.Contains("hair") ||
                    name.Contains("pelo") || name.Contains("beard") || name.Contains("barba") ||
                    name.Contains("ceja") || name.Contains("brow")) continue;
                int vertices = renderer.sharedMesh.vertexCount;
                // Strictly greater, so on a tie the first renderer wins; meshes with zero vertices
                // are never chosen.
                if (vertices > bestVertices) { best = renderer; bestVertices = vertices; }
            }
            return best;
        }

        /// <summary>
        /// Destroying the player also destroys the overlay and the eye glow.
        /// </summary>
        private void OnDestroy() { Hide(); }
    }
}
