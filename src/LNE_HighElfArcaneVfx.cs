/*
 * Draws arcane textures procedurally on the CPU (a twelve-rune atlas, a radial glow, a notched
 * ring and a streak), each built on first request and cached in static fields along with its
 * additive material and quad meshes. The builders assemble effects from double-sided quads under
 * one root object. They colour the quads either through Tint's shared property block or by passing
 * a palette to LNE_ArcaneBurst, and they hand animation to burst, charge-orb, projectile-glow and
 * billboard components. The projectile, charge-orb and cast-spark builders return their root, and
 * PaintBarrierCastSpark later updates the spark from the charge progress. Impacts, barrier hits,
 * breaks and cast landings return nothing.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObleTo
{
    /// <summary>
    /// Procedural high-elf arcane visuals: rune, glow, ring and streak textures
    /// generated once at runtime and shared by projectiles, charge orbs,
    /// impacts and barrier effects.
    /// </summary>
    internal static class LNE_HighElfArcaneVfx
    {
        /// <summary>
        /// Palette used throughout: SelfColor for the caster's own barrier effects, AllyColor for
        /// hits on an ally barrier, GreaterColor for greater shots and breakdowns, and
        /// ProjectileColor for ordinary shots and the charge orb's first paint.
        /// </summary>
        internal static readonly Color SelfColor = new Color(0.36f, 0.66f, 1f);
        internal static readonly Color AllyColor = new Color(0.32f, 0.95f, 0.88f);
        internal static readonly Color GreaterColor = new Color(0.78f, 0.42f, 1f);
        internal static readonly Color ProjectileColor = new Color(0.30f, 0.82f, 1f);

        /// <summary>
        /// Twelve runes at 64 pixels each fill three rows of four in the 256-pixel atlas, so the
        /// top row of cells stays fully transparent.
        /// </summary>
        private const int RuneCount = 12;
        private const int RuneCell = 64;

        /// <summary>
        /// Lazily built caches. Each getter checks them with Unity's overloaded null test, so an
        /// object destroyed elsewhere reads as null and is rebuilt on the next request.
        /// </summary>
        private static Texture2D _runeAtlas, _glow, _ring, _streak;
        /// <summary>
        /// One quad per atlas cell, all created together on the first RuneQuad call.
        /// </summary>
        private static Mesh[] _runeQuads;
        private static Mesh _quad;
        private static Material _additive, _additiveGlow, _additiveRing, _additiveStreak;

        // Polyline strokes per rune, in a 0..1 cell with a small margin.
        private static readonly float[][] RuneStrokes = new[]
        {
            new[] {0.35f,0f, 0.35f,1f, 0.35f,.58f, 0.75f,.86f, 0.35f,.84f, 0.70f,1f },
            new[] {0.30f,0f, 0.30f,1f, 0.30f,1f, 0.70f,.70f, 0.70f,.70f, 0.70f,0f },
            new[] {0.35f,0f, 0.35f,1f, 0.35f,.75f, 0.70f,.50f, 0.70f,.50f, 0.35f,.25f },
            new[] {0.35f,0f, 0.35f,1f, 0.35f,1f, 0.70f,.76f, 0.35f,.74f, 0.70f,.50f },
            new[] {0.35f,0f, 0.35f,1f, 0.35f,1f, 0.70f,.78f, 0.70f,.78f, 0.35f,.55f, 0.35f,.55f, 0.72f,0f },
            new[] {0.66f,1f, 0.30f,.50f, 0.30f,.50f, 0.66f,0f },
            new[] {0.50f,0f, 0.50f,1f, 0.50f,.55f, 0.20f,.95f, 0.50f,.55f, 0.80f,.95f },
            new[] {0.50f,0f, 0.50f,1f, 0.50f,1f, 0.20f,.70f, 0.50f,1f, 0.80f,.70f },
            new[] {0.66f,1f, 0.30f,.62f, 0.30f,.62f, 0.70f,.38f, 0.70f,.38f, 0.34f,0f },
            new[] {0.30f,0f, 0.30f,1f, 0.70f,0f, 0.70f,1f, 0.30f,.66f, 0.70f,.34f },
            new[] {0.30f,0f, 0.30f,1f, 0.70f,0f, 0.70f,1f, 0.30f,1f, 0.50f,.74f, 0.50f,.74f, 0.70f,1f },
            new[] {0.50f,1f, 0.22f,.66f, 0.22f,.66f, 0.72f,0f, 0.50f,1f, 0.78f,.66f, 0.78f,.66f, 0.28f,0f },
        };

        private static Texture2D NewTexture(int w, int h, string name)
        {
            // Mipmaps are enabled here and filled by Apply after the pixels are written. Clamp
            // wrapping keeps bilinear sampling at a border from pulling in the opposite edge.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 2;
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }

        /// <summary>
        /// Distance from point p to segment a-b. It projects p onto the segment and clamps the
        /// parameter to 0..1 so the nearest point stays between the endpoints. Example: p (0.5,
        /// 0.5), a (0, 0), b (1, 0) gives t = 0.5, nearest point (0.5, 0) and distance 0.5.
        /// </summary>
        private static float SegmentDistance(float px, float py, float ax, float ay, float bx, float by)
        {
            float ux = bx - ax, uy = by - ay;
            float lenSq = ux * ux + uy * uy;
            // A segment shorter than about 0.001 has no usable direction, so t is 0 and the
            // distance is measured to a.
            float t = lenSq > 0.000001f ? Mathf.Clamp01(((px - ax) * ux + (py - ay) * uy) / lenSq) : 0f;
            float dx = ax + t * ux - px, dy = ay + t * uy - py;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// 256x256 atlas of the twelve runes in 64-pixel cells, four per row.
        /// Distance to the strokes gives a hard core and a soft fringe; alpha is
        /// the coverage.
        /// </summary>
        private static Texture2D RuneAtlas()
        {
            if (_runeAtlas != null) return _runeAtlas;
            _runeAtlas = NewTexture(256, 256, "LNE_ArcaneRunes");
            var pixels = new Color32[256 * 256];
            for (int rune = 0; rune < RuneCount; rune++)
            {
                // Cell origin in the atlas: rune 5 sits at column 1, row 1, so ox = oy = 64. Row 0
                // of the pixel array is the bottom of the texture, which matches the UV rects
                // built in RuneQuad.
                int ox = (rune % 4) * RuneCell, oy = (rune / 4) * RuneCell;
                var stroke = RuneStrokes[rune];
                for (int cy = 0; cy < RuneCell; cy++)
                {
                    for (int cx = 0; cx < RuneCell; cx++)
                    {
                        // Maps pixel centres into stroke space with a 9-pixel margin. Pixel 9
                        // lands near 0 and pixel 55 near 1 (9 + 46), so strokes on the cell edge
                        // keep room for their fringe before the neighbouring cell begins.
                        float u = (cx + 0.5f - 9f) / 46f, v = (cy + 0.5f - 9f) / 46f;
                        // Starts far beyond any stroke, so a rune with no complete segment comes
                        // out blank.
                        float dist = 9f;
                        // Strokes are read as independent segments of four floats each (ax, ay,
                        // bx, by). A trailing group of fewer than four values is skipped.
                        for (int seg = 0; seg + 3 < stroke.Length; seg += 4)
                            dist = Mathf.Min(dist, SegmentDistance(u, v, stroke[seg], stroke[seg + 1], stroke[seg + 2], stroke[seg + 3]));
                        // Back in pixels: the core is fully on within 1.2 pixels of a stroke and
                        // gone at 2.2, giving a one-pixel antialiased edge. The Gaussian fringe
                        // starts at 0.55 and falls to about 0.21 at 5 pixels. Brightness runs from
                        // 140 in the bare fringe up to 255 in the core.
                        float d = dist * 46f;
                        float core = Mathf.Clamp01(2.2f - d); // hard core
                        float fringe = Mathf.Exp(-(d * d) / 26f) * 0.55f; // soft fringe
                        float coverage = Mathf.Clamp01(Mathf.Max(core, fringe));
                        byte bright = (byte)(255f * Mathf.Clamp01(0.55f + core * 0.45f));
                        pixels[(oy + cy) * 256 + ox + cx] = new Color32(bright, bright, bright, (byte)(coverage * 255f));
                    }
                }
            }
            _runeAtlas.SetPixels32(pixels);
            // Apply(true, true) rebuilds the mipmaps and drops the CPU copy, so the pixels cannot
            // be read or rewritten afterwards. The same call ends each generator here.
            _runeAtlas.Apply(true, true);
            return _runeAtlas;
        }

        /// <summary>Soft centered glow: white core, fading halo.</summary>
        internal static Texture2D Glow()
        {
            if (_glow != null) return _glow;
            _glow = NewTexture(RuneCell, RuneCell, "LNE_ArcaneGlow");
            var pixels = new Color32[RuneCell * RuneCell];
            for (int cy = 0; cy < RuneCell; cy++)
            {
                for (int cx = 0; cx < RuneCell; cx++)
                {
                    // Pixel centres are mapped to -1..1, so dist is 0 at the centre and 1 at the
                    // edge midpoints. The corners lie beyond 1 and come out transparent.
                    float dx = (cx + 0.5f) / RuneCell * 2f - 1f;
                    float dy = (cy + 0.5f) / RuneCell * 2f - 1f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - dist);
                    // Bends the linear falloff into a softer curve. Example: dist 0.5 gives a =
                    // 0.5, then 0.25 * 0.8 = 0.2, which is alpha 51.
                    a = a * a * (0.6f + 0.4f * a);
                    pixels[cy * RuneCell + cx] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            _glow.SetPixels32(pixels);
            _glow.Apply(true, true);
            return _glow;
        }

        /// <summary>Energy ring: bright band, soft inner band, twenty-four notches.</summary>
        internal static Texture2D Ring()
        {
            if (_ring != null) return _ring;
            const int size = 128;
            _ring = NewTexture(size, size, "LNE_ArcaneRing");
            var pixels = new Color32[size * size];
            for (int cy = 0; cy < size; cy++)
            {
                for (int cx = 0; cx < size; cx++)
                {
                    float dx = (cx + 0.5f) / size * 2f - 1f;
                    float dy = (cy + 0.5f) / size * 2f - 1f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Three terms are summed and clamped. The main band peaks at radius 0.82 and
                    // is about 0.16 at 0.9. A fainter inner band at 0.64 is capped at 0.45.
                    // Notches sit at radius 0.73.
                    float band = Mathf.Exp(-((dist - 0.82f) * (dist - 0.82f)) / 0.0035f);
                    float inner = Mathf.Exp(-((dist - 0.64f) * (dist - 0.64f)) / 0.0008f) * 0.45f;
                    float angle = Mathf.Atan2(dy, dx);
                    // |cos(12 * angle)| peaks wherever 12 * angle is a multiple of pi, which gives
                    // 24 peaks around the circle. Raising it to the 24th power narrows each peak
                    // into a short notch.
                    float notch = Mathf.Pow(Mathf.Abs(Mathf.Cos(angle * 12f)), 24f) * Mathf.Exp(-((dist - 0.73f) * (dist - 0.73f)) / 0.0015f) * 0.8f;
                    // Everything past radius 0.98 is forced transparent, so the band's tail never
                    // reaches the clamped texture edge.
                    float a = dist > 0.98f ? 0f : Mathf.Clamp01(band + inner + notch);
                    pixels[cy * size + cx] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            _ring.SetPixels32(pixels);
            _ring.Apply(true, true);
            return _ring;
        }

        /// <summary>8x32 vertical streak fading towards both ends.</summary>
        private static Texture2D Streak()
        {
            if (_streak != null) return _streak;
            _streak = NewTexture(8, 32, "LNE_ArcaneStreak");
            var pixels = new Color32[8 * 32];
            for (int cy = 0; cy < 32; cy++)
            {
                // Alpha depends only on the row. along runs -1..1, and exp(-4 * along^2) gives
                // about 254 in the middle rows and about 5 in the end rows. All eight columns
                // share the value.
                float along = (cy + 0.5f) / 32f * 2f - 1f;
                byte alpha = (byte)(Mathf.Exp(-along * along * 4f) * 255f);
                for (int cx = 0; cx < 8; cx++)
                    pixels[cy * 8 + cx] = new Color32(255, 255, 255, alpha);
            }
            _streak.SetPixels32(pixels);
            _streak.Apply(true, true);
            return _streak;
        }

        /// <summary>Additive material for one of the generated textures.</summary>
        private static Material NewMaterial(Texture texture, string name) => LNE_RaceVfxKit.Mat(texture, true);
        /// <summary>
        /// Each getter builds its texture on first use and caches the material. One material
        /// instance is shared by every quad that uses it, so per-object colour goes through Tint's
        /// property block or the burst palette rather than the material itself.
        /// </summary>
        private static Material RuneMaterial() => _additive != null ? _additive : (_additive = NewMaterial(RuneAtlas(), "LNE_ArcaneRunesMat"));
        private static Material GlowMaterial() => _additiveGlow != null ? _additiveGlow : (_additiveGlow = NewMaterial(Glow(), "LNE_ArcaneGlowMat"));
        private static Material RingMaterial() => _additiveRing != null ? _additiveRing : (_additiveRing = NewMaterial(Ring(), "LNE_ArcaneRingMat"));
        private static Material StreakMaterial() => _additiveStreak != null ? _additiveStreak : (_additiveStreak = NewMaterial(Streak(), "LNE_ArcaneStreakMat"));

        /// <summary>
        /// Builds a unit quad in the local XY plane centred on the origin, so a transform scale of
        /// s makes it s units wide. The UV corners come from the given rect.
        /// </summary>
        private static Mesh Quad(Rect uv)
        {
            var mesh = new Mesh { name = "LNE_ArcaneQuad" };
            mesh.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            mesh.uv = new[] { new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMax, uv.yMin), new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMin, uv.yMax) };
            // Both windings are listed (0-2-1, 0-3-2 and 0-1-2, 0-2-3), so the quad draws from
            // either side even when back faces are culled.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            UnityEngine.Object.DontDestroyOnLoad(mesh);
            return mesh;
        }

        /// <summary>
        /// A single full-texture quad is shared by all glows and rings.
        /// </summary>
        private static Mesh FullQuad() => _quad != null ? _quad : (_quad = Quad(new Rect(0, 0, 1, 1)));

        private static Mesh RuneQuad(int rune)
        {
            if (_runeQuads == null)
            {
                _runeQuads = new Mesh[RuneCount];
                for (int i = 0; i < RuneCount; i++)
                    _runeQuads[i] = Quad(new Rect((i % 4) * 0.25f, (i / 4) * 0.25f, 0.25f, 0.25f));
            }
            // Wraps any int into 0..11, negatives included: 13 gives 1, and -1 gives (-1 + 12) %
            // 12 = 11.
            return _runeQuads[((rune % RuneCount) + RuneCount) % RuneCount];
        }

        /// <summary>
        /// One block is reused for every Tint call. It is loaded from the renderer first, so values
        /// already set on that renderer are kept.
        /// </summary>
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        /// <summary>
        /// Property IDs are looked up once rather than by string on each call.
        /// </summary>
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Tints a quad through a property block: _TintColor at half strength
        /// and _Color at full strength, alpha from the intensity.
        /// </summary>
        internal static void Tint(Renderer renderer, Color color, float intensity)
        {
            if (renderer == null) return;
            // A negative intensity is treated as 0. Intensity 1.6 gives _TintColor alpha 0.8 and
            // _Color alpha 1 (clamped); 0.9 gives 0.45 and 0.9.
            intensity = Mathf.Max(0f, intensity);
            renderer.GetPropertyBlock(Block);
            Block.SetColor(TintId, new Color(color.r * 0.5f, color.g * 0.5f, color.b * 0.5f, Mathf.Clamp01(0.5f * intensity)));
            Block.SetColor(ColorId, new Color(color.r, color.g, color.b, Mathf.Clamp01(intensity)));
            renderer.SetPropertyBlock(Block);
        }

        private static MeshRenderer NewQuad(string name, Transform parent, Mesh mesh, Material material, float size)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, the new object sits at the parent's origin with
            // identity rotation. The scale below then sizes it relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        internal static MeshRenderer NewRune(Transform parent, int rune, float size) => NewQuad("LNE_ArcaneRune", parent, RuneQuad(rune), RuneMaterial(), size);
        internal static MeshRenderer NewGlow(Transform parent, float size, bool billboard = true)
        {
            var mr = NewQuad("LNE_ArcaneGlow", parent, FullQuad(), GlowMaterial(), size);
            // An LNE_ArcaneBillboard is added only when billboard is true. NewRing and NewRune
            // never add one, so their callers add it themselves where wanted.
            if (billboard) mr.gameObject.AddComponent<LNE_ArcaneBillboard>();
            return mr;
        }
        internal static MeshRenderer NewRing(Transform parent, float size) => NewQuad("LNE_ArcaneRing", parent, FullQuad(), RingMaterial(), size);

        /// <summary>
        /// Projectile visual: a glow core and halo, orbiting runes, a trailing
        /// ribbon, dust sparks and a point light. Greater shots are violet,
        /// larger and carry an extra rune.
        /// </summary>
        internal static GameObject CreateProjectileVisual(Vector3 position, float diameter, bool greater)
        {
            // Diameter is floored at 0.12. Example with diameter 0.3: the core glow is 0.57, the
            // halo 1.26, and the runes 0.27 wide (0.33 if greater), orbiting at radius 0.375.
            diameter = Mathf.Max(0.12f, diameter);
            Color palette = greater ? GreaterColor : ProjectileColor;
            var root = new GameObject(greater ? "LNE_HighElfGreaterArcaneProjectile" : "LNE_HighElfArcaneProjectile");
            root.transform.position = position;

            // The core colour is 75% of the way to white, so ProjectileColor (0.30, 0.82, 1)
            // becomes about (0.83, 0.96, 1).
            Color core = Color.Lerp(palette, Color.white, 0.75f);
            var coreGlow = NewGlow(root.transform, diameter * 1.9f);
            Tint(coreGlow, core, 1.6f);
            var halo = NewGlow(root.transform, diameter * 4.2f);
            Tint(halo, palette, 0.9f);

            // Runes orbiting in a plane around the core.
            var orbit = new GameObject("LNE_ArcaneOrbit");
            orbit.transform.SetParent(root.transform, false);
            int runes = greater ? 3 : 2;
            for (int i = 0; i < runes; i++)
            {
                // Runes are spaced evenly: two at 0 and 180 degrees, or three at 0, 120 and 240.
                // Atlas indices are i * 5 + 1 for greater shots (1, 6, 11) and i * 5 + 3 otherwise
                // (3, 8).
                float angle = i * Mathf.PI * 2f / runes;
                var rune = NewRune(orbit.transform, i * 5 + (greater ? 1 : 3), diameter * (greater ? 1.1f : 0.9f));
                rune.transform.localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * diameter * 1.25f;
                rune.gameObject.AddComponent<LNE_ArcaneBillboard>();
                Tint(rune, palette, 1.1f);
            }
            // The orbit parent and the halo transform are handed to LNE_ArcaneProjectileGlow along
            // with the greater flag.
            root.AddComponent<LNE_ArcaneProjectileGlow>().Setup(orbit.transform, halo.transform, greater);

            // Trail: a ribbon fading from the pale palette colour.
            var trail = root.AddComponent<TrailRenderer>();
            // The trail lasts 0.26 s (0.38 s if greater). It tapers from full width to zero and
            // fades from a half-white head through the palette colour to transparent.
            trail.time = greater ? 0.38f : 0.26f;
            trail.minVertexDistance = 0.05f;
            trail.widthMultiplier = diameter * (greater ? 1.1f : 0.9f);
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.Lerp(palette, Color.white, 0.5f), 0f), new GradientColorKey(palette, 0.4f), new GradientColorKey(palette, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.45f, 0.45f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = grad;
            trail.sharedMaterial = StreakMaterial();
            trail.shadowCastingMode = ShadowCastingMode.Off;

            AddSparks(root.transform, palette, diameter, greater ? 22f : 14f);
            var light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = greater ? 4.5f : 3f;
            light.intensity = greater ? 2.4f : 1.6f;
            light.color = palette;
            light.shadows = LightShadows.None;
            return root;
        }

        /// <summary>Glow dust emitted per metre travelled, trailing the shot.</summary>
        private static void AddSparks(Transform parent, Color color, float diameter, float perMeter)
        {
            var go = new GameObject("LNE_ArcaneSparks");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added particle system can already be running. Stopping and clearing it
            // before configuration means the Play call at the end starts from these settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(diameter * 0.18f, diameter * 0.38f);
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.6f));
            // World space leaves particles where they were emitted. With rateOverTime 0 and a
            // per-distance rate (14 per metre, 22 if greater), sparks appear only while the parent
            // moves and stay behind it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At most 48 sparks are alive at once. The slight negative gravity lifts them while
            // their alpha fades from 1 to 0.
            main.maxParticles = 48;
            main.gravityModifier = -0.05f;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = perMeter;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = diameter * 0.35f;
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = grad;
            var sr = go.GetComponent<ParticleSystemRenderer>();
            sr.sharedMaterial = GlowMaterial();
            sr.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
        }

        /// <summary>
        /// Impact burst: an expanding glow and ring plus glow motes flung
        /// outward, scaled by the radius; used for hits and the breakdown.
        /// </summary>
        internal static void SpawnImpact(Vector3 point, float radius, bool greater, bool breakdown = false)
        {
            // A breakdown always uses the greater palette. radiusMul is twice the radius clamped
            // to 0.9..6.5, so radius 1 gives 2 and radius 0.2 gives the floor of 0.9.
            Color palette = breakdown ? GreaterColor : (greater ? GreaterColor : ProjectileColor);
            var root = new GameObject(breakdown ? "LNE_HighElfArcaneBreakdownVisual" : "LNE_HighElfArcaneImpact");
            root.transform.position = point;
            float radiusMul = Mathf.Clamp(radius * 2f, 0.9f, 6.5f);

            var core = NewGlow(root.transform, 0.3f);
            var ring = NewRing(root.transform, 0.3f);
            // The ring gets its billboard component here; the core glow already has one from
            // NewGlow.
            ring.gameObject.AddComponent<LNE_ArcaneBillboard>();
            var burst = root.AddComponent<LNE_ArcaneBurst>();
            burst.Setup(palette, 0.42f);
            burst.Add(core, 0.3f, radiusMul * 0.9f, 1.8f);
            burst.Add(ring, 0.3f, radiusMul * 1.15f, 1.3f);

            // Mote count: 22 for a breakdown, 18 for a greater hit and 12 otherwise.
            int runes = breakdown ? 22 : (greater ? 18 : RuneCount);
            for (int i = 0; i < runes; i++)
            {
                var mote = NewGlow(root.transform, 0.12f);
                var dir = UnityEngine.Random.onUnitSphere;
                // The vertical component is forced into 0.1..0.9 before normalizing, so every mote
                // heads upward as well as outward.
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f;
                // Speed scales with sqrt(radiusMul / 2). That is 1 at radiusMul 2 and about 1.8 at
                // the 6.5 cap, so larger impacts spread wider without the speed growing linearly.
                burst.AddMover(mote, dir.normalized * UnityEngine.Random.Range(2.2f, 4.6f) * Mathf.Sqrt(radiusMul * 0.5f), 1.2f, 0f);
            }
        }

        /// <summary>
        /// The charge orb: glow core, halo, ring and sparks drawn inward.
        /// </summary>
        internal static GameObject CreateChargeOrb(out LNE_ArcaneChargeOrbFx fx)
        {
            var root = new GameObject("LNE_HighElfArcaneChargeOrb");
            // The fx component receives every part it drives: core, halo, ring, the ring's
            // billboard as RingSpin, and the spark system.
            fx = root.AddComponent<LNE_ArcaneChargeOrbFx>();
            fx.Core = NewGlow(root.transform, 1.15f);
            fx.Halo = NewGlow(root.transform, 2.7f);
            fx.Ring = NewRing(root.transform, 2f);
            fx.RingSpin = fx.Ring.gameObject.AddComponent<LNE_ArcaneBillboard>();

            var sparks = new GameObject("LNE_ArcaneChargeSparks");
            sparks.transform.SetParent(root.transform, false);
            var ps = sparks.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.55f);
            // A negative start speed sends sparks emitted on the sphere surface (radiusThickness 0
            // means surface only) toward the centre. At 2.7 units/s for 0.5 s, a spark covers 1.35
            // of the 1.5 radius.
            main.startSpeed = new ParticleSystem.MinMaxCurve(-3.2f, -2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.26f);
            // Local space with hierarchy scaling makes the sparks shrink and grow with the root's
            // scale, which matters when BarrierCastSpark and PaintBarrierCastSpark scale the orb
            // down.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = 40;
            var emission = ps.emission;
            emission.rateOverTime = 26f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.5f;
            shape.radiusThickness = 0f;
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            // Alpha ramps from 0 to full at 35% of life and then fades out, so sparks do not pop
            // in at full strength on the surface.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.35f), new GradientAlphaKey(0f, 1f) });
            fade.color = grad;
            var renderer = sparks.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = GlowMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            fx.Sparks = ps;
            ps.Play();

            // The orb starts painted with ProjectileColor and both numeric arguments at 0.
            fx.Paint(ProjectileColor, 0f, 0f);
            return root;
        }

        /// <summary>
        /// A barrier absorbed a hit: flashes the barrier and spawns a ring,
        /// glow and rune burst facing the attack, plus the vanilla shield hit.
        /// </summary>
        internal static void BarrierHit(Character character, HitData hit)
        {
            if (character == null) return;
            // Inactive children are searched too, so a barrier visual that is currently hidden
            // still flashes and still decides the ally colour.
            var barrier = character.GetComponentInChildren<LNE_HighElfArcaneBarrierVisual>(true);
            barrier?.Flash();
            Color color = barrier != null && barrier.AllyVersion ? AllyColor : SelfColor;
            Vector3 center = character.transform.position + Vector3.up * 1.05f;
            // Direction from the chest-height centre toward the hit. The hit point is used unless
            // it is the zero vector; otherwise the reversed hit direction is used, and failing
            // that the character's forward.
            Vector3 away = hit != null && hit.m_point != Vector3.zero ? hit.m_point - center : Vector3.zero;
            if (away.sqrMagnitude < 0.0001f && hit != null) away = -hit.m_dir;
            if (away.sqrMagnitude < 0.0001f) away = character.transform.forward;
            away.Normalize();
            // Example: a character at the origin hit at (0, 1.05, 2) gives away (0, 0, 1) and
            // places the effect at (0, 1.05, 1.2).
            Vector3 point = center + away * 1.2f;

            var go = new GameObject("LNE_HighElfArcaneBarrierHit");
            // LookRotation(-away) points the effect's forward back at the character, so the
            // XY-plane quads face along the attack line.
            go.transform.SetPositionAndRotation(point, Quaternion.LookRotation(-away));
            var core = NewRing(go.transform, 0.2f);
            var glow = NewGlow(go.transform, 0.2f);
            // Random.Range with int bounds excludes the maximum, giving indices 0..11.
            var rune = NewRune(go.transform, UnityEngine.Random.Range(0, RuneCount), 0.2f);
            var burst = go.AddComponent<LNE_ArcaneBurst>();
            burst.Setup(color, 0.4f);
            burst.Add(core, 0.2f, 1.1f, 1.6f);
            burst.Add(glow, 0.25f, 0.8f, 1.4f);
            burst.Add(rune, 0.35f, 0.55f, 1.8f);
            LNE_ArcaneVanillaShieldFx.Hit(point, Quaternion.LookRotation(-away), character.transform);
        }

        /// <summary>
        /// The barrier broke: an expanding glow and flat ring, runes scattering
        /// outward and upward, plus the vanilla shield break.
        /// </summary>
        internal static void SpawnBarrierBreak(Player player)
        {
            if (player == null) return;
            Vector3 center = player.transform.position + Vector3.up * 1.05f;
            var go = new GameObject("LNE_HighElfArcaneBarrierShatter");
            go.transform.position = center;
            var core = NewGlow(go.transform, 0.4f);
            var ring = NewRing(go.transform, 0.4f);
            // Rotating 90 degrees about X lays the ring flat on the horizontal plane.
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var burst = go.AddComponent<LNE_ArcaneBurst>();
            burst.Setup(SelfColor, 0.8f);
            burst.Add(core, 0.4f, 3.2f, 1.6f);
            burst.Add(ring, 0.4f, 4.2f, 1.4f);

            const int runes = 10;
            for (int i = 0; i < runes; i++)
            {
                // Ten runes with indices 0..9 are spaced evenly, each with up to about 11 degrees
                // of jitter. The x and z distances are drawn separately, so the end point can lean
                // off the jittered angle.
                float angle = i * Mathf.PI * 2f / runes + UnityEngine.Random.Range(-0.2f, 0.2f);
                var emblem = NewRune(go.transform, i, 0.3f);
                emblem.gameObject.AddComponent<LNE_ArcaneBillboard>();
                Vector3 to = new Vector3(Mathf.Cos(angle) * UnityEngine.Random.Range(1.6f, 2.6f), UnityEngine.Random.Range(0.8f, 1.8f), Mathf.Sin(angle) * UnityEngine.Random.Range(1.6f, 2.6f));
                burst.AddMover(emblem, to, 1.5f, UnityEngine.Random.Range(-360f, 360f));
            }
            LNE_ArcaneVanillaShieldFx.Break(center, player.transform.rotation);
        }

        /// <summary>
        /// The barrier cast spark: a small charge orb topped with a rune, a
        /// point light and a trail of sparks.
        /// </summary>
        internal static GameObject BarrierCastSpark()
        {
            var root = new GameObject("LNE_ArcaneBarrierSpark");
            var orb = CreateChargeOrb(out var fx);
            orb.transform.SetParent(root.transform, false);
            // The orb and everything under it are scaled to 0.05. The 1.15 core is then about 0.06
            // units wide, and so is the rune, which is 1.25 in orb space.
            orb.transform.localScale = Vector3.one * 0.05f;
            var rune = NewRune(orb.transform, 9, 1.25f);
            rune.gameObject.AddComponent<LNE_ArcaneBillboard>();
            fx.AddExtra(rune);

            var light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 2.2f;
            light.intensity = 0.8f;
            light.color = SelfColor;
            light.shadows = LightShadows.None;
            LNE_RaceVfxKit.Emitter(root.transform, "Trail", new LNE_RaceVfxKit.Spec
            {
                Texture = Glow(), Additive = true,
                A = new Color(SelfColor.r, SelfColor.g, SelfColor.b, 0.8f),
                B = new Color(0.75f, 0.9f, 1f, 0.6f),
                LifeMin = 0.25f, LifeMax = 0.45f, SizeMin = 0.05f, SizeMax = 0.1f,
                Rate = 45f, Radius = 0.03f, Max = 40, Grow = 0.3f, FadeIn = 0.05f
            });
            // The spark is painted with SelfColor and zero for both numeric arguments until
            // PaintBarrierCastSpark repaints it.
            fx.Paint(SelfColor, 0f, 0f);
            return root;
        }

        /// <summary>Re-colours the cast spark for the 0..1 charge progress.</summary>
        internal static void PaintBarrierCastSpark(GameObject spark, float progress)
        {
            if (spark == null) return;
            var orb = spark.GetComponentInChildren<LNE_ArcaneChargeOrbFx>();
            if (orb != null)
            {
                // Scale grows from 0.05 to 0.17 as progress goes 0..1 (Lerp clamps values outside
                // that range) and pulses by ±8% at 14 rad/s. Progress 0.5 gives 0.11 before the
                // pulse.
                orb.transform.localScale = Vector3.one * Mathf.Lerp(0.05f, 0.17f, progress) * (1f + 0.08f * Mathf.Sin(Time.time * 14f));
                // The colour is SelfColor moved 20% toward a pale blue.
                orb.Paint(Color.Lerp(SelfColor, new Color(0.75f, 0.9f, 1f), 0.2f), progress, 0f);
            }
            var light = spark.GetComponent<Light>();
            // Light intensity runs 0.6..2.2 and is 1.4 at progress 0.5. Creation sets 0.8, which
            // the first call replaces.
            if (light != null) light.intensity = Mathf.Lerp(0.6f, 2.2f, progress);
        }

        /// <summary>
        /// The barrier cast landing: two flat rings and a glow expanding on the
        /// ground, runes rising upward, a cone of sparks and a light flash.
        /// </summary>
        internal static void BarrierCastLand(Vector3 ground)
        {
            var go = new GameObject("LNE_ArcaneBarrierLand");
            // The root is lifted 0.05 above the given ground point, so the flat rings do not sit
            // exactly in the ground surface.
            go.transform.position = ground + Vector3.up * 0.05f;
            var flat = NewRing(go.transform, 0.3f);
            flat.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var offset = NewRing(go.transform, 0.3f);
            // A second flat ring, turned an extra 45 degrees about the vertical.
            offset.transform.localRotation = Quaternion.Euler(90f, 45f, 0f);
            var center = NewGlow(go.transform, 0.4f);
            center.transform.localPosition = Vector3.up * 0.25f;
            var burst = go.AddComponent<LNE_ArcaneBurst>();
            burst.Setup(SelfColor, 0.8f);
            burst.Add(flat, 0.3f, 4.8f, 1.9f);
            burst.Add(offset, 0.3f, 2.6f, 1.5f);
            burst.Add(center, 0.4f, 2.4f, 1.7f);

            const int runes = 8;
            for (int i = 0; i < runes; i++)
            {
                float angle = i * Mathf.PI * 2f / runes + UnityEngine.Random.Range(-0.2f, 0.2f);
                // Indices i * 3 + 1 wrap past 11 in RuneQuad, so runes 1, 4, 7 and 10 each appear
                // twice. They start on a circle of radius 0.5 at height 0.1 and are sent 2.4..3.4
                // up with little outward spread.
                var emblem = NewRune(go.transform, i * 3 + 1, 0.24f);
                emblem.gameObject.AddComponent<LNE_ArcaneBillboard>();
                emblem.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.5f, 0.1f, Mathf.Sin(angle) * 0.5f);
                Vector3 to = new Vector3(Mathf.Cos(angle) * UnityEngine.Random.Range(0.5f, 1f), UnityEngine.Random.Range(2.4f, 3.4f), Mathf.Sin(angle) * UnityEngine.Random.Range(0.5f, 1f));
                burst.AddMover(emblem, to, 1.4f, UnityEngine.Random.Range(-240f, 240f));
            }
            LNE_RaceVfxKit.Emitter(go.transform, "Sparks", new LNE_RaceVfxKit.Spec
            {
                Texture = Glow(), Additive = true,
                A = SelfColor, B = new Color(0.8f, 0.92f, 1f, 1f),
                Loop = false, Burst = 36, LifeMin = 0.5f, LifeMax = 0.9f,
                SpeedMin = 2f, SpeedMax = 4.5f, SizeMin = 0.05f, SizeMax = 0.1f,
                Gravity = 0.3f, Shape = ParticleSystemShapeType.Cone,
                Angle = 35f, Radius = 0.3f, Euler = new Vector3(-90, 0, 0), Max = 36,
                FadeIn = 0.02f
            });
            LNE_RaceVfxKit.Flash(ground + Vector3.up * 0.6f, SelfColor, 6f, 3f, 0.45f);
        }
    }
}
