/*
 * Builds the dark elf's visual effects: procedurally painted textures and ability icons, then the
 * particle, quad, light and trail setups that game code calls for each ability moment. Painter
 * functions map each pixel's -1..1 coordinates to an alpha and a grey shade, and Paint rasterises
 * them into a grey-and-alpha texture; colour comes from the tints that later calls pass in.
 * Textures, the vine material and procedural icon sprites are built on first request and kept in
 * static fields, so later calls reuse the same objects. The effect methods combine these with
 * LNE_RaceVfxKit and LNE_GlyphVfx emitters, quads, flashes, rings and lights, and a bool named
 * elune switches many of them to larger, brighter settings. Palette colours are read from
 * LNE_DarkForestElfSystem each time they are used.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObleTo;

// The dark elf visual kit: cold moon-dark, violet arcane light and pale gold.
// Archery and owlcraft make the silhouette.
internal static class LNE_DarkElfVfx
{
    /// <summary>
    /// These are expression-bodied, so each read goes back to LNE_DarkForestElfSystem instead of
    /// holding a copy taken when this type loads.
    /// </summary>
    private static Color Moon => LNE_DarkForestElfSystem.Moon;
    private static Color EluneColor => LNE_DarkForestElfSystem.Elune;
    private static Color Night => LNE_DarkForestElfSystem.Night;
    private static Color Nature => LNE_DarkForestElfSystem.Nature;
    private static Color Leaf => LNE_DarkForestElfSystem.Leaf;
    /// <summary>
    /// Passed as Spec.Euler for Circle and Hemisphere emitter shapes. A -90 degree turn about X
    /// carries local +Z onto +Y.
    /// </summary>
    private static readonly Vector3 Up = new(-90f, 0f, 0f);

    /// <summary>
    /// Keeps the colour's RGB and replaces only its alpha. For example, A(Moon, 0.6f) gives Moon's
    /// hue at 60% opacity.
    /// </summary>
    private static Color A(Color c, float alpha) => new(c.r, c.g, c.b, alpha);

    #region Procedural art (coordinates run -1..1)

    /// <summary>
    /// Hermite smoothstep. x is normalised into 0..1 between the two edges and then eased with
    /// 3t²-2t³. For example, Smooth(0.9, 1.04, 0.97) gives t = 0.5 and returns 0.5. Values below e0
    /// return 0 and values above e1 return 1.
    /// </summary>
    private static float Smooth(float e0, float e1, float x)
    {
        float t = Mathf.Clamp01((x - e0) / (e1 - e0));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// A painter returns coverage, which Paint clamps into alpha, and writes a brightness into
    /// shade, which becomes the grey RGB value.
    /// </summary>
    private delegate float Painter(float u, float v, out float shade);

    /// <summary>
    /// Samples the painter once per pixel centre and stores the result as a texture whose RGB is
    /// the same grey and whose alpha is the coverage. Unity's SetPixels32 fills rows from the
    /// bottom, so v = -1 is the bottom edge of the image and v = 1 is the top.
    /// </summary>
    private static Texture2D Paint(string name, int w, int h, Painter paint, bool mips = true)
    {
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Pixel centres map into the -1..1 range. For w = 128, x = 0 gives u ≈ -0.992 and
                // x = 127 gives u ≈ 0.992, so the painter never sees exactly ±1.
                float u = (x + 0.5f) / w * 2f - 1f;
                float v = (y + 0.5f) / h * 2f - 1f;
                float alpha = Mathf.Clamp01(paint(u, v, out var shade));
                byte g = (byte)(255f * Mathf.Clamp01(shade));
                px[y * w + x] = new Color32(g, g, g, (byte)(255f * alpha));
            }
        }
        // Clamp wrapping stops bilinear filtering from blending pixels across the opposite edge of
        // the texture.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, mips) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px);
        // Uploads the pixels and mipmaps, then drops the CPU copy. After this the texture cannot
        // be read or repainted.
        tex.Apply(mips, makeNoLongerReadable: true);
        // Keeps the texture alive across scene loads, because the static caches below hold on to
        // it for the whole session.
        UnityEngine.Object.DontDestroyOnLoad(tex);
        return tex;
    }

    // Soft-edged ellipse mask.
    private static float Ellipse(float u, float v, float cx, float cy, float rx, float ry)
    {
        // Distance is normalised by each radius, so 1.0 lies on the ellipse. Coverage is full up
        // to 0.9 of the radius and reaches zero at 1.04. Exactly on the rim, Smooth gives about
        // 0.80, so coverage there is about 0.2.
        float du = (u - cx) / rx, dv = (v - cy) / ry;
        return 1f - Smooth(0.9f, 1.04f, Mathf.Sqrt(du * du + dv * dv));
    }

    /// <summary>
    /// Computes the sign of the point against each of the three edges. The point is inside, or on
    /// an edge, unless the signs are mixed, so the result does not depend on vertex winding. The
    /// edge is hard (0 or 1), with no soft fade.
    /// </summary>
    private static float Tri(float u, float v, Vector2 a, Vector2 b, Vector2 c)
    {
        float s1 = (u - b.x) * (a.y - b.y) - (a.x - b.x) * (v - b.y);
        float s2 = (u - c.x) * (b.y - c.y) - (b.x - c.x) * (v - c.y);
        float s3 = (u - a.x) * (c.y - a.y) - (c.x - a.x) * (v - a.y);
        bool neg = s1 < 0f || s2 < 0f || s3 < 0f, pos = s1 > 0f || s2 > 0f || s3 > 0f;
        return neg && pos ? 0f : 1f;
    }

    // Owl: a round body with ear tufts; wide, luminous eyes.
    private static float OwlBody(float u, float v, out float shade)
    {
        // The silhouette is the union, by Max, of the body, head and two ear tufts. Shade starts
        // from a feather banding of 0.55..0.7, rises to 1 inside the eye rims, and the pupils then
        // cut it by 60%. At a pupil centre, rim = 1 and pupil = 1, so shade = 1 × 0.4 = 0.4.
        float body = Ellipse(u, v, 0f, -0.25f, 0.4f, 0.55f);
        float head = Ellipse(u, v, 0f, 0.32f, 0.36f, 0.32f);
        float tufts = Mathf.Max(
            Tri(u, v, new Vector2(-0.33f, 0.5f), new Vector2(-0.12f, 0.58f), new Vector2(-0.3f, 0.86f)),
            Tri(u, v, new Vector2(0.33f, 0.5f), new Vector2(0.12f, 0.58f), new Vector2(0.3f, 0.86f)));
        float rim = Ellipse(u, v, -0.15f, 0.36f, 0.12f, 0.12f),
              rim2 = Ellipse(u, v, 0.15f, 0.36f, 0.12f, 0.12f);
        float pupil = Mathf.Max(Ellipse(u, v, -0.15f, 0.36f, 0.05f, 0.06f),
            Ellipse(u, v, 0.15f, 0.36f, 0.05f, 0.06f));
        // Banding in the range 0..1. Its stripes tilt away from the centre line because |u| is
        // added to the phase.
        float feathers = 0.5f + 0.5f * Mathf.Sin(v * 14f + Mathf.Abs(u) * 6f);
        float alpha = Mathf.Max(Mathf.Max(body, head), tufts);
        shade = Mathf.Lerp(0.55f + 0.15f * feathers, 1f, Mathf.Max(rim, rim2)) * (1f - 0.6f * pupil);
        return alpha;
    }

    // A wing: a long feathered arc tapering to the tips, with parallel quill lines.
    private static float WingShape(float u, float v, out float shade)
    {
        // t runs from 0 at u = -1 (the root) to 1 at u = 1 (the tip). The lower edge falls from
        // 0.55 to 0.30. The upper edge rises from -0.55 to 0.15, plus scallops of up to 0.08 from
        // six sine humps. At t = 0 the band is 1.1 tall; near the tip it narrows to about 0.15.
        float t = (u + 1f) * 0.5f;
        float lower = 0.55f - 0.25f * t * t, upper = -0.55f + 0.7f * t +
            0.08f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 6f));
        // A hard in-band mask. It is multiplied by a soft 0.08 fade inside each edge and by a tip
        // fade that starts at t = 0.92.
        float inside = v < lower && v > upper ? 1f : 0f;
        float fadeEdges = Smooth(0f, 0.08f, lower - v) * Smooth(0f, 0.08f, v - upper);
        shade = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 6f + v * 3f));
        return inside * fadeEdges * (1f - Smooth(0.92f, 1f, t));
    }

    /// <summary>
    /// Negates u, so the wing mirrors left to right: its tip sits at the left edge (u = -1) and its
    /// root at the right.
    /// </summary>
    private static float WingL(float u, float v, out float shade)
    {
        return WingShape(-u, v, out shade);
    }

    /// <summary>
    /// Draws the unmirrored wing, with its root at the left edge and its tip at the right edge (u =
    /// 1).
    /// </summary>
    private static float WingR(float u, float v, out float shade)
    {
        return WingShape(u, v, out shade);
    }

    // Vine: a wavy stem with banded markings; u runs along the stem, v across it.
    private static float Vine(float u, float v, out float shade)
    {
        // The stem's centre line wobbles by 0.08·sin(9u) in v. Alpha is full within 0.35 of that
        // line and fades to zero by 0.75. Shade adds banding along u and brightens toward v = 0.
        // Its peak of 1.1 is clamped to 1 by Paint.
        float stem = 1f - Smooth(0.35f, 0.75f, Mathf.Abs(v + 0.08f * Mathf.Sin(u * 9f)));
        float marks = 0.5f + 0.5f * Mathf.Sin(u * 14f);
        shade = 0.5f + 0.35f * marks + 0.25f * (1f - Mathf.Abs(v));
        return stem;
    }

    // Individual leaf/petal for particle flutter: oval with a thin stem.
    private static float LeafShape(float u, float v, out float shade)
    {
        // Scaling u by 1.6 shrinks the leaf along u. At v = 0 the half-width is 0.55 in t, so the
        // edge fades out between |u| ≈ 0.29 and 0.36. The 1 - v² factor pinches the width to
        // nothing as |v| approaches 1.
        float t = u * 1.6f, across = v;
        float half = 0.55f * (1f - across * across);
        float body = 1f - Smooth(half - 0.08f, half + 0.02f, Mathf.Abs(t));
        // A narrow band around u = 0 (|t| < 0.08) gets a shade of up to 1 instead of 0.65, which
        // draws a brighter line along v.
        float petiole = 1f - Smooth(0.02f, 0.08f, Mathf.Abs(t));
        shade = 0.65f + 0.35f * petiole;
        // The Smooth term fades out the rows nearest v = -1, so the shape does not end in a hard
        // cut at the bottom edge.
        return body * Smooth(-1f, -0.85f, across);
    }

    // The white eye: an almond outline with a round iris holding a slit pupil.
    private static float Eye(float u, float v, out float shade)
    {
        // The almond is the hard region between the curves ±0.42(1 - u²) and is drawn at 0.85
        // alpha. Shade is 0.6 in the white, 1 in the iris, and 0.6 + 0.4 - 0.7 = 0.3 at the pupil
        // centre.
        float almond = Mathf.Abs(v) < 0.42f * (1f - u * u) ? 1f : 0f;
        float iris = Ellipse(u, v, 0f, 0f, 0.26f, 0.26f);
        float pupil = Ellipse(u, v, 0f, 0f, 0.09f, 0.16f);
        // The outline reaches alpha 1 on each curve and falls to 0 within 0.06 of it. It is cut
        // off at |u| ≥ 0.95, where the two curves meet.
        float ring = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Abs(v) - 0.42f * (1f - u * u)) / 0.06f)
                     * (Mathf.Abs(u) < 0.95f ? 1f : 0f);
        shade = Mathf.Clamp01(0.6f + 0.4f * iris - 0.7f * pupil);
        return Mathf.Max(almond * 0.85f, ring);
    }

    /// <summary>
    /// Painted on the first call and returned from _owl after that. The same instance is used by
    /// both the body and glow quads in the owl overload below.
    /// </summary>
    internal static Texture2D Owl()
    {
        return _owl ??= Paint("LNE_DarkElfOwl", 128, 128, OwlBody);
    }

    /// <summary>
    /// Each mirror direction has its own cache field, so both wings are painted at most once.
    /// </summary>
    internal static Texture2D Wing(bool mirror)
    {
        return mirror ? _wingL ??= Paint("LNE_DarkElfWingL", 128, 64, WingL)
                      : _wingR ??= Paint("LNE_DarkElfWingR", 128, 64, WingR);
    }

    internal static Texture2D Vine()
    {
        return _vine ??= Paint("LNE_DarkElfVine", 64, 32, Vine);
    }

    internal static Texture2D LeafTex()
    {
        return _leaf ??= Paint("LNE_DarkElfLeaf", 32, 32, LeafShape);
    }

    internal static Texture2D EyeTex()
    {
        return _eye ??= Paint("LNE_DarkElfEye", 64, 64, Eye);
    }

    /// <summary>
    /// Lazy caches filled by the accessors above. They are only assigned, never cleared, in this
    /// class.
    /// </summary>
    private static Texture2D _owl, _wingL, _wingR, _vine, _leaf, _eye;
    private static Material _vineMaterial;

    /// <summary>
    /// Uses Unity's null check, so the material is built once from the cached vine texture and
    /// shared by every fallback root effect.
    /// </summary>
    private static Material VineMaterial()
    {
        if (_vineMaterial == null) _vineMaterial = LNE_RaceVfxKit.Mat(Vine(), false);
        return _vineMaterial;
    }
    #endregion

    #region Placeholder glyphs & icons

    /// <summary>
    /// A soft disc. Unlike Ellipse, whose fade scales with its radius, this fade has a fixed width:
    /// it runs from r - 0.03 to r + 0.02 in absolute units.
    /// </summary>
    private static float Circle(float u, float v, float cx, float cy, float r)
    {
        float du = u - cx, dv = v - cy;
        return 1f - Smooth(r - 0.03f, r + 0.02f, Mathf.Sqrt(du * du + dv * dv));
    }

    /// <summary>
    /// Capsule distance. The point is projected onto the segment and t is clamped so the ends are
    /// round. The 1e-5 floor avoids dividing by zero when a equals b, which then draws a dot.
    /// Coverage is full within 0.6w and zero beyond w. For w = 0.06 that is full inside 0.036 and
    /// gone at 0.06.
    /// </summary>
    private static float Segment(float u, float v, Vector2 a, Vector2 b, float w)
    {
        var p = new Vector2(u, v);
        Vector2 ab = b - a;
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-5f, ab.sqrMagnitude));
        float d = (p - (a + ab * t)).magnitude;
        return 1f - Smooth(w * 0.6f, w, d);
    }

    /// <summary>
    /// A disc minus a smaller disc shifted by (0.38r, 0.2r), which leaves a crescent opening toward
    /// the upper right. The clamp removes the negative values where only the inner disc lies.
    /// </summary>
    private static float Crescent(float u, float v, float cx, float cy, float r)
    {
        return Mathf.Clamp01(Circle(u, v, cx, cy, r) - Circle(u, v, cx + r * 0.38f, cy + r * 0.2f, r * 0.85f));
    }

    /// <summary>
    /// Sums the square roots of the per-axis distances. This gives a four-pointed star that reaches
    /// s along each axis but only 0.25s along the diagonals, since √0.25 + √0.25 = 1.
    /// </summary>
    private static float Star4(float u, float v, float cx, float cy, float s)
    {
        float au = Mathf.Abs(u - cx) / s, av = Mathf.Abs(v - cy) / s;
        float d = Mathf.Pow(au, 0.5f) + Mathf.Pow(av, 0.5f);
        return 1f - Smooth(0.9f, 1.05f, d);
    }

    // A diagonal arrow: shaft, head and fletching.
    private static float Arrow(float u, float v)
    {
        // The shaft runs from (-0.62, -0.62) to (0.45, 0.45). The head triangle caps the
        // upper-right end at (0.68, 0.68), and two short fletching strokes leave the lower-left
        // end along each axis.
        var tip = new Vector2(-0.62f, -0.62f);
        var nock = new Vector2(0.45f, 0.45f);
        float shaft = Segment(u, v, tip, nock, 0.06f);
        float head = Tri(u, v, new Vector2(0.68f, 0.68f), new Vector2(0.32f, 0.52f), new Vector2(0.52f, 0.32f));
        float fletch1 = Segment(u, v, new Vector2(-0.62f, -0.62f), new Vector2(-0.62f, -0.36f), 0.05f);
        float fletch2 = Segment(u, v, new Vector2(-0.62f, -0.62f), new Vector2(-0.36f, -0.62f), 0.05f);
        return Mathf.Max(Mathf.Max(shaft, head), Mathf.Max(fletch1, fletch2));
    }

    /// <summary>
    /// Returns glyph coverage for an ability id, usually 0..1. Icon clamps the result, so cases
    /// that add or scale layers do not need their own clamp. Ids with no case fall through to the
    /// hex glyph.
    /// </summary>
    private static float IconShape(int id, float u, float v)
    {
        switch (id)
        {
            case 1: // Calm — trees leaning away from a sphere of light
                return Mathf.Max(
                    Ellipse(u, v, 0f, -0.25f, 0.34f, 0.28f),
                    Mathf.Max(Mathf.Max(Circle(u, v, -0.45f, 0.12f, 0.13f), Circle(u, v, -0.16f, 0.4f, 0.14f)),
                              Mathf.Max(Circle(u, v, 0.16f, 0.4f, 0.14f), Circle(u, v, 0.45f, 0.12f, 0.13f))));
            case 2: // Roots — two winding stems
                // Vertical strokes centred at u = -0.22 + 0.18·sin(5v) and at +0.22 with a 2.4
                // phase shift, so they wind out of step. Each is full within 0.05 and gone past
                // 0.09.
                float stem1 = 1f - Smooth(0.05f, 0.09f, Mathf.Abs(u + 0.22f - 0.18f * Mathf.Sin(v * 5f)));
                float stem2 = 1f - Smooth(0.05f, 0.09f, Mathf.Abs(u - 0.22f - 0.18f * Mathf.Sin(v * 5f + 2.4f)));
                // Three round stones beside the stems.
                float stone = Mathf.Max(Ellipse(u, v, -0.5f, 0.3f, 0.16f, 0.08f), Mathf.Max(
                    Ellipse(u, v, 0.5f, -0.1f, 0.16f, 0.08f),
                    Ellipse(u, v, -0.05f, 0.62f, 0.12f, 0.07f)));
                // A hard cut at |v| = 0.8 stops the stems short of the badge rim. The stones are
                // not cut.
                return Mathf.Max(Mathf.Max(stem1, stem2) * (Mathf.Abs(v) < 0.8f ? 1f : 0f), stone);
            case 3: // Lunar Arrows — arrow with a crescent moon
                return Mathf.Max(Arrow(u, v), Crescent(u, v, -0.35f, 0.38f, 0.28f));
            case 4: // Elune's Arrow — arrow with a large radiant star
                return Mathf.Max(Arrow(u, v), Star4(u, v, 0.45f, 0.45f, 0.42f));
            case 5: // Owl — round head with white eyes, ear tufts and a beak
                // The head is later scaled to 0.55 so it sits dimmer than the eyes, tufts and beak
                // drawn over it.
                float head = Ellipse(u, v, 0f, -0.05f, 0.62f, 0.55f);
                float eyes = Mathf.Max(Circle(u, v, -0.25f, 0.05f, 0.2f), Circle(u, v, 0.25f, 0.05f, 0.2f));
                float pupil = Mathf.Max(Circle(u, v, -0.25f, 0.05f, 0.08f), Circle(u, v, 0.25f, 0.05f, 0.08f));
                float tufts = Mathf.Max(Tri(u, v, new Vector2(-0.55f, 0.3f), new Vector2(-0.25f, 0.45f), new Vector2(-0.55f, 0.75f)),
                                        Tri(u, v, new Vector2(0.55f, 0.3f), new Vector2(0.25f, 0.45f), new Vector2(0.55f, 0.75f)));
                float beak = Tri(u, v, new Vector2(-0.08f, -0.12f), new Vector2(0.08f, -0.12f), new Vector2(0f, -0.32f));
                return Mathf.Clamp01(Mathf.Max(head * 0.55f, Mathf.Max(tufts, Mathf.Max(eyes - pupil * 0.9f, beak))));
            case 6: // Starfall — three stars joined in a small constellation
                float star = Mathf.Max(Star4(u, v, 0.3f, -0.35f, 0.3f), Mathf.Max(
                    Star4(u, v, -0.35f, 0.05f, 0.24f),
                    Star4(u, v, 0.35f, 0.45f, 0.2f)));
                // The connecting lines are later drawn at 70% so the three stars stay the
                // brightest part.
                float lines = Mathf.Max(Segment(u, v, new Vector2(0.3f, -0.35f), new Vector2(-0.2f, 0.25f), 0.04f),
                                        Mathf.Max(Segment(u, v, new Vector2(-0.35f, 0.05f), new Vector2(-0.75f, 0.55f), 0.035f),
                                                  Segment(u, v, new Vector2(0.35f, 0.45f), new Vector2(0.05f, 0.8f), 0.03f)));
                return Mathf.Max(star, lines * 0.7f);
            case 7: // Moon Call — crescent rising over ground
                return Mathf.Max(Crescent(u, v, 0f, 0f, 0.62f) * 0.85f, Ellipse(u, v, -0.15f, -0.05f, 0.14f, 0.07f));
            case 8: // Eluneara — crescent with star field
                return Mathf.Max(Crescent(u, v, -0.1f, -0.05f, 0.55f),
                    Mathf.Max(Star4(u, v, 0.5f, 0.45f, 0.2f), Star4(u, v, 0.35f, -0.45f, 0.14f)));
            default:
                // Unknown: generic hex for ability ids past 8
                float hex = Mathf.Abs(v) < 0.5f * (1f - u * u * 1.2f) ? 1f : 0f;
                float center = Ellipse(u, v, 0f, 0f, 0.12f, 0.22f);
                return Mathf.Clamp01(hex - center * 0.9f);
        }
    }

    /// <summary>
    /// Holds only procedurally painted sprites. Sprites returned by the embedded loader are not
    /// stored here.
    /// </summary>
    private static readonly Dictionary<int, Sprite> Icons = new();

    /// <summary>
    /// Resolves a sprite in order: first the embedded PNG for ids 1–6 when the loader returns one,
    /// then a cached procedural sprite, and otherwise a freshly painted 64×64 round badge. Ids 7, 8
    /// and any others always take the procedural path.
    /// </summary>
    internal static Sprite Icon(int id)
    {
        // Use embedded art if present; otherwise procedural sprite.
        string embedded = id switch
        {
            1 => "LNE_DarkElfCalmIcon.png",
            2 => "LNE_DarkElfRootsIcon.png",
            3 => "LNE_DarkElfLunarArrowsIcon.png",
            4 => "LNE_DarkElfEluneArrowIcon.png",
            5 => "LNE_DarkElfOwlIcon.png",
            6 => "LNE_DarkElfStarfallIcon.png",
            _ => null,
        };
        if (embedded != null)
        {
            var loaded = LNE_EmbeddedIconLoader.LoadSprite(embedded);
            if (loaded != null) return loaded;
        }
        // Uses Unity's null check, so if a cached sprite has been destroyed it is repainted and
        // overwrites its entry below.
        if (Icons.TryGetValue(id, out var s) && s != null) return s;

        const int size = 64;
        var px = new Color32[size * size];
        // Cosmic: deep violet-to-midnight sky, volumetric rim, and a hard bright outline
        // so the glyph reads in inventory grids.
        var sky0 = new Color(0.03f, 0.03f, 0.1f);
        var sky1 = new Color(0.10f, 0.08f, 0.24f);
        var outline = new Color(0.66f, 0.58f, 1f);
        bool nature = id == 1 || id == 2;  // Calm & Roots use Leaf/Nature colors; others use Moon/Elune
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // Uses the same pixel-centre mapping as Paint, so v = -1 is the bottom row.
            float u = (x + 0.5f) / size * 2f - 1f;
            float v = (y + 0.5f) / size * 2f - 1f;
            float r = Mathf.Sqrt(u * u + v * v);
            // Cuts the square into a disc. Alpha fades between radius 0.92 and 0.98, so the
            // corners are fully transparent.
            float alpha = 1f - Smooth(0.92f, 0.98f, r);
            // Background sky gradient: brighter at center, darker toward edge
            Color bg = Color.Lerp(sky0, sky1, Mathf.Clamp01(1f - r));
            // Sharp violet rim outline for silhouette clarity
            Color cv = Color.Lerp(bg, outline, Mathf.Clamp01(1f - Mathf.Abs(r - 0.88f) / 0.045f) * 0.9f);
            // Scaling coordinates by 1.12 means a glyph edge at 1.0 lands at radius ≈ 0.89. This
            // keeps the shape inside the rim and the alpha cutoff.
            float shape = Mathf.Clamp01(IconShape(id, u * 1.12f, v * 1.12f));
            // Colors: Calm & Roots use a leaf→nature gradient, the rest an Elune→moon gradient
            Color shapeC = nature
                ? Color.Lerp(Leaf, Nature, Mathf.Clamp01(v * 0.5f + 0.6f))
                : Color.Lerp(EluneColor, Moon, Mathf.Clamp01(v * 0.5f + 0.6f));
            cv = Color.Lerp(cv, shapeC, shape);
            px[y * size + x] = new Color32((byte)(255f * cv.r), (byte)(255f * cv.g), (byte)(255f * cv.b), (byte)(255f * alpha));
        }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = "LNE_DarkElfIcon" + id, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px);
        tex.Apply(false, makeNoLongerReadable: true);
        UnityEngine.Object.DontDestroyOnLoad(tex);
        // Uses a centred pivot and 100 pixels per unit.
        var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        UnityEngine.Object.DontDestroyOnLoad(sprite);
        // Cached under its id so later calls skip painting.
        Icons[id] = sprite;
        return sprite;
    }
    #endregion

    #region Effects

    /// <summary>
    /// SetParent with worldPositionStays false, so the new object's localPosition is measured in
    /// the parent's space.
    /// </summary>
    private static Transform Child(Transform parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go.transform;
    }

    // Pale moonmote that travels slowly upward and twinkle-fades.
    private static ParticleSystem Motes(Transform parent, string name, Color a, Color b,
        float rate, float radius, float up, float life, int max, bool world = true)
    {
        // The shortest lifetime is 60% of life. For example, life 1.4 gives 0.84..1.4 seconds. The
        // up argument becomes UpVelocity, and world chooses between world and local simulation as
        // the flag is named.
        return LNE_RaceVfxKit.Emitter(parent, name, new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = a, B = b, Rate = rate,
            LifeMin = life * 0.6f, LifeMax = life, SpeedMin = 0.05f, SpeedMax = 0.3f,
            SizeMin = 0.04f, SizeMax = 0.08f, UpVelocity = up, Radius = radius, Max = max,
            Noise = 0.4f, World = world, FadeIn = 0.25f
        });
    }

    // Leaves/pollen — alpha-blended because they are in the world, misting gently downward.
    private static ParticleSystem Leaves(Transform parent, string name, float rate, int burst,
        float radius, float speed, float life)
    {
        // Loop is set only when burst ≤ 0, so any burst makes a one-shot emitter. Max makes room
        // for burst + 4 + rate × life particles, with a floor of 12. For example, a tame Calm
        // (burst 30, rate 0) gets 34, and Roots (burst 18) gets 22.
        return LNE_RaceVfxKit.Emitter(parent, name, new LNE_RaceVfxKit.Spec
        {
            Texture = LeafTex(), Additive = false, A = A(Leaf, 1f), B = A(Nature, 0.95f),
            Rate = rate, Burst = burst, Loop = burst <= 0, LifeMin = life * 0.6f, LifeMax = life,
            SpeedMin = speed * 0.4f, SpeedMax = speed, SizeMin = 0.08f, SizeMax = 0.15f,
            Gravity = 0.15f, Radius = radius, Max = Mathf.Max(12, burst + 4 + Mathf.CeilToInt(rate * life)),
            Noise = 0.6f, Spin = 220f, FadeIn = 0.1f
        });
    }

    // A flat ring lying on the ground — for roots and calm.
    private static MeshRenderer FlatRing(Transform parent, float size)
    {
        // Tilted 90 degrees about X to lie flat. Callers set its height and size.
        var ring = LNE_RaceVfxKit.NewQuad("Ring", parent, LNE_RaceVfxKit.Ring(), additive: true, size: size);
        ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        return ring;
    }

    // A soft violet veil around the character at all times, layered over the race tint.
    internal static GameObject Shadow(Transform character)
    {
        // Parented to the character so it follows without a follow component. The caller owns the
        // returned object and must remove it.
        var go = new GameObject("LNE_DarkElfShadow");
        go.transform.SetParent(character, false);
        LNE_GlyphVfx.Flipbook(go.transform, "Veil", new LNE_RaceVfxKit.Spec
        {
            Additive = false, A = new Color(0.08f, 0.05f, 0.18f, 0.35f),
            B = new Color(0.05f, 0.03f, 0.12f, 0.25f), Rate = 6f, LifeMin = 1.2f, LifeMax = 1.8f,
            SpeedMin = 0f, SpeedMax = 0.1f, SizeMin = 0.6f, SizeMax = 0.9f, UpVelocity = 0.25f,
            Radius = 0.4f, Position = new Vector3(0f, 0.6f, 0f), ShapeScale = new Vector3(1f, 1.4f, 1f), Max = 16, Spin = 20f
        }, LNE_GlyphVfx.SmokeSheet(), LNE_GlyphVfx.SmokeFade(0.15f),
           LNE_GlyphVfx.Curve(0f, 0.7f, 1f, 1.4f));
        // Local simulation (world: false) keeps the motes around the body while the character
        // moves.
        Motes(Child(go.transform, "Body", new Vector3(0f, 0.8f, 0f)), "Motes",
            A(EluneColor, 0.6f), A(Night, 0.5f), 6f, 0.45f, 0.3f, 1.4f, 14, world: false);
        return go;
    }

    // A moon glow held in the off hand while the bow is drawn.
    internal static GameObject BowGlow(Transform character, bool elune)
    {
        // If the left-hand bone is found, the anchor tracks it. Otherwise a fixed local offset
        // stands in. The elune flag picks a larger glow (0.55 vs 0.4), more motes (16 vs 9) and a
        // different light value (0.9 vs 0.6).
        var hand = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.LeftHand, "LeftHand");
        var go = new GameObject("LNE_DarkElfBowGlow");
        go.transform.SetParent(character, false);
        var anchor = Child(go.transform, "Hand", Vector3.zero);
        if (hand != null)
        {
            // Placed at the hand right away so the glow starts in the right spot, instead of
            // waiting for LNE_VfxFollow to move it.
            anchor.position = hand.position;
            anchor.gameObject.AddComponent<LNE_VfxFollow>().Target = hand;
        }
        else anchor.localPosition = new Vector3(-0.3f, 1.3f, 0.3f);
        var glow = LNE_RaceVfxKit.NewQuad("Glow", anchor, LNE_RaceVfxKit.Glow(), true, size: elune ? 0.55f : 0.4f, twoSided: true);
        LNE_GlyphVfx.Pulse(glow, elune ? EluneColor : Moon, 1.2f, 0f, 1.8f, 0.25f);
        Motes(anchor, "Motes", A(Moon, 0.9f), A(elune ? EluneColor : Moon, 0.8f),
            elune ? 16f : 9f, 0.12f, 0.4f, 0.7f, 20, world: true);
        LNE_GlyphVfx.AddLight(anchor, Vector3.zero, elune ? EluneColor : Moon, 2.5f, elune ? 0.9f : 0.6f, 0.12f);
        return go;
    }

    // Moon Call: a ground shock ring at the cast point, rising motes and a flash of moonlight.
    internal static void MoonCall(Transform character, bool elune)
    {
        // Everything is placed at the ground point below the character. The Elune variant uses a
        // wider shock ring (4 vs 3) and a 30-spark burst instead of 20, both under the Max of 40.
        // The flash sits 1.2 above the ground.
        if (character == null) return;
        var ground = LNE_RaceVfxKit.GroundPoint(character.position);
        LNE_RaceVfxKit.ShockRing(ground, elune ? 4f : 3f, A(elune ? EluneColor : Moon, 0.8f), 0.45f);
        var go = LNE_RaceVfxKit.Transient("LNE_DarkElfMoonCall", ground, 2f);
        LNE_RaceVfxKit.Emitter(
            go.transform, "Rise", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = A(Moon, 1f), B = A(EluneColor, 0.9f),
                Loop = false, Burst = elune ? 30 : 20, LifeMin = 0.5f, LifeMax = 0.9f,
                SpeedMin = 0f, SpeedMax = 0.4f, SizeMin = 0.05f, SizeMax = 0.1f, UpVelocity = 3.5f,
                Shape = ParticleSystemShapeType.Circle, Radius = 0.6f, Euler = Up, Max = 40, Stretch = true, FadeIn = 0.05f
            });
        LNE_RaceVfxKit.Flash(ground + Vector3.up * 1.2f, elune ? EluneColor : Moon, 6f, 2f, 0.4f);
    }

    // A pale comet trail behind every Lunar Arrow; wider and brighter for Elune's.
    internal static void ArrowTrail(Transform projectile, bool elune)
    {
        // Parented to the projectile, so the trail, glow, sparks and light travel with it. The
        // spark Rate is left at 0, and spark output is set through PerMeter instead (8 for Elune,
        // 4 otherwise).
        if (projectile == null) return;
        var go = new GameObject("LNE_DarkElfArrowTrail");
        go.transform.SetParent(projectile, false);
        LNE_GlyphVfx.AddTrail(go, elune ? 0.45f : 0.3f, elune ? 0.16f : 0.09f,
            Moon, elune ? EluneColor : Night, 0.85f);
        var glow = LNE_RaceVfxKit.NewQuad("Glow", go.transform, LNE_RaceVfxKit.Glow(),
            additive: true, size: elune ? 0.6f : 0.35f, twoSided: true);
        LNE_GlyphVfx.Pulse(glow, elune ? EluneColor : Moon, 1.3f, 0f, 3f, 0.2f);
        var sparks = LNE_RaceVfxKit.Emitter(go.transform, "Sparks", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = A(Moon, 1f), B = A(EluneColor, 0.8f),
            Rate = 0f, LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 0f, SpeedMax = 0.3f,
            SizeMin = 0.03f, SizeMax = 0.07f, Radius = 0.05f, Max = 60, FadeIn = 0.05f
        });
        LNE_GlyphVfx.PerMeter(sparks, elune ? 8f : 4f);
        LNE_GlyphVfx.AddLight(go.transform, Vector3.zero, elune ? EluneColor : Moon,
            elune ? 3f : 2f, 0.8f, 0.1f);
    }

    // Impact bloom for Lunar Arrows and Elune's Arrow: sparks fly radially outward,
    // a brief expanding flash, and a ground shock ring when impact is near the ground.
    internal static void MoonBurst(Vector3 point, bool elune)
    {
        // Scale 1.6 enlarges the Elune burst. Sparks become RoundToInt(25.6) = 26 with speeds
        // 2.4..6.4, the flash grows to 3.52, the shock ring to 3.84, and the flash value to 6.4.
        float scale = elune ? 1.6f : 1f;
        var go = LNE_RaceVfxKit.Transient("LNE_DarkElfMoonBurst", point, 2f);
        LNE_RaceVfxKit.Emitter(
            go.transform, "Sparks", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = A(Moon, 1f), B = A(EluneColor, 0.9f),
                Loop = false, Burst = Mathf.RoundToInt(16 * scale), LifeMin = 0.3f, LifeMax = 0.6f,
                SpeedMin = 1.5f * scale, SpeedMax = 4f * scale, SizeMin = 0.04f, SizeMax = 0.09f,
                Gravity = 0.4f, Radius = 0.1f, Max = 40, Stretch = true, FadeIn = 0.02f
            });
        var flash = LNE_RaceVfxKit.NewQuad("Flash", go.transform, LNE_RaceVfxKit.Glow(), additive: true, size: 0.5f, twoSided: true);
        flash.gameObject.AddComponent<LNE_VfxGrow>().Setup(flash, elune ? EluneColor : Moon, 0.4f, 2.2f * scale, 0.35f, 1.4f);
        var ground = LNE_RaceVfxKit.GroundPoint(point);
        // The ground ring appears only when the impact is within 1.5 of the ground point below it.
        // For example, an arrow striking a wall 2 units up gets sparks and flashes but no ring.
        if (Mathf.Abs(ground.y - point.y) < 1.5f)
            LNE_RaceVfxKit.ShockRing(ground, 2.4f * scale, A(elune ? EluneColor : Moon, 0.7f), 0.35f);
        LNE_RaceVfxKit.Flash(point, elune ? EluneColor : Moon, 4f * scale, 1.6f, 0.3f);
    }

    // A quick gleam rising from the point.
    internal static void Recover(Vector3 point)
    {
        // A small upward burst of 8 sparks, capped at 10, fading from Nature to Moon.
        var go = LNE_RaceVfxKit.Transient("LNE_DarkElfRecover", point, 1.2f);
        LNE_RaceVfxKit.Emitter(
            go.transform, "Gleam", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = A(Nature, 1f), B = A(Moon, 0.9f),
                Loop = false, Burst = 8, LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 0.3f, SpeedMax = 1f,
                SizeMin = 0.04f, SizeMax = 0.07f, UpVelocity = 1f, Radius = 0.08f, Max = 10, FadeIn = 0.05f
            });
    }

    // A violet burst of streaking sparks with a short flash.
    internal static void ShadowStrike(Vector3 point)
    {
        // A one-shot burst of 14 stretched sparks, plus a short Elune-coloured flash at the same
        // point.
        var go = LNE_RaceVfxKit.Transient("LNE_DarkElfShadowStrike", point, 1.5f);
        LNE_RaceVfxKit.Emitter(
            go.transform, "Burst", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = A(EluneColor, 1f), B = A(Night, 0.9f),
                Loop = false, Burst = 14, LifeMin = 0.25f, LifeMax = 0.5f, SpeedMin = 2f, SpeedMax = 4f,
                SizeMin = 0.05f, SizeMax = 0.1f, Radius = 0.1f, Max = 16, Stretch = true, FadeIn = 0.02f
            });
        LNE_RaceVfxKit.Flash(point, EluneColor, 3f, 1.5f, 0.25f);
    }

    // Calm Woodland Creature: leaves stir around the target, moonmotes gather, a flat
    // green ring settles at its feet, and taming raises a soft moon column.
    internal static void Calm(Transform target, bool tame)
    {
        // Parented to the target so it moves with it. Taming doubles the burst to 30 leaves, moves
        // them faster, adds the moon pillar and a flash 1 above the target, and extends the
        // release from 2 to 2.6 seconds.
        if (target == null) return;
        var go = new GameObject("LNE_DarkElfCalm");
        go.transform.SetParent(target, false);
        Leaves(Child(go.transform, "Leaves", new Vector3(0f, 0.8f, 0f)), "Leaves",
            0f, burst: tame ? 30 : 16, radius: 0.8f, speed: tame ? 2.5f : 1.2f, life: 1.6f);
        Motes(Child(go.transform, "Body", new Vector3(0f, 0.8f, 0f)), "Motes",
            A(Nature, 0.9f), A(Moon, 0.8f), 10f, 0.6f, 0.5f, 1.2f, 20, world: false);
        var ring = FlatRing(go.transform, 1.8f);
        // The ring is raised 0.06 so it sits just above the target's feet instead of exactly at
        // its pivot.
        ring.transform.localPosition = new Vector3(0f, 0.06f, 0f);
        LNE_GlyphVfx.Pulse(ring, Nature, 0.9f, 25f, 0.8f, 0.2f);
        LNE_GlyphVfx.AddLight(go.transform, new Vector3(0f, 1f, 0f), Nature, 3f, 0.7f, 0.1f);
        if (tame)
        {
            LNE_GlyphVfx.Pillar(go.transform, Moon, 1.2f, 6f, 1.2f, 0.2f, 1.2f, 0.8f);
            LNE_RaceVfxKit.Flash(target.position + Vector3.up, Moon, 6f, 2.5f, 0.5f);
        }
        LNE_GlyphVfx.ReleaseAfter(go, tame ? 2.6f : 2f, 0.8f);
    }

    // Roots: vines rip out of the ground and pin the creature for the held seconds,
    // with a scuffed ground fissure, leaves and dust.
    internal static void Roots(Transform target, float seconds)
    {
        // Height and radius come from the Character component when there is one, otherwise 1.8 and
        // 0.5. Create returns false when it cannot build its roots, and the dark elf vines with
        // the shared vine material are built instead.
        if (target == null) return;
        var character = target.GetComponent<Character>();
        float height = character != null ? character.GetHeight() : 1.8f;
        // Prefer game vine-root clones; dark-elf vines are the fallback.
        if (!LNE_DarkElfVineRoots.Create(target, seconds, height,
               character != null ? character.GetRadius() : 0.5f))
            LNE_DarkElfRoots.Create(target, seconds, height, VineMaterial());

        // Cue first so the eruption does not bury it in the mix.
        LNE_BundleSfx.Play("LNE_DarkElfRootsSfx", target.position, volume: 1.0f, minDistance: 3f, maxDistance: 30f);

        var ground = LNE_RaceVfxKit.GroundPoint(target.position);
        // A dark fissure with a green leaking edge, growing outward as the vines crack
        // the earth and shrinking back as they sink.
        var ring = LNE_RaceVfxKit.NewGroundDecal("LNE_DarkElfRootsGround", ground,
            LNE_RaceVfxKit.Fissure(), additive: false, size: 2.6f, out _);
        // The grow component sits on the decal's parent object. Its duration argument is seconds +
        // 0.8, so its timing follows the hold length.
        ring.transform.parent.gameObject.AddComponent<LNE_VfxGrow>()
            .Setup(ring, new Color(0.3f, 0.42f, 0.16f, 1f), 1f, 2.6f, seconds + 0.8f, 1.5f, 0.06f);

        // The leaf and dust bursts start 0.3 above the ground point. Both are one-shot, with dust
        // capped at 8.
        var go = LNE_RaceVfxKit.Transient("LNE_DarkElfRootsLeaves", ground + Vector3.up * 0.3f, 2.5f);
        Leaves(go.transform, "Leaves", 0f, burst: 18, radius: 0.5f, speed: 2.2f, life: 1.4f);
        LNE_RaceVfxKit.Emitter(
            go.transform, "Dust", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Smoke(), Additive = false, A = new Color(0.35f, 0.3f, 0.2f, 0.45f),
                B = new Color(0.28f, 0.24f, 0.16f, 0.35f), Loop = false,
                Burst = 6, LifeMin = 0.8f, LifeMax = 1.2f, SpeedMin = 0.5f, SpeedMax = 1.2f,
                SizeMin = 0.5f, SizeMax = 0.8f, Grow = 1.8f, Shape = ParticleSystemShapeType.Circle,
                Radius = 0.4f, Euler = Up, Max = 8, FadeIn = 0.05f
            });
    }

    // Stun: three small stars circling above the target's head for the held seconds.
    internal static void Stun(Transform target, float seconds)
    {
        // Not parented to the target. LNE_VfxFollow carries it, offset to 0.3 above the target's
        // height, or above 1.8 with no Character.
        if (target == null) return;
        var character = target.GetComponent<Character>();
        var go = new GameObject("LNE_DarkElfStun");
        go.transform.position = target.position;
        var follow = go.AddComponent<LNE_VfxFollow>();
        follow.Target = target;
        follow.Offset = Vector3.up * ((character != null ? character.GetHeight() : 1.8f) + 0.3f);

        var spin = new GameObject("Spin");
        spin.transform.SetParent(go.transform, false);
        var stars = new List<Transform>();
        for (int i = 0; i < 3; i++)
        {
            // Three stars 120 degrees apart on a circle of radius 0.35: at angle 0, (0.35, 0, 0);
            // then about (-0.175, 0, 0.303) and (-0.175, 0, -0.303). The first is tinted Moon and
            // the other two Elune.
            float angle = i * Mathf.PI * 2f / 3f;
            var star = Child(spin.transform, "Star", new Vector3(Mathf.Cos(angle) * 0.35f, 0f, Mathf.Sin(angle) * 0.35f));
            var glow = LNE_RaceVfxKit.NewQuad("Glow", star, LNE_RaceVfxKit.Spark(), additive: true, size: 0.22f, twoSided: true);
            LNE_GlyphVfx.Pulse(glow, i == 0 ? Moon : EluneColor, 1.5f, 0f, 3f, 0.25f);
            stars.Add(star);
        }
        spin.AddComponent<LNE_VfxOrbit>().Setup(220f, stars, 0.05f);
        LNE_GlyphVfx.ReleaseAfter(go, seconds, 0.4f);
    }

    // Owl's secret-sharing mark: a small round eye above the chosen target's head.
    // The returned object is released by the holder.
    internal static GameObject EyeMark(Character target)
    {
        // target is dereferenced right away, so it must not be null. The eye starts 0.6 above its
        // height and is then kept there by LNE_DarkElfFollowTop. The caller releases the returned
        // object.
        var go = new GameObject("LNE_DarkElfEyeMark");
        go.transform.position = target.transform.position + Vector3.up * (target.GetHeight() + 0.6f);
        go.AddComponent<LNE_DarkElfFollowTop>().Target = target;
        var quad = LNE_RaceVfxKit.NewQuad("Eye", go.transform, EyeTex(), additive: true, size: 0.42f, twoSided: true);
        LNE_GlyphVfx.Pulse(quad, EluneColor, 1.4f, 0f, 1.6f, 0.2f);
        return go;
    }

    // The owl's body: a camera-facing face with a lit layer, two wings, drifting
    // feathers and a moonlight glow.
    internal static void OwlBody(Transform root, out Transform left, out Transform right)
    {
        // Builds the flying owl under root and hands the two wing pivots back through left and
        // right so the caller can move them. The body and a slightly larger additive glow share
        // the painted owl texture.
        var face = new GameObject("Face");
        face.transform.SetParent(root, false);
        face.AddComponent<LNE_VfxBillboard>(); // a face always looks at the camera
        var body = LNE_RaceVfxKit.NewQuad("Body", face.transform, Owl(), false, size: 1.1f);
        LNE_GlyphVfx.Pulse(body, Moon, 1.1f, 0f, 0.6f, 0.06f);
        var glow = LNE_RaceVfxKit.NewQuad("Glow", face.transform, Owl(), true, size: 1.15f);
        // Push the lit layer slightly deeper so the unlit body stays crisp over it.
        glow.transform.localPosition = new Vector3(0f, 0f, -0.01f);
        LNE_GlyphVfx.Pulse(glow, EluneColor, 0.8f, 0f, 1f, 0.15f);

        // Wing pivots sit 0.72 to each side of the face. The left one gets the mirrored wing
        // texture, whose tip points outward to the left.
        left = Child(face.transform, "WingL", new Vector3(-0.72f, 0.05f, 0.01f));
        right = Child(face.transform, "WingR", new Vector3(0.72f, 0.05f, 0.01f));
        var stroke = LNE_RaceVfxKit.NewQuad("Wing", left, Wing(true), true, size: 1f);
        stroke.transform.localScale = new Vector3(1.1f, 0.8f, 1f);
        LNE_GlyphVfx.Pulse(stroke, Moon, 1f, 0f, 1f, 0.1f);
        var stroke2 = LNE_RaceVfxKit.NewQuad("Wing", right, Wing(false), true, size: 1f);
        stroke2.transform.localScale = new Vector3(1.1f, 0.8f, 1f);
        LNE_GlyphVfx.Pulse(stroke2, Moon, 1f, 0f, 1f, 0.1f);

        // Feathers drifting downward during flight.
        var drift = Motes(root, "Feathers", A(Moon, 0.9f), A(EluneColor, 0.8f),
            0f, radius: 0.3f, up: -0.3f, life: 1.2f, max: 60, world: true);
        LNE_GlyphVfx.PerMeter(drift, 3f);
        LNE_GlyphVfx.AddLight(root, Vector3.zero, Moon, 6f, 1f, 0.1f);
    }

    // Owl's Watch: a pale ring laid on the ground for the watch's duration.
    // It fades on its own, so nothing is left to clean up.
    internal static void OwlWatch(Vector3 point, float seconds)
    {
        // Raised 0.06 above the ground point. The 6-wide ring is released 1.4 seconds after the
        // watch's length, with 1 as the fade value.
        var go = new GameObject("LNE_DarkElfOwlWatch");
        go.transform.position = LNE_RaceVfxKit.GroundPoint(point) + Vector3.up * 0.06f;
        var ring = FlatRing(go.transform, 6f);
        LNE_GlyphVfx.Pulse(ring, A(EluneColor, 0.7f), 0.5f, 10f, 0.5f, 0.25f);
        LNE_GlyphVfx.ReleaseAfter(go, seconds + 1.4f, 1f);
    }

    // Starfall: a glowing floor disc, twinkling motes high in the sky, and a ring
    // marking the area for its full duration.
    internal static void StarfallArea(Transform root, float radius, float seconds)
    {
        // The ring (2.1 × radius) and the floor glow (2.2 × radius) slightly overshoot the area.
        // They sit at 0.06 and 0.04 so the two flat layers do not share a plane.
        var ring = FlatRing(Child(root, "Ring", new Vector3(0f, 0.06f, 0f)), radius * 2.1f);
        LNE_GlyphVfx.Pulse(ring, EluneColor, 0.9f, 12f, 0.8f, 0.2f);
        var floor = LNE_RaceVfxKit.NewQuad("Glow", Child(root, "Ground", new Vector3(0f, 0.04f, 0f)),
            LNE_RaceVfxKit.Glow(), additive: true, size: radius * 2.2f);
        floor.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        LNE_GlyphVfx.Pulse(floor, A(Night, 0.6f), 0.5f, 0f, 0.6f, 0.2f);
        // Twinkles spawn on a circle of the area's radius, 16 units overhead.
        LNE_RaceVfxKit.Emitter(
            Child(root, "Sky", new Vector3(0f, 16f, 0f)), "Twinkle", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = A(Moon, 1f), B = A(EluneColor, 0.9f),
                Rate = 30f, LifeMin = 0.4f, LifeMax = 0.9f, SpeedMin = 0f, SpeedMax = 0.1f,
                SizeMin = 0.1f, SizeMax = 0.25f, Shape = ParticleSystemShapeType.Circle,
                Radius = radius, Euler = Up, Max = 50, FadeIn = 0.3f
            });
        LNE_GlyphVfx.AddLight(root, new Vector3(0f, 4f, 0f), EluneColor, radius * 2f, 0.9f, 0.15f);
        // Releases the caller's root object itself, 0.6 seconds after the effect's length.
        LNE_GlyphVfx.ReleaseAfter(root.gameObject, seconds + 0.6f, 1f);
    }

    // One star of the fall: a bright core with comet trail, dropping from above to its spot.
    internal static void Star(Vector3 point)
    {
        // The start point is 18 up and offset by (-4, 2) horizontally, so the star comes in on a
        // slant. Movement from From to To is left to LNE_DarkElfFallingStar. The object starts at
        // From so it does not appear at the origin first.
        var go = new GameObject("LNE_DarkElfStar");
        var star = go.AddComponent<LNE_DarkElfFallingStar>();
        star.From = point + new Vector3(-4f, 18f, 2f);
        star.To = point;
        go.transform.position = star.From;
        var core = LNE_RaceVfxKit.NewQuad("Core", go.transform, LNE_RaceVfxKit.Glow(), additive: true, size: 0.55f, twoSided: true);
        LNE_GlyphVfx.Pulse(core, Moon, 1.5f, 0f, 4f, 0.15f);
        LNE_GlyphVfx.AddTrail(go, 0.25f, 0.22f, Moon, EluneColor, 0.9f);
    }

    // A star reaching the earth: sparks, a shock ring and a flash.
    internal static void StarImpact(Vector3 point)
    {
        // A one-shot hemisphere of 14 sparks turned by Up, a 3.6 shock ring at the point, and a
        // flash 0.5 above it.
        var go = LNE_RaceVfxKit.Transient("LNE_DarkElfStarImpact", point, 2f);
        LNE_RaceVfxKit.Emitter(
            go.transform, "Sparks", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Spark(), Additive = true, A = A(Moon, 1f), B = A(EluneColor, 0.9f),
                Loop = false, Burst = 14, LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 2f, SpeedMax = 4.5f,
                SizeMin = 0.05f, SizeMax = 0.1f, Gravity = 0.6f, Shape = ParticleSystemShapeType.Hemisphere,
                Radius = 0.1f, Euler = Up, Max = 16, Stretch = true, FadeIn = 0.02f
            });
        LNE_RaceVfxKit.ShockRing(point, 3.6f, A(Moon, 0.8f), 0.35f);
        LNE_RaceVfxKit.Flash(point + Vector3.up * 0.5f, EluneColor, 5f, 2f, 0.25f);
    }
    #endregion
}
