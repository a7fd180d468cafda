/*
 * Makes the shadowstep effect visible to every client and draws it. A per-player relay registers a
 * string RPC on the player's net view once that view is valid, and registers again whenever a
 * different view appears. When the view's owner calls Send, the payload is broadcast and handed to
 * LNE_DrowShadowstep.Receive together with the player the relay is attached to. A static helper
 * builds the effects from transient roots: mist clouds at both ends, wisps spaced along the path,
 * a landing flash, an ambush spark burst, and a procedurally drawn icon that is cached after the
 * first build.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ObleTo
{
    /// <summary>
    /// Registers the shadowstep effect RPC on the player's net view and relays it to every peer.
    /// </summary>
    internal sealed class LNE_DrowShadowRelay : MonoBehaviour
    {
        private Player _player;
        private ZNetView _registered;

        private void Awake() => _player = GetComponent<Player>();
        private void Update() => TryRegister();

        private void TryRegister()
        {
            ZNetView nv = _player != null ? _player.m_nview : null;
            // The early return makes later Update calls cost nothing once a view is registered,
            // while a new or replaced view still gets registered.
            if (nv == null || !nv.IsValid() || nv == _registered) return;
            // Registration errors are swallowed but the view is still marked as registered, so a
            // failed registration is not retried for that view.
            try { nv.Register<string>("LNE_Drow_Shadowstep_V1", RPC_Fx); } catch { }
            _registered = nv;
        }

        internal void Send(string payload)
        {
            // Registering here covers a Send that arrives before any Update has run.
            TryRegister();
            ZNetView nv = _player != null ? _player.m_nview : null;
            // Only the owner of the view broadcasts; every other caller returns silently.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            try { nv.InvokeRPC(ZNetView.Everybody, "LNE_Drow_Shadowstep_V1", payload); } catch { }
        }

        private void RPC_Fx(long sender, string payload)
        {
            // Exceptions from Receive are logged as warnings instead of propagating into the RPC
            // dispatch.
            try { LNE_DrowShadowstep.Receive(_player, payload); }
            catch (Exception e) { Debug.LogWarning("[LNE Drow] RPC: " + e.Message); }
        }
    }

    /// <summary>The shadowstep visuals: a cloud under the starting point, wisps along the path, a larger
    /// cloud and a violet flash at the landing point, a spark burst for the ambush, and the ability icon.</summary>
    internal static class LNE_DrowShadowVfx
    {
        private static Sprite _icon;

        internal static void Step(Vector3 from, Vector3 to)
        {
            Cloud(from, 1f, 2.2f);
            Vector3 a = from + Vector3.up;
            Vector3 b = to + Vector3.up;
            float span = Vector3.Distance(a, b);
            // Roughly one puff per 1.1 units, clamped to 2–18. For example, a span of 11 gives 10,
            // so wisps are placed at i = 1 to 9. The endpoints are skipped because the clouds
            // cover them, and even a very short jump still gets one wisp at the midpoint.
            int puffs = Mathf.Clamp(Mathf.RoundToInt(span / 1.1f), 2, 18);
            // Each later wisp lives 0.04 s longer, so i = 9 lasts 1.11 s and the trail lingers
            // toward the landing end.
            for (int i = 1; i < puffs; i++) Wisp(Vector3.Lerp(a, b, i / (float)puffs), 0.75f + i * 0.04f);
            Cloud(to, 1.3f, 2.6f);
            LNE_RaceVfxKit.Flash(to + Vector3.up, LNE_DrowShadowstep.Violet, 4f, 1.2f, 0.35f);
        }

        private static void Cloud(Vector3 feet, float size, float seconds)
        {
            Vector3 ground = LNE_RaceVfxKit.GroundPoint(feet);
            // The root is given 1.5 s more than the longest particle life, which is the value
            // passed as seconds.
            GameObject root = LNE_RaceVfxKit.Transient("LNE_DrowShadowCloud", ground, seconds + 1.5f);
            // Particle count and radius scale with size: the landing cloud's 1.3 gives a burst of
            // 18 and a radius of 0.65, against 14 and 0.5 at the start.
            LNE_GlyphVfx.Flipbook(root.transform, "Mist", new LNE_RaceVfxKit.Spec
            {
                Additive = false, A = LNE_DrowShadowstep.Mist, B = LNE_DrowShadowstep.MistDeep,
                Loop = false, Burst = Mathf.RoundToInt(14f * size), LifeMin = seconds * 0.6f, LifeMax = seconds,
                SpeedMin = 0.2f, SpeedMax = 0.9f * size, SizeMin = 0.8f * size, SizeMax = 1.4f * size,
                UpVelocity = 0.45f, Radius = 0.5f * size, Position = new Vector3(0f, 0.7f, 0f),
                ShapeScale = new Vector3(1f, 1.6f, 1f), Max = 40, Spin = 25f, Noise = 0.25f
            }, LNE_GlyphVfx.SmokeSheet(), LNE_GlyphVfx.SmokeFade(0.1f),
               LNE_GlyphVfx.Curve(new[] { 0f, 0.6f, 1f, 1.6f }));
            LNE_RaceVfxKit.Emitter(root.transform, "Motes", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true,
                A = new Color(0.62f, 0.26f, 1f, 0.9f), B = new Color(0.3f, 0.08f, 0.55f, 0.7f),
                Loop = false, Burst = Mathf.RoundToInt(16f * size), LifeMin = 0.6f, LifeMax = 1.2f,
                SpeedMin = 0.2f, SpeedMax = 1.2f, SizeMin = 0.03f, SizeMax = 0.07f, UpVelocity = 0.8f,
                Radius = 0.45f * size, Position = new Vector3(0f, 0.8f, 0f), Max = 30, FadeIn = 0.05f
            });
            LNE_RaceVfxKit.ShockRing(ground, 2.2f * size, new Color(0.42f, 0.16f, 0.7f, 0.65f), 0.4f);
        }

        private static void Wisp(Vector3 point, float seconds)
        {
            GameObject root = LNE_RaceVfxKit.Transient("LNE_DrowShadowWisp", point, seconds + 1.2f);
            LNE_GlyphVfx.Flipbook(root.transform, "Wisp", new LNE_RaceVfxKit.Spec
            {
                Additive = false, A = LNE_DrowShadowstep.Mist, B = LNE_DrowShadowstep.MistDeep,
                Loop = false, Burst = 3, LifeMin = seconds * 0.7f, LifeMax = seconds,
                SpeedMin = 0f, SpeedMax = 0.3f, SizeMin = 0.6f, SizeMax = 0.95f, UpVelocity = 0.2f,
                Radius = 0.25f, Max = 4, Spin = 30f, Noise = 0.2f
            }, LNE_GlyphVfx.SmokeSheet(), LNE_GlyphVfx.SmokeFade(0.05f), LNE_GlyphVfx.Curve(new[] { 0f, 0.7f, 1f, 1.5f }));
        }

        internal static void Ambush(Vector3 point)
        {
            GameObject root = LNE_RaceVfxKit.Transient("LNE_DrowAmbush", point, 1.5f);
            LNE_RaceVfxKit.Emitter(root.transform, "Burst", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true,
                A = LNE_DrowShadowstep.Violet, B = new Color(0.25f, 0.05f, 0.4f, 0.9f),
                Loop = false, Burst = 16, LifeMin = 0.25f, LifeMax = 0.5f, SpeedMin = 2f, SpeedMax = 4.5f,
                SizeMin = 0.05f, SizeMax = 0.11f, Radius = 0.1f, Max = 20, Stretch = true, FadeIn = 0.02f
            });
            LNE_RaceVfxKit.Flash(point, LNE_DrowShadowstep.Violet, 3f, 1.4f, 0.25f);
        }

        internal static Sprite IconSprite()
        {
            // The texture is built only on the first call and the same sprite is returned
            // afterwards.
            if (_icon != null) return _icon;
            const int px = 64;
            Texture2D t = new Texture2D(px, px, TextureFormat.RGBA32, false) { name = "LNE_DrowShadowstepIcon" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] pix = new Color[px * px];
            for (int y = 0; y < px; y++)
                for (int x = 0; x < px; x++)
                {
                    // Pixel centres are mapped to the range −1 to 1. For example, x = 0 gives
                    // 0.5/64·2−1 ≈ −0.984.
                    float u = (x + 0.5f) / px * 2f - 1f;
                    float v = (y + 0.5f) / px * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // A dark disc with a violet swirl that fades towards the rim.
                    float angle = Mathf.Atan2(v, u);
                    // The angle term gives three arms, and adding r·9 twists them into a spiral.
                    float swirl = 0.5f + 0.5f * Mathf.Sin(angle * 3f + r * 9f);
                    // Alpha is fully opaque out to r ≈ 0.867, where (0.95−r)·12 reaches 1, then
                    // fades to zero at r = 0.95. Pixels in the corners are transparent.
                    float alpha = Mathf.Clamp01((0.95f - r) * 12f);
                    Color dark = new Color(0.07f, 0.02f, 0.11f, 1f);
                    Color light = new Color(0.62f, 0.28f, 1f, 1f);
                    // The swirl's pull toward violet is scaled by 1−r, so it is strongest near the
                    // centre, at most 0.9, and fades to dark at the rim.
                    Color c = Color.Lerp(dark, light, swirl * Mathf.Clamp01(1f - r) * 0.9f);
                    c.a = alpha;
                    pix[y * px + x] = c;
                }
            t.SetPixels(pix);
            t.Apply();
            // The sprite uses the whole texture with a centred pivot and 100 pixels per unit.
            _icon = Sprite.Create(t, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f), 100f);
            return _icon;
        }
    }
}
