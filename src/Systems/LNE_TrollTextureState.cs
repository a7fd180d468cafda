/*
 * Records, for each material slot on a troll prefab's non-accessory renderers, the original main
 * textures and property block, then overrides those textures through property blocks with a
 * selected skin and optional paint. SetSelection skips repeated identical selections and calls
 * Apply. Update re-applies the stored selection every 0.1 seconds of unscaled time while overrides
 * are in effect. Apply takes painted textures from LNE_TrollPaintCache per slot and property, and
 * releases them when inputs change, when the override is dropped, or on destroy. Non-body slots
 * also get their armor maps set to a shared transparent texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>Keeps the selected troll skin on the prefab's original renderers.</summary>
    internal sealed class LNE_TrollTextureState : MonoBehaviour
    {
        /// <summary>
        /// Holds one entry per material index that has a _MainTex or _BaseMap. It is filled only in
        /// Awake, so renderers added later are never touched.
        /// </summary>
        private readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Scratch block reused to read and write every slot, so Apply allocates no blocks per
        /// call.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        /// <summary>
        /// True when the last Apply left overrides on the renderers. It gates Update and lets Apply
        /// return early when nothing was or is applied.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Lazily created 1x1 transparent texture shared by all instances and kept across scene
        /// loads.
        /// </summary>
        private static Texture2D _clearArmor;
        private static readonly int[] ArmorMaps = { Shader.PropertyToID("_ChestTex"),
                                                    Shader.PropertyToID("_ChestBumpMap"),
                                                    Shader.PropertyToID("_LegsTex"), Shader.PropertyToID("_LegsBumpMap") };
        /// <summary>
        /// The last selection, kept so Update can push it again.
        /// </summary>
        private bool _skinActive, _female;
        private Texture _body, _other, _eyes;
        private int _paint;
        private float _nextRefresh;
        /// <summary>
        /// Makes the first SetSelection always apply, even when it equals the field defaults.
        /// </summary>
        private bool _hasSelection;

        private void Awake()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(includeInactive: true))
            {
                if (LNE_TrollAccessories.IsAccessoryRenderer(renderer.transform)) continue;
                string name = renderer.name.ToLowerInvariant();
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; ++i)
                {
                    Material mat = mats[i];
                    if (mat == null) continue;
                    Slot slot = new Slot { Renderer = renderer, Index = i,
                        Face = name == "caratroll" || name.StartsWith("caratrollf") || name.StartsWith("caratrollmujer"),
                        Body = LNE_TrollAppearance.TextureRole(name, mat.name, false) == 1,
                        FemaleEyes = LNE_TrollAppearance.TextureRole(name, mat.name, true) == 0,
                        OriginalBlock = new MaterialPropertyBlock() };
                    // Snapshot restored whole when the override is removed from this slot.
                    renderer.GetPropertyBlock(slot.OriginalBlock, i);
                    renderer.GetPropertyBlock(_block, i);
                    foreach (string property in new[] { "_MainTex", "_BaseMap" })
                    {
                        int id = Shader.PropertyToID(property);
                        // The value already in the renderer's property block wins over the
                        // material's texture, so an existing block override counts as the
                        // original.
                        if (mat.HasProperty(id)) slot.Originals[id] = _block.GetTexture(id) ?? mat.GetTexture(id);
                    }
                    if (slot.Originals.Count > 0) _slots.Add(slot);
                }
            }
        }

        private void Update()
        {
            // Unscaled time keeps the refresh running while the game is paused.
            if (!_active || Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.1f;
            Apply(_skinActive, _body, _other, _female, _paint, _eyes);
        }

        private sealed class Slot
        {
            internal Renderer Renderer;
            internal int Index;
            internal bool Body;
            internal bool Face;
            internal bool FemaleEyes;
            internal MaterialPropertyBlock OriginalBlock;
            internal readonly Dictionary<int, LNE_TrollPaintCache.Entry> Paint = new Dictionary<int, LNE_TrollPaintCache.Entry>();
            internal readonly Dictionary<int, Texture> Originals = new Dictionary<int, Texture>();
        }

        private static void Release(Slot slot)
        {
            foreach (LNE_TrollPaintCache.Entry entry in slot.Paint.Values) LNE_TrollPaintCache.Release(entry);
            slot.Paint.Clear();
        }

        private void OnDestroy()
        {
            foreach (Slot slot in _slots) Release(slot);
        }

        internal void SetSelection(bool active, Texture body, Texture other, bool female, int paint = 0,
                                   Texture eyes = null)
        {
            // Normalized before comparing, so paint values that normalize alike count as
            // unchanged.
            paint = LNE_TrollPaint.Normalize(paint, female);
            if (_hasSelection && _skinActive == active && _body == body && _other == other &&
                _female == female && _paint == paint && _eyes == eyes) return;
            _hasSelection = true;
            Apply(active, body, other, female, paint, eyes);
            _nextRefresh = Time.unscaledTime + 0.1f;
        }

        internal void Apply(bool active, Texture body, Texture other, bool female, int paint = 0, Texture eyes = null)
        {
            paint = LNE_TrollPaint.Normalize(paint, female);
            _eyes = eyes;
            _skinActive = active; _body = body; _other = other; _female = female; _paint = paint;
            // Something is applied when a skin is active or paint is nonzero. For example, active
            // false with paint 2 keeps the original textures but still paints them.
            bool applied = active || paint != 0;
            if (!applied && !_active) return;
            foreach (Slot slot in _slots)
            {
                if (slot.Renderer == null) continue;
                // Female eye slots fall back to their original block whenever no eye texture is in
                // use, and so does every slot once nothing is applied.
                if (!applied || (female && slot.FemaleEyes && (!active || eyes == null)))
                {
                    Release(slot);
                    // An empty snapshot becomes null, which clears the slot's block entirely.
                    slot.Renderer.SetPropertyBlock(slot.OriginalBlock.isEmpty ? null : slot.OriginalBlock, slot.Index);
                    continue;
                }
                slot.Renderer.GetPropertyBlock(_block, slot.Index);
                foreach (KeyValuePair<int, Texture> item in slot.Originals)
                {
                    // With the skin active, female eye slots take the eye texture, body slots the
                    // body texture and all other slots the other texture. Otherwise the recorded
                    // original is repainted.
                    Texture source = active ? (female && slot.FemaleEyes ? eyes :
                                     slot.Body ? body : other) : item.Value;
                    // Eye slots and slots that are neither body nor face get choice 0 and are left
                    // unpainted. The ink value is computed for every slot.
                    int choice = female && slot.FemaleEyes ? 0 : slot.Body ? LNE_TrollPaint.Choice(paint, 1, female) :
                                 slot.Face ? LNE_TrollPaint.Choice(paint, 0, female) : 0; int ink = LNE_TrollPaint.Choice(paint, 2, female);
                    Texture result = source;
                    LNE_TrollPaintCache.Entry cached;
                    slot.Paint.TryGetValue(item.Key, out cached);
                    // A cached entry is dropped when painting stops or when any input it was built
                    // from differs, so each slot property holds at most one cache reference.
                    if (cached != null && (choice == 0 || cached.Source != source || cached.Choice != choice || cached.Body != slot.Body ||
                        (cached.Female != female) || cached.Ink != ink))
                    {
                        LNE_TrollPaintCache.Release(cached);
                        slot.Paint.Remove(item.Key);
                        cached = null;
                    }
                    if (cached == null && choice != 0 && source != null)
                    {
                        cached = LNE_TrollPaintCache.Acquire(source, slot.Body, choice, female, 0, ink, false);
                        slot.Paint[item.Key] = cached;
                    }
                    // Falls back to the unpainted source when there is no entry or the entry has
                    // no result.
                    _block.SetTexture(item.Key, cached != null && cached.Result != null ? (Texture)cached.Result : source);
                }
                if (!slot.Body)
                {
                    if (_clearArmor == null)
                    {
                        _clearArmor = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "LNE_TrollClearArmor" };
                        _clearArmor.SetPixel(0, 0, Color.clear);
                        _clearArmor.Apply(false, true);
                        DontDestroyOnLoad(_clearArmor);
                    }
                    // Set after the main textures, so every non-body slot shows no armor maps
                    // regardless of the material.
                    foreach (int id in ArmorMaps) _block.SetTexture(id, _clearArmor);
                }
                slot.Renderer.SetPropertyBlock(_block, slot.Index);
            }
            // Recorded last, so a later call with nothing applied still restores the renderers
            // once.
            _active = applied;
        }
    }
}
