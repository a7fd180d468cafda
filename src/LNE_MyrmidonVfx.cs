/*
 * Builds the procedural textures and particle rigs for the Myrmidon slime effects. Two textures, a
 * ragged pool and its gloss, are drawn pixel by pixel once and cached in static fields. Both
 * textures share one lazily built set of edge swells, so they trace the same outline. The public
 * builders stack quads, emitters, flipbooks and lights under a parent or under a transient object,
 * tinted from the slime palette. Drip, Skin and WarSlime return persistent objects parented to the
 * character; the rest are one-shot bursts or return the puddle's Visual root.
 */
using UnityEngine;

namespace ObleTo;

/// <summary>
/// Myrmidon slime effects: pools, splats, little wet hops, drips.
/// </summary>
internal static class LNE_MyrmidonVfx
{
    /// <summary>
    /// Cached textures; each is rebuilt only when its field is null or its Unity object has been
    /// destroyed.
    /// </summary>
    private static Texture2D _pool, _gloss;

    /// <summary>
    /// The seven edge swells, filled on first use by Arms: x is the centre angle in radians, y the
    /// added radius and z the angular width.
    /// </summary>
    private static Vector3[] _arms;

    private static readonly Vector3 Up = new(-90f, 0f, 0f);

    /// <summary>
    /// The palette is read from LNE_MyrmidonViscositySystem on every access, so each effect picks
    /// up its current values when it is built.
    /// </summary>
    private static Color Deep =>
        LNE_MyrmidonViscositySystem.SlimeDeep;

    private static Color Teal =>
        LNE_MyrmidonViscositySystem.SlimeTeal;

    private static Color Glow =>
        LNE_MyrmidonViscositySystem.SlimeGlow;

    private static Color Foam =>
        LNE_MyrmidonViscositySystem.SlimeFoam;

    /// <summary>
    /// Keeps the rgb of c and replaces only its alpha.
    /// </summary>
    private static Color A(Color c, float alpha) =>
        new(c.r, c.g, c.b, alpha);

    /// <summary>
    /// Smoothstep from e0 to e1. Passing e0 above e1 inverts it. For example, Smooth(edge + 0.025,
    /// edge - 0.025, r) is 1 inside the edge, 0.5 on it and 0 outside. e0 must not equal e1.
    /// </summary>
    private static float Smooth(float e0, float e1, float x)
    {
        var t = Mathf.Clamp01((x - e0) / (e1 - e0));

        return t * t * (3f - 2f * t);
    }

    /// <summary>One free hash for lumps and blobs.</summary>
    private static float H(int x, int y, int seed)
    {
        // Mixes the integer inputs by multiplying with large odd constants. The products wrap
        // around under C#'s default unchecked arithmetic, so the same (x, y, seed) always gives
        // the same value.
        var n = x * 374761393 + y * 668265263 + seed * 1442695041;
        n = (n ^ (n >> 13)) * 1274126177;
        // Masking to 16 bits leaves 0..65535, so the result below lies in [0, 1].
        n = (n ^ (n >> 16)) & 65535;

        return n / 65535f;
    }

    /// <summary>The ragged edge: noise, plus a few swells that never repeat.</summary>
    private static Vector3[] Arms()
    {
        // Computed once; later calls return the same array.
        if (_arms != null)
        {
            return _arms;
        }

        _arms = new Vector3[7];

        for (var i = 0; i < _arms.Length; i++)
        {
            // Each arm i is pushed forward by up to 0.7 of a slot within its seventh of the
            // circle, so the arms stay in order but unevenly spaced. Height runs 0.06 to 0.16 and
            // width 0.16 to 0.30 radians.
            _arms[i] = new Vector3(
                (i + (H(i, 3, 70) * 0.7f)) / _arms.Length * Mathf.PI * 2f,
                0.06f + (0.1f * H(i, 5, 71)),
                0.16f + (0.14f * H(i, 9, 72)));
        }

        return _arms;
    }

    /// <summary>
    /// Returns the pool's outline radius at angle ang, in the same -1..1 units as the pixel
    /// coordinates.
    /// </summary>
    private static float EdgeAt(float ang)
    {
        // Noise is sampled on a circle of radius 2.4, so the value at ang and at ang + 2π is the
        // same and the outline closes without a seam.
        var e = 0.56f + (0.16f * LNE_RaceVfxKit.Fbm(
            (Mathf.Cos(ang) * 2.4f) + 3f,
            (Mathf.Sin(ang) * 2.4f) + 7f, 64));

        foreach (var arm in Arms())
        {
            // DeltaAngle gives the shortest signed difference. A swell near +π therefore also
            // lifts angles just past -π.
            var d = Mathf.DeltaAngle(ang * Mathf.Rad2Deg, arm.x * Mathf.Rad2Deg) *
                    Mathf.Deg2Rad;

            // Gaussian bump. At the arm's centre it adds arm.y in full; one width away (d = arm.z)
            // it adds about 0.37 times arm.y.
            e += arm.y * Mathf.Exp(-(d * d) / (arm.z * arm.z));
        }

        return e;
    }

    internal static Texture2D Pool()
    {
        // Unity's bool test is false for a destroyed texture, which triggers a rebuild.
        if (_pool)
        {
            return _pool;
        }

        const int size = 256;

        var px = new Color32[size * size];

        // Scattered sunlit flecks, held away from the edge.
        var lens = new Vector3[14];

        // Fourteen flecks, two per arm via i % 7. Each lies near its arm's angle, jittered by up
        // to ±0.25 rad, at radius 0.72 + arm height + up to 0.22, which is 0.78 to 1.1. Each fleck
        // has a disc radius of 0.015 to 0.055.
        for (var i = 0; i < lens.Length; i++)
        {
            var ang = (Arms()[i % Arms().Length].x) +
                      ((H(i, 1, 73) - 0.5f) * 0.5f);
            var rr = 0.72f + Arms()[i % Arms().Length].y + (0.22f * H(i, 2, 74));

            lens[i] = new Vector3(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr,
                0.015f + (0.04f * H(i, 4, 75)));
        }

        var branch = new Vector3[9];

        // Nine ring centres laid out with the golden angle of 2.399 rad and a square-root spread.
        // Centre 0 sits at 0.12 + 0.5·√(0.5/9) ≈ 0.24 and centre 8 at ≈ 0.61. Ring radii cycle
        // 0.03, 0.06, 0.09.
        for (var i = 0; i < branch.Length; i++)
        {
            var a = i * 2.399f;
            var dist = 0.12f + (0.5f * Mathf.Sqrt((i + 0.5f) / branch.Length));

            branch[i] = new Vector3(Mathf.Cos(a) * dist, Mathf.Sin(a) * dist,
                0.03f + (0.03f * (i % 3)));
        }

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Maps pixel centres onto -1..1. For example, x = 0 becomes -0.996 and x = 255
                // becomes 0.996.
                var fx = ((x + 0.5f) / size * 2f) - 1f;
                var fy = ((y + 0.5f) / size * 2f) - 1f;
                var r = Mathf.Sqrt((fx * fx) + (fy * fy));
                var edge = EdgeAt(Mathf.Atan2(fy, fx));

                // Soft 0.05-wide band across the outline, 1 inside.
                var inside = Smooth(edge + 0.025f, edge - 0.025f, r);

                // The lit inner rim, brightest and coldest.
                var rim = Mathf.Exp(-((r - (edge - 0.035f)) * (r - (edge - 0.035f))) /
                                    0.0011f) * inside;

                // Sunlit flecks.
                var fleck = 0f;

                foreach (var l in lens)
                {
                    var d = Mathf.Sqrt(((fx - l.x) * (fx - l.x)) +
                                       ((fy - l.y) * (fy - l.y)));

                    // Max, not sum, so overlapping flecks never exceed full strength.
                    fleck = Mathf.Max(fleck, Smooth(l.z + 0.012f, l.z - 0.012f, d));
                }

                // Braided current-lines.
                var braid = 0f;

                foreach (var b in branch)
                {
                    var d = Mathf.Sqrt(((fx - b.x) * (fx - b.x)) +
                                       ((fy - b.y) * (fy - b.y)));

                    // A thin ring of half-width 0.008 around each branch centre at distance b.z.
                    // It is 1 on the ring and 0 once more than 0.008 off it.
                    braid = Mathf.Max(braid, Mathf.Clamp01(1f - (Mathf.Abs(d - b.z) /
                        0.008f)));
                }

                // Only the upper part of the noise, from 0.6 to 0.74, shows as eddies.
                var eddy = Smooth(0.6f, 0.74f, LNE_RaceVfxKit.Fbm(
                    (fx * 3.2f) + 11f, (fy * 3.2f) + 2f, 65));

                // Alpha is the body (slightly lifted on the rim) or the flecks, whichever is
                // larger. All of it fades out between r 0.94 and 0.99, so the corners and any
                // fleck beyond that are cut.
                var mask = Mathf.Max(inside * (0.8f + (0.2f * rim)), fleck * 0.9f) *
                           (1f - Smooth(0.94f, 0.99f, r));

                // Grey level. The base of 0.42 is raised by rim, eddies, braids and flecks, and
                // lowered by up to 0.12 toward the centre, where Smooth(0.5, 0, r) reaches 1.
                var v = 0.42f + (0.3f * rim) + (0.4f * eddy * inside) +
                        (0.35f * braid * inside) + (0.25f * fleck) -
                        (0.12f * Smooth(0.5f, 0f, r) * inside);

                // Clamp first so the byte cast never wraps.
                var b2 = (byte)(255f * Mathf.Clamp01(v));

                px[(y * size) + x] = new Color32(b2, b2, b2,
                    (byte)(255f * Mathf.Clamp01(mask)));
            }
        }

        // After Finish the pixels are on the GPU only; see Finish.
        _pool = Finish("LNE_MyrmidonPool", size, px);

        return _pool;
    }

    internal static Texture2D Gloss()
    {
        if (_gloss)
        {
            return _gloss;
        }

        // Half the size of Pool. It uses the same EdgeAt outline, so the gloss lines up with the
        // pool when both quads share a size.
        const int size = 128;

        var px = new Color32[size * size];

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var fx = ((x + 0.5f) / size * 2f) - 1f;
                var fy = ((y + 0.5f) / size * 2f) - 1f;
                var r = Mathf.Sqrt((fx * fx) + (fy * fy));
                var ang = Mathf.Atan2(fy, fx);
                var edge = EdgeAt(ang);
                // A 0.05-wide falloff inside the outline, twice as wide as Pool's.
                var inside = Smooth(edge, edge - 0.05f, r);

                var eddy = Smooth(0.66f, 0.8f, LNE_RaceVfxKit.Fbm(
                    (fx * 4f) + 5f, (fy * 4f) + 9f, 66)) * inside;

                // The highlight rim is narrower than Pool's and is broken into arcs by noise
                // sampled along the angle.
                var rim = Mathf.Exp(-((r - (edge - 0.03f)) * (r - (edge - 0.03f))) /
                                    0.0006f) *
                          Smooth(0.45f, 0.8f, LNE_RaceVfxKit.Fbm(
                              (ang * 2f) + 1f, 3.3f, 67));

                var a = Mathf.Clamp01((eddy * 0.85f) + (rim * 0.7f));

                // White with varying alpha, so only the alpha carries the shape.
                px[(y * size) + x] = new Color32(255, 255, 255, (byte)(255f * a));
            }
        }

        _gloss = Finish("LNE_MyrmidonGloss", size, px);

        return _gloss;
    }

    private static Texture2D Finish(string name, int size, Color32[] px)
    {
        // RGBA32 with mipmaps. Clamp wrapping keeps the edges from bleeding across the quad's
        // borders.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = name, wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        tex.SetPixels32(px);
        // Apply(true, true) builds the mipmaps and drops the CPU copy, so the texture can no
        // longer be read or written from script afterward.
        tex.Apply(true, true);
        // Marked DontDestroyOnLoad alongside the static cache that holds it.
        Object.DontDestroyOnLoad(tex);

        return tex;
    }

    /// <summary>
    /// Myrmidon ability icons. Any other id gives the Slimed status icon.
    /// </summary>
    internal static Sprite Icon(int id)
    {
        // Ids 1 to 4 map to the ability icons; every other id, including 0 and negatives, falls to
        // the Slimed icon.
        var file = id switch
        {
            1 => "LNE_MyrmidonPuddleIcon.png",
            2 => "LNE_MyrmidonSpitIcon.png",
            3 => "LNE_MyrmidonSkinIcon.png",
            4 => "LNE_MyrmidonWarSlimeIcon.png",
            _ => "LNE_MyrmidonSlimedIcon.png"
        };

        return LNE_EmbeddedIconLoader.LoadSprite(file);
    }

    // ---- plumbing ----------------------------------------------------------

    private static Transform Child(Transform parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        // SetParent with false keeps local values, so localPosition below is relative to the
        // parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;

        return go.transform;
    }

    /// <summary>A world-scale drop burst.</summary>
    private static ParticleSystem Drops(Transform parent, string name,
        Color a, Color b, float rate, int burst, float speedMin, float speedMax,
        float sizeMin, float sizeMax, float gravity, float lifeMin,
        float lifeMax, ParticleSystemShapeType shape, float radius,
        Vector3 euler, Vector3 position, bool world = true)
    {
        return LNE_RaceVfxKit.Emitter(parent, name, new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Drop(),
            Additive = false,
            A = a,
            B = b,
            Rate = rate,
            Burst = burst,
            Loop = burst <= 0,
            SpeedMin = speedMin,
            SpeedMax = speedMax,
            SizeMin = sizeMin,
            SizeMax = sizeMax,
            Gravity = gravity,
            LifeMin = lifeMin,
            LifeMax = lifeMax,
            Shape = shape,
            Radius = radius,
            Euler = euler,
            Position = position,
            Max = Mathf.Max(8, burst > 0
                ? burst + 2
                : Mathf.CeilToInt(rate * lifeMax * 1.5f) + 4),
            World = world,
            RandomRotation = false,
            FadeIn = 0.05f,
            Angle = 30f
        });
    }

    /// <summary>
    /// Additive spark twinkles blending from color to Foam. The cap is ceil(rate) + 6, so a rate of
    /// 0 leaves room for 6 particles.
    /// </summary>
    private static ParticleSystem Glints(Transform parent, string name,
        Color color, float rate, float radius, Vector3 position, Vector3 scale, bool world)
    {
        return LNE_RaceVfxKit.Emitter(parent, name, new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(),
            Additive = true,
            A = A(color, 0.95f),
            B = A(Foam, 0.8f),
            Rate = rate,
            LifeMin = 0.25f,
            LifeMax = 0.5f,
            SpeedMin = 0f,
            SpeedMax = 0.05f,
            SizeMin = 0.035f,
            SizeMax = 0.07f,
            Radius = radius,
            ShapeScale = scale,
            Position = position,
            Max = Mathf.CeilToInt(rate) + 6,
            World = world,
            FadeIn = 0.3f
        });
    }

    // ---- puddles and splats -----------------------------------------------

    internal static Transform Puddle(Transform root, float radius)
    {
        // Everything hangs under one Visual child, which is returned for the caller to place or
        // destroy.
        var visual = Child(root, "Visual", Vector3.zero);
        var size = radius * 2f;

        // A wet ring where the pool meets stone.
        var wet = LNE_RaceVfxKit.NewQuad("Wet", visual, LNE_RaceVfxKit.Glow(),
            false, size * 1.2f);

        // The three quads sit at heights 0.03, 0.05 and 0.065, which keeps them apart in depth.
        wet.transform.localPosition = new Vector3(0f, 0.03f, 0f);
        wet.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        LNE_GlyphVfx.Pulse(wet, A(Deep, 0.7f), 1f, 0f, 0.3f, 0.03f);

        // The pool itself.
        var pool = LNE_RaceVfxKit.NewQuad("Pool", visual, Pool(), false, size * 1.08f);
        pool.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        // A random yaw stops neighbouring puddles from showing the same outline.
        pool.transform.localRotation =
            Quaternion.Euler(90f, Random.Range(0f, 360f), 0f);
        LNE_GlyphVfx.Pulse(pool, Teal, 1.15f, 0f, 0.35f, 0.04f);

        // It catches the sun.
        var shine = LNE_RaceVfxKit.NewQuad("Gloss", visual, Gloss(), true, size * 1.08f);
        shine.transform.localPosition = new Vector3(0f, 0.065f, 0f);
        LNE_GlyphVfx.Pulse(shine, Glow, 0.75f, 5f, 0.45f, 0.3f);

        // Bubbles come up slow from the bottom.
        LNE_RaceVfxKit.Emitter(visual, "Bubbles", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Ring(),
            Additive = true,
            A = A(Foam, 0.75f),
            B = A(Glow, 0.55f),
            Rate = radius * 4f,
            LifeMin = 0.5f,
            LifeMax = 1.1f,
            SpeedMin = 0f,
            SpeedMax = 0.05f,
            SizeMin = 0.08f,
            SizeMax = 0.22f,
            Grow = 1.6f,
            UpVelocity = 0.12f,
            Shape = ParticleSystemShapeType.Circle,
            Radius = radius * 0.8f,
            Euler = Up,
            Position = new Vector3(0f, 0.08f, 0f),
            Max = 80,
            FadeIn = 0.35f
        });

        // Little wet hops.
        Drops(visual, "Hops", A(Teal, 0.95f), A(Glow, 0.85f), radius * 1.8f, 0,
            1f, 2.2f, 0.05f, 0.09f, 1.6f, 0.35f, 0.6f,
            ParticleSystemShapeType.Cone, radius * 0.8f, Up,
            new Vector3(0f, 0.06f, 0f));

        // ...and the vapor over it.
        LNE_GlyphVfx.Flipbook(
            visual,
            "Vapor",
            new LNE_RaceVfxKit.Spec
            {
                Additive = false,
                A = new Color(0.42f, 0.86f, 0.76f, 0.14f),
                B = new Color(0.3f, 0.7f, 0.64f, 0.1f),
                Rate = radius * 1.1f,
                LifeMin = 1.6f,
                LifeMax = 2.6f,
                SpeedMin = 0f,
                SpeedMax = 0.1f,
                SizeMin = 0.8f,
                SizeMax = 1.4f,
                UpVelocity = 0.22f,
                Shape = ParticleSystemShapeType.Circle,
                Radius = radius * 0.8f,
                Euler = Up,
                Position = new Vector3(0f, 0.2f, 0f),
                Max = 30,
                Spin = 20f
            },
            LNE_GlyphVfx.SmokeSheet(),
            LNE_GlyphVfx.SmokeFade(0.1f),
            LNE_GlyphVfx.Curve(0f, 0.7f, 1f, 1.6f));

        // The light's range grows with the puddle, at 1.7 times its radius.
        LNE_GlyphVfx.AddLight(visual, new Vector3(0f, 0.7f, 0f), Glow,
            radius * 1.7f, 0.65f, 0.1f);

        return visual;
    }

    /// <summary>A glob breaking where it lands.</summary>
    internal static void Splat(Vector3 point, Vector3 normal, float size)
    {
        // Clamped to 0.5..4. Size sets the drop count (12 × size), drop speed and the widths of
        // the ring and stain.
        size = Mathf.Clamp(size, 0.5f, 4f);

        // The transient object is given 2.5 s, longer than any burst here lasts.
        var go = LNE_RaceVfxKit.Transient("LNE_MyrmidonSplat", point, 2.5f);
        // Turns local up onto the surface normal. A normal shorter than 0.1 falls back to world
        // up.
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up,
            normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up);

        // Drops flung outward from the point of impact.
        Drops(go.transform, "Burst", A(Teal, 1f), A(Glow, 0.9f), 0f,
            Mathf.RoundToInt(12f * size), 2f * size, 4.5f * size,
            0.06f, 0.12f * Mathf.Sqrt(size), 2.4f, 0.45f, 0.85f,
            ParticleSystemShapeType.Hemisphere, 0.1f, Up, Vector3.zero);

        // ...and a gleam where the light caught.
        LNE_RaceVfxKit.Emitter(go.transform, "Gleam", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(),
            Additive = true,
            A = A(Glow, 1f),
            B = A(Foam, 0.9f),
            Loop = false,
            Burst = Mathf.RoundToInt(10f * size),
            LifeMin = 0.25f,
            LifeMax = 0.5f,
            SpeedMin = 1.5f * size,
            SpeedMax = 3.5f * size,
            SizeMin = 0.05f,
            SizeMax = 0.09f,
            Gravity = 0.8f,
            Shape = ParticleSystemShapeType.Hemisphere,
            Radius = 0.1f,
            Euler = Up,
            Max = 30,
            Stretch = true,
            FadeIn = 0.02f
        });

        // A ring and a stain where it meets stone.
        var ground = LNE_RaceVfxKit.GroundPoint(point);

        // The ring and stain are only drawn when ground lies within 1.2 units vertically, so a hit
        // high on a wall or in the air leaves no floor stain.
        if (Mathf.Abs(ground.y - point.y) < 1.2f)
        {
            LNE_RaceVfxKit.ShockRing(ground, size * 2.2f, A(Foam, 0.6f), 0.35f);

            var stain = LNE_RaceVfxKit.NewGroundDecal("LNE_MyrmidonStain",
                ground, Pool(), false, size * 1.4f, out _);

            // The grow component goes on the decal's parent, and Setup receives the stain itself.
            var grow = stain.transform.parent.gameObject
                .AddComponent<LNE_VfxGrow>();

            grow.Setup(stain, Teal, size * 0.4f, size * 1.3f, 3.5f, 1.1f, 0.05f);
        }
    }

    // ---- as a creature -----------------------------------------------------

    /// <summary>
    /// The glyph as a living thing: a slime body with a glowing core,
    /// trailing drops.
    /// </summary>
    internal static void Glob(Transform parent, bool big)
    {
        // A big glob scales the body, core, trail width and light range by 1.25.
        var scale = big ? 1.25f : 1f;

        var body = LNE_RaceVfxKit.NewQuad("Body", parent, LNE_RaceVfxKit.Glow(),
            false, 0.34f * scale, true);

        LNE_GlyphVfx.Pulse(body, Teal, 1.6f, 0f, 3f, 0.12f, -1f);

        var core = LNE_RaceVfxKit.NewQuad("Core", parent, LNE_RaceVfxKit.Glow(),
            true, 0.24f * scale, true);

        LNE_GlyphVfx.Pulse(core, Glow, 1.2f, 0f, 4f, 0.2f, -1f);

        LNE_GlyphVfx.AddTrail(parent.gameObject, 0.22f, 0.13f * scale, Glow, Deep, 0.8f);

        // The time rate and burst are both 0, so the emitter loops with a cap of 8. Its only other
        // emission setting here is PerMeter(drips, 5).
        var drips = Drops(parent, "Drips", A(Teal, 0.95f), A(Deep, 0.9f), 0f, 0,
            0f, 0.3f, 0.04f, 0.08f, 1.8f, 0.3f, 0.55f,
            ParticleSystemShapeType.Sphere, 0.08f, Vector3.zero, Vector3.zero);

        LNE_GlyphVfx.PerMeter(drips, 5f);
        LNE_GlyphVfx.AddLight(parent, Vector3.zero, Glow, 2.5f * scale, 0.8f, 0.15f);
    }

    /// <summary>The wordless mouth: a jet to throw.</summary>
    internal static void Mouth(Vector3 origin, Vector3 dir)
    {
        // The transient object lives for 1.5 s. Its forward axis follows dir, and the cone sprays
        // along it.
        var go = LNE_RaceVfxKit.Transient("LNE_MyrmidonMouth", origin, 1.5f);
        go.transform.rotation = Quaternion.LookRotation(dir);

        Drops(go.transform, "Spray", A(Teal, 1f), A(Glow, 0.85f), 0f, 8,
            2f, 4.5f, 0.04f, 0.08f, 1.8f, 0.3f, 0.55f,
            ParticleSystemShapeType.Cone, 0.04f, Vector3.zero, Vector3.zero);
    }

    /// <summary>A ball of tears thrown from a hand.</summary>
    internal static void Throw(Transform caster, Vector3 target)
    {
        if (!caster)
        {
            return;
        }

        // Falls back to 1.2 units above the caster when no right-hand bone is found.
        var hand = LNE_RaceVfxKit.FindBone(caster,
            HumanBodyBones.RightHand, "RightHand");

        var origin = hand ? hand.position : caster.position + Vector3.up * 1.2f;

        var dir = target - origin;

        // A target within 0.1 of the origin falls back to the caster's facing.
        if (dir.sqrMagnitude < 0.01f)
        {
            dir = caster.forward;
        }

        var go = LNE_RaceVfxKit.Transient("LNE_MyrmidonThrow", origin, 1.5f);
        // Adding 0.35 of up to the unit direction lobs the drops. For a level aim that is about
        // 19° upward.
        go.transform.rotation = Quaternion.LookRotation(dir.normalized + Vector3.up * 0.35f);

        // Speed scales with distance and is clamped to 4..14. A distance of 5 gives 7, of 2 gives
        // 4, and of 20 gives 14.
        var speed = Mathf.Clamp(dir.magnitude * 1.4f, 4f, 14f);

        Drops(go.transform, "Fling", A(Teal, 1f), A(Glow, 0.9f), 0f, 14,
            speed * 0.75f, speed, 0.05f, 0.11f, 1.6f, 0.45f, 0.8f,
            ParticleSystemShapeType.Cone, 0.05f, Vector3.zero, Vector3.zero);
    }

    // ---- clinging ----------------------------------------------------------

    /// <summary>Teal tears falling off: Drip Storm.</summary>
    internal static GameObject Drip(Transform character)
    {
        // A persistent object parented to the character; it is not transient, so the caller must
        // destroy it.
        var go = new GameObject("LNE_MyrmidonDrip");
        go.transform.SetParent(character, false);

        // Emitters sit at 1.1 units up, around the torso.
        var body = Child(go.transform, "Body", new Vector3(0f, 1.1f, 0f));

        var drips = Drops(body, "Drips", A(Teal, 0.95f), A(Deep, 0.95f), 9f, 0,
            0f, 0.15f, 0.05f, 0.09f, 2.6f, 0.5f, 0.85f,
            ParticleSystemShapeType.Sphere, 0.32f, Vector3.zero, Vector3.zero);

        // A glint where it catches the sun.
        Glints(body, "Sheen", Glow, 7f, 0.32f,
            Vector3.zero, new Vector3(1f, 1.8f, 1f), world: false);

        // And it pools around the feet.
        LNE_RaceVfxKit.Emitter(go.transform, "Feet", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Ring(), Additive = true,
            A = A(Foam, 0.6f), B = A(Glow, 0.4f), Rate = 4f,
            LifeMin = 0.4f, LifeMax = 0.8f, SpeedMin = 0f, SpeedMax = 0.05f,
            SizeMin = 0.07f, SizeMax = 0.16f, Grow = 1.6f,
            Shape = ParticleSystemShapeType.Circle, Radius = 0.4f, Euler = Up,
            Position = new Vector3(0f, 0.05f, 0f), Max = 12, FadeIn = 0.3f
        });

        return go;
    }

    /// <summary>The whole skin: coated, dripping, and slicked.</summary>
    internal static GameObject Skin(Transform character)
    {
        // Persistent like Drip, and torn down by the caller. SkinOff only adds a falling burst.
        var go = new GameObject("LNE_MyrmidonSkin");
        go.transform.SetParent(character, false);

        var body = Child(go.transform, "Body", new Vector3(0f, 1.1f, 0f));

        // The coat: drops drawn inward, kept to the body's surface.
        var paint = LNE_RaceVfxKit.Emitter(body, "Coat",
            new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Drop(),
                Additive = false,
                A = A(Teal, 1f),
                B = A(Glow, 0.9f),
                Loop = false,
                Burst = 26,
                LifeMin = 0.3f,
                LifeMax = 0.4f,
                SpeedMin = -4f,
                SpeedMax = -2.8f,
                SizeMin = 0.06f,
                SizeMax = 0.12f,
                Radius = 1.3f,
                ShapeScale = new Vector3(1f, 1.4f, 1f),
                Max = 30,
                World = false,
                FadeIn = 0.05f,
                RandomRotation = false
            });

        LNE_GlyphVfx.SurfaceOnly(paint);

        // Slicked body.
        Drops(body, "Drips", A(Teal, 0.95f), A(Deep, 0.95f), 12f, 0, 0f, 0.15f,
            0.05f, 0.1f, 2.6f, 0.5f, 0.9f, ParticleSystemShapeType.Sphere,
            0.34f, Vector3.zero, Vector3.zero);

        Glints(body, "Sheen", Glow, 16f, 0.34f, Vector3.zero,
            new Vector3(1f, 1.9f, 1f), world: false);

        // A faint veil over the body.
        var veil = LNE_RaceVfxKit.NewQuad("Veil", body, LNE_RaceVfxKit.Glow(),
            true, 1.5f, true);

        LNE_GlyphVfx.Pulse(veil, A(Teal, 0.55f), 0.45f, 0f, 0.9f, 0.25f);

        // The hands follow.
        var left = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.LeftHand, "LeftHand");
        // Either hand may be missing; absent bones are skipped below.
        var right = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.RightHand, "RightHand");

        foreach (var hand in new[] { left, right })
        {
            if (!hand)
            {
                continue;
            }

            var holder = new GameObject("HandDrip");
            // Parented under the skin object but placed at the hand and tracked by LNE_VfxFollow,
            // so hand drips follow the bone.
            holder.transform.SetParent(go.transform, false);
            holder.transform.position = hand.position;
            holder.AddComponent<LNE_VfxFollow>().Target = hand;

            Drops(holder.transform, "Drips", A(Teal, 0.95f), A(Deep, 0.95f), 6f,
                0, 0f, 0.1f, 0.04f, 0.08f, 2.6f, 0.4f, 0.7f,
                ParticleSystemShapeType.Sphere, 0.05f, Vector3.zero, Vector3.zero);
        }

        LNE_GlyphVfx.AddLight(go.transform, new Vector3(0f, 1.1f, 0f), Glow, 3f, 0.6f, 0.1f);
        // A world-space splat at the feet marks the moment the skin goes on.
        Splat(character.position, Vector3.up, 0.9f);

        return go;
    }

    /// <summary>Everything pours off as the cast ends.</summary>
    internal static void SkinOff(Transform character)
    {
        if (!character)
        {
            return;
        }

        // The last burst, starting at torso height, gets a 2 s lifetime.
        var go = LNE_RaceVfxKit.Transient("LNE_MyrmidonSkinOff",
            character.position + Vector3.up * 1.1f, 2f);

        Drops(go.transform, "Fall", A(Teal, 0.95f), A(Deep, 0.95f), 0f, 22,
            0.2f, 1.2f, 0.05f, 0.11f, 2.8f, 0.5f, 0.9f,
            ParticleSystemShapeType.Sphere, 0.4f, Vector3.zero, Vector3.zero);
    }

    /// <summary>
    /// A summoned war slime: bubbles welling up, a sheen over the body,
    /// and two lit eyes at the head.
    /// </summary>
    internal static GameObject WarSlime(Transform character)
    {
        // Persistent and parented to the character; the caller destroys it.
        var go = new GameObject("LNE_MyrmidonWarSlime");
        go.transform.SetParent(character, false);

        // It wells up out of the ground first.
        LNE_RaceVfxKit.Emitter(go.transform, "Rise", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Ring(), Additive = true,
            A = A(Foam, 0.8f), B = A(Glow, 0.6f), Rate = 12f,
            LifeMin = 0.7f, LifeMax = 1.2f, SpeedMin = 0f, SpeedMax = 0.1f,
            SizeMin = 0.06f, SizeMax = 0.14f, UpVelocity = 0.9f, Noise = 0.25f,
            Shape = ParticleSystemShapeType.Circle, Radius = 0.45f, Euler = Up,
            Position = new Vector3(0f, 0.1f, 0f), Max = 24, FadeIn = 0.2f
        });

        var body = Child(go.transform, "Body", new Vector3(0f, 1.1f, 0f));

        Glints(body, "Sheen", Glow, 10f, 0.36f, Vector3.zero,
            new Vector3(1f, 1.9f, 1f), world: false);

        // Two lit holes where the head should be.
        var head = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.Head, "Head");

        // The eyes are built only when a head bone is found. LNE_MyrmidonEyes receives the
        // character, the head bone and both eye transforms.
        if (head)
        {
            var eyes = new GameObject("Eyes");
            eyes.transform.SetParent(go.transform, false);
            var look = eyes.AddComponent<LNE_MyrmidonEyes>();
            look.Character = character;
            look.Head = head;
            look.Left = Child(eyes.transform, "L", Vector3.zero);
            look.Right = Child(eyes.transform, "R", Vector3.zero);

            foreach (var e in new[] { look.Left, look.Right })
            {
                var glow = LNE_RaceVfxKit.NewQuad("Glow", e,
                    LNE_RaceVfxKit.Glow(), true, 0.09f, true);

                LNE_GlyphVfx.Pulse(glow, Glow, 1.5f, 0f, 1.5f, 0.15f);
            }
        }

        LNE_GlyphVfx.AddLight(go.transform, new Vector3(0f, 1f, 0f), Glow,
            3.2f, 0.7f, 0.12f);

        return go;
    }

    /// <summary>Reeled in hard: a point of water taken clean.</summary>
    internal static void Catch(Vector3 position)
    {
        // Uses fixed pale blue-white colours instead of the slime palette.
        var go = LNE_RaceVfxKit.Transient("LNE_MyrmidonCatch", position, 1.5f);

        LNE_RaceVfxKit.Emitter(go.transform, "Splash", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = new Color(0.8f, 0.95f, 1f, 0.9f), B = A(Foam, 0.7f),
            Loop = false, Burst = 14, LifeMin = 0.3f, LifeMax = 0.6f,
            SpeedMin = 1.5f, SpeedMax = 3f, SizeMin = 0.04f, SizeMax = 0.08f,
            Gravity = 1.5f, Shape = ParticleSystemShapeType.Hemisphere,
            Radius = 0.1f, Euler = Up, Max = 16, Stretch = true, FadeIn = 0.02f
        });

        // A shock ring of width 1.6 at the catch point, with no ground search.
        LNE_RaceVfxKit.ShockRing(position, 1.6f,
            new Color(0.8f, 0.95f, 1f, 0.5f), 0.4f);
    }

    /// <summary>
    /// Eating meat whole: a brief wet guttering up at the mouth, then clean.
    /// </summary>
    internal static void Gulp(Transform character)
    {
        if (!character)
        {
            return;
        }

        // Aims just in front of and below the head; without a head bone it falls back to 1.6 units
        // up.
        var head = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.Head, "Head");

        var at = head
            ? head.position + (character.forward * 0.12f) + (-character.up * 0.06f)
            : character.position + Vector3.up * 1.6f;

        var go = LNE_RaceVfxKit.Transient("LNE_MyrmidonGulp", at, 1.5f);

        Drops(go.transform, "Drops", A(Teal, 0.9f), A(Glow, 0.8f), 0f, 6,
            0.3f, 1f, 0.04f, 0.07f, 2.2f, 0.35f, 0.6f,
            ParticleSystemShapeType.Sphere, 0.05f, Vector3.zero, Vector3.zero);

        // Rate 0 gives a cap of 6, which Emit(6) then fills in one call.
        Glints(go.transform, "Gleam", Glow, 0f, 0.1f, Vector3.zero, Vector3.one,
            true).Emit(6);
    }
}
