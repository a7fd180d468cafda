/*
 * Builds the Draenei holy-light effects out of the shared helpers in LNE_GlyphVfx (rings, glyphs,
 * glows, pulses, pillars, lights, bursts) and LNE_RaceVfxKit (particle emitters, quads, ground
 * decals, flashes, camera shakes). There are two kinds of effect. Gift, Channel, Suspension and
 * Link attach to a character and return their root object; of these, only Gift schedules its own
 * release. The other public methods are one-shot effects built around a LNE_GlyphBurst or a parent
 * transform and return nothing. Colours are read from LNE_GlyphVfx each time they are used, so
 * every effect shares the same palette.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo;

/// <summary>
/// Draenei visual identity: consecrated white-gold and crystal-violet glyphs and
/// naaru holy light.
/// </summary>
internal static class LNE_DraeneiVfx
{
    private const LNE_GlyphTheme Theme = LNE_GlyphTheme.Naaru;
    /// <summary>
    /// Expression-bodied, so each use reads the current value from LNE_GlyphVfx and nothing is
    /// cached in this class.
    /// </summary>
    private static Color Gold => LNE_GlyphVfx.NaaruGold;
    private static Color Violet => LNE_GlyphVfx.NaaruViolet;
    private static Color Crystal => LNE_GlyphVfx.NaaruCrystal;
    private static Color Holy => LNE_GlyphVfx.NaaruHoly;
    /// <summary>
    /// A rotation of -90 degrees about X, given as the Euler of every Circle-shaped emitter in this
    /// class.
    /// </summary>
    private static readonly Vector3 Up = new Vector3(-90f, 0f, 0f);

    /// <summary>
    /// Creates an empty holder under parent. SetParent with worldPositionStays false keeps the new
    /// object's local values, so local is measured from parent.
    /// </summary>
    private static Transform Child(Transform parent, string name, Vector3 local)
    {
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        obj.transform.localPosition = local;
        return obj.transform;
    }

    /// <summary>
    /// Shared emitter for rising sparks. It sits 0.1 above the parent, with fixed life (0.9 to
    /// 1.5), speed (0.05 to 0.25) and size (0.04 to 0.08). The caller picks the two colours, circle
    /// radius, spawn rate, upward velocity and particle cap. Loop is not set here, unlike the
    /// one-shot emitters below, which set Loop to false.
    /// </summary>
    private static ParticleSystem Motes(
        Transform parent, Color a, Color b, float radius, float rate, float up, int max)
    {
        return LNE_RaceVfxKit.Emitter(parent, "Motes", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(),
            Additive = true,
            A = a,
            B = b,
            LifeMin = 0.9f,
            LifeMax = 1.5f,
            SpeedMin = 0.05f,
            SpeedMax = 0.25f,
            SizeMin = 0.04f,
            SizeMax = 0.08f,
            Rate = rate,
            UpVelocity = up,
            Shape = ParticleSystemShapeType.Circle,
            Radius = radius,
            Euler = Up,
            Position = new Vector3(0f, 0.1f, 0f),
            Max = max,
            Noise = 0.45f
        });
    }

    /// <summary>Naaru symbols flying outward, alternating colours.</summary>
    private static void Flying(LNE_GlyphBurst burst, int count, float height,
        float speed, float lift, float size, Color a, Color b)
    {
        // Glyphs are parented to the burst, so they start from its grounded origin.
        Transform center = burst.transform;
        // With count zero the loop never runs, so the division by count below is never evaluated.
        for (int i = 0; i < count; i++)
        {
            // Even spacing around the circle plus up to 0.15 radians of jitter. With count 8 the
            // base angles are 45 degrees apart.
            float ang = 2f * Mathf.PI * i / count + UnityEngine.Random.Range(-0.15f, 0.15f);
            // The loop index doubles as the glyph symbol index, so each glyph in the ring shows a
            // different symbol.
            MeshRenderer g = LNE_GlyphVfx.NewGlyph(center, LNE_GlyphTheme.Naaru, i, size, true);
            // Each glyph starts on a 0.35 radius circle at the given height, on its own angle.
            g.transform.localPosition = new Vector3(
                Mathf.Cos(ang) * 0.35f, height, Mathf.Sin(ang) * 0.35f);
            // The outward travel uses the same angle as the start point, so glyphs fly radially.
            // For speed 3.2 the horizontal distance ranges from 2.4 to 3.68.
            float r = UnityEngine.Random.Range(0.75f, 1.15f) * speed;
            Vector3 delta = new Vector3(
                Mathf.Cos(ang) * r, UnityEngine.Random.Range(0.6f, 1.2f) * lift, Mathf.Sin(ang) * r);
            // Even indices take colour a and odd indices colour b. The random value gives each
            // glyph its own spin between -200 and 200.
            burst.AddMover(g, i % 2 == 0 ? a : b, delta, 1.6f,
                UnityEngine.Random.Range(-200f, 200f), 0.6f, 1.6f);
        }
    }

    /// <summary>A flat naaru ring expanding on the ground.</summary>
    private static void FlatRing(LNE_GlyphBurst burst, Color color, float to,
        float intensity, float delay = 0f, float length = -1f)
    {
        // The ring is built at size 0.4 and animated from 0.4 out to the given size. The delay and
        // length arguments pass straight to Add.
        burst.Add(LNE_GlyphVfx.NewRing(burst.transform, LNE_GlyphTheme.Naaru, 0.4f, true), color,
            0.4f, to, intensity, delay, length);
    }

    /// <summary>Draenei Gift of the Naaru: the self heal.</summary>
    internal static GameObject Gift(Transform character, float seconds)
    {
        // A missing character returns null before any object is created, so callers must handle a
        // null result.
        if (character == null)
        {
            return null;
        }
        GameObject root = new GameObject("LNE_DraeneiGift");
        // Parented with local values kept, so the effect follows the character.
        root.transform.SetParent(character, false);
        Transform t = root.transform;

        // Ground halo of size 1.7, lifted 0.05 to sit just above the floor.
        MeshRenderer halo = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, 1.7f, true);
        halo.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        LNE_GlyphVfx.Pulse(halo, Gold, 0.9f, 30f, 0.8f, 0.2f, -1f);

        Transform crystals = Child(t, "Crystals", new Vector3(0f, 1.15f, 0f));
        List<Transform> parts = new List<Transform>();
        // Three crystal shards 120 degrees apart on a 0.62 radius circle, 1.15 above the feet. All
        // three use symbol 1.
        for (int i = 0; i < 3; i++)
        {
            float ang = 2f * Mathf.PI * i / 3f;
            MeshRenderer shard = LNE_GlyphVfx.NewGlyph(crystals, LNE_GlyphTheme.Naaru, 1, 0.26f, true);
            shard.transform.localPosition = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.62f;
            LNE_GlyphVfx.Pulse(shard, Crystal, 1.2f, 0f, 1.6f, 0.2f, -1f);
            parts.Add(shard.transform);
        }
        // The orbit component goes on the Crystals holder and is handed the three shard transforms
        // collected above.
        crystals.gameObject.AddComponent<LNE_VfxOrbit>().Setup(120f, parts, 0.08f);

        // A glow slightly forward of the body (z 0.12) at chest height.
        MeshRenderer heart = LNE_GlyphVfx.NewGlow(Child(t, "Heart", new Vector3(0f, 1.25f, 0.12f)), 0.9f);
        LNE_GlyphVfx.Pulse(heart, Gold, 0.6f, 0f, 1.2f, 0.3f, -1f);

        Motes(t, Gold, Holy, 0.55f, 26f, 1f, 60);
        LNE_GlyphVfx.AddLight(t, new Vector3(0f, 1.2f, 0f), Gold, 3.5f, 1.2f, 0.15f);
        // The only attachment here that schedules its own release, using the caller's duration.
        // Channel, Suspension and Link leave removal to their callers.
        LNE_GlyphVfx.ReleaseAfter(root, seconds, 1f);
        return root;
    }

    /// <summary>Draenei prayer channel: consecrated circles.</summary>
    internal static GameObject Channel(Transform character, bool mass)
    {
        if (character == null)
        {
            return null;
        }
        // The mass variant swaps the palette to violet. The inner ring below takes the other
        // colour so the two rings always contrast.
        Color main = mass ? Violet : Gold;
        GameObject root = new GameObject("LNE_DraeneiChannel");
        root.transform.SetParent(character, false);
        Transform t = root.transform;

        // The mass variant uses larger rings: 3 and 1.8 instead of 2.2 and 1.3.
        MeshRenderer outer = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, mass ? 3f : 2.2f, true);
        // The two rings sit at 0.06 and 0.07, so the flat quads do not share one depth.
        outer.transform.localPosition = new Vector3(0f, 0.06f, 0f);
        LNE_GlyphVfx.Pulse(outer, main, 1.2f, 90f, 2f, 0.25f, -1f);

        MeshRenderer inner = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, mass ? 1.8f : 1.3f, true);
        inner.transform.localPosition = new Vector3(0f, 0.07f, 0f);
        LNE_GlyphVfx.Pulse(inner, mass ? Gold : Violet, 0.9f, -140f, 2.4f, 0.25f, -1f);

        MeshRenderer glow = LNE_GlyphVfx.NewGlow(Child(t, "Glow", new Vector3(0f, 1.3f, 0.15f)), 1.1f);
        LNE_GlyphVfx.Pulse(glow, Holy, 0.9f, 0f, 3f, 0.3f, -1f);

        // The mote circle also widens for the mass variant, 1.4 against 1.
        Motes(t, main, Holy, mass ? 1.4f : 1f, 40f, 1.6f, 80);
        LNE_GlyphVfx.AddLight(t, new Vector3(0f, 1.2f, 0f), main, 4f, 1.6f, 0.15f);
        return root;
    }

    /// <summary>Divine Prayer: a cast of light from above.</summary>
    internal static void Prayer(Vector3 center, float radius)
    {
        // The effect is snapped to the ground under center, then lifted 0.06 so flat rings clear
        // the surface.
        Vector3 ground = LNE_RaceVfxKit.GroundPoint(center);
        LNE_GlyphBurst burst = LNE_GlyphVfx.NewBurst(
            "LNE_DraeneiPrayer", ground + Vector3.up * 0.06f, 0.6f, 1.4f, 2.4f);
        Transform t = burst.transform;
        // Two expanding rings, gold first. Violet follows after 0.08 with a 0.6 length and reaches
        // two thirds of the gold ring's reach (1.4 against 2.1 times radius).
        FlatRing(burst, Gold, radius * 2.1f, 1.8f);
        FlatRing(burst, Violet, radius * 1.4f, 1.1f, 0.08f, 0.6f);
        LNE_GlyphVfx.Pillar(t, Holy, 1.6f, 7f, 1.6f, 0.12f, 0.25f, 0.6f);
        MeshRenderer flash = LNE_GlyphVfx.NewGlow(Child(t, "Flash", new Vector3(0f, 1.3f, 0f)), 0.5f);
        // The flash glow scales from 0.5 to 3.2 over 0.35.
        burst.Add(flash, Holy, 0.5f, 3.2f, 1.5f, 0f, 0.35f);
        // Four glyphs 90 degrees apart on a 0.7 circle at height 1.2. They alternate symbol 3 with
        // symbol 0 and gold with crystal, and each drifts outward 0.6 while rising 1.6.
        for (int i = 0; i < 4; i++)
        {
            float ang = 2f * Mathf.PI * i / 4f;
            MeshRenderer g = LNE_GlyphVfx.NewGlyph(t, LNE_GlyphTheme.Naaru, i % 2 == 0 ? 3 : 0, 0.34f, true);
            g.transform.localPosition = new Vector3(Mathf.Cos(ang) * 0.7f, 1.2f, Mathf.Sin(ang) * 0.7f);
            burst.AddMover(g, i % 2 == 0 ? Gold : Crystal, new Vector3(
                Mathf.Cos(ang) * 0.6f, 1.6f, Mathf.Sin(ang) * 0.6f), 1.5f,
                UnityEngine.Random.Range(-90f, 90f), -0.4f, 1.2f);
        }
        // A one-time burst of 40 rising sparks instead of a looping stream.
        LNE_RaceVfxKit.Emitter(t, "Motes", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(),
            Additive = true,
            A = Gold,
            B = Holy,
            Loop = false,
            Burst = 40,
            LifeMin = 0.8f,
            LifeMax = 1.4f,
            SpeedMin = 0.2f,
            SpeedMax = 0.8f,
            SizeMin = 0.05f,
            SizeMax = 0.09f,
            UpVelocity = 1.8f,
            Shape = ParticleSystemShapeType.Circle,
            Radius = Mathf.Max(0.5f, radius * 0.8f),
            Euler = Up,
            Max = 60,
            Noise = 0.5f,
            FadeIn = 0.05f
        });
        // The flash reach grows with the prayer radius plus 6.
        LNE_RaceVfxKit.Flash(ground + Vector3.up * 1.5f, Gold, radius + 6f, 2.6f, 0.5f);
    }

    /// <summary>The Consecration ground fire at character scale.</summary>
    internal static void Consecration(Transform parent, float radius)
    {
        // There is no null check on parent and no handle is returned. The visual lives under
        // parent and goes away only with it.
        GameObject root = new GameObject("LNE_DraeneiConsecrationVisual");
        root.transform.SetParent(parent, false);
        Transform t = root.transform;

        // A glow floor 2.3 times the radius across. The 90 degree X rotation lays the quad flat.
        MeshRenderer floor = LNE_RaceVfxKit.NewQuad("Floor", t, LNE_RaceVfxKit.Glow(), true,
            radius * 2.3f, false);
        floor.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        floor.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        LNE_GlyphVfx.Pulse(floor, Gold, 0.35f, 0f, 0.5f, 0.2f, -1f);

        // The outer ring is about twice the radius and the inner ring about once the radius, at
        // slightly different heights.
        MeshRenderer outer = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, radius * 2.05f, true);
        outer.transform.localPosition = new Vector3(0f, 0.06f, 0f);
        LNE_GlyphVfx.Pulse(outer, Gold, 1.05f, 14f, 0.6f, 0.2f, -1f);

        MeshRenderer inner = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, radius * 1.1f, true);
        inner.transform.localPosition = new Vector3(0f, 0.07f, 0f);
        LNE_GlyphVfx.Pulse(inner, Violet, 0.75f, -26f, 0.9f, 0.25f, -1f);

        Transform glyphs = Child(t, "Runes", new Vector3(0f, 0.55f, 0f));
        List<Transform> parts = new List<Transform>();
        // The symbol order for the six runes; their count sets the angular step of 60 degrees.
        int[] symbols = { 0, 6, 3, 5, 1, 7 };
        for (int i = 0; i < symbols.Length; i++)
        {
            float ang = 2f * Mathf.PI * i / symbols.Length;
            MeshRenderer g = LNE_GlyphVfx.NewGlyph(glyphs, LNE_GlyphTheme.Naaru, symbols[i], 0.34f, true);
            // Runes sit on a circle of 0.62 times the radius, 0.55 above the ground, so they scale
            // with the area.
            g.transform.localPosition = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius * 0.62f;
            LNE_GlyphVfx.Pulse(g, i % 2 == 0 ? Gold : Crystal, 0.95f, 0f, 1.1f, 0.3f, -1f);
            parts.Add(g.transform);
        }
        // The orbit holder gets a negative first argument, opposite in sign to the one used for
        // Gift's crystals.
        glyphs.gameObject.AddComponent<LNE_VfxOrbit>().Setup(-22f, parts, 0.1f);

        // The mote rate scales with size: 10 + 5 × radius, so radius 2 gives 20.
        Motes(t, Gold, Holy, radius * 0.9f, 10f + 5f * radius, 1.1f, 90);

        // Fast upward streaks (up velocity 3.2, stretched) rising from inside the circle. Their
        // rate of 4 + radius also grows with the area.
        LNE_RaceVfxKit.Emitter(t, "Rays", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(),
            Additive = true,
            A = Holy,
            B = Gold,
            LifeMin = 0.4f,
            LifeMax = 0.7f,
            SpeedMin = 0f,
            SpeedMax = 0.1f,
            SizeMin = 0.05f,
            SizeMax = 0.09f,
            Rate = 4f + radius,
            UpVelocity = 3.2f,
            Shape = ParticleSystemShapeType.Circle,
            Radius = radius * 0.85f,
            Euler = Up,
            Position = new Vector3(0f, 0.05f, 0f),
            Max = 40,
            Stretch = true,
            FadeIn = 0.15f
        });
        // Light range is radius × 2 + 2, so radius 2 gives 6.
        LNE_GlyphVfx.AddLight(t, new Vector3(0f, 0.8f, 0f), Gold, radius * 2f + 2f, 1.4f, 0.15f);
    }

    /// <summary>Judgement: a glowing glyph marked on the ground.</summary>
    internal static void JudgmentMark(Vector3 ground, float radius, float delay)
    {
        // All three timing values come from delay, so the marker's timing tracks the wait before
        // the strike.
        LNE_GlyphBurst burst = LNE_GlyphVfx.NewBurst(
            "LNE_DraeneiJudgmentMark", ground + Vector3.up * 0.07f, delay, delay, delay + 0.1f);
        Transform t = burst.transform;
        // These rings shrink instead of growing: gold from 2.6 to 1.9 times the radius, violet
        // from 1.4 to 0.6. Following FlatRing's argument order, zero is the start delay and delay
        // is the length, so they close over the wait.
        burst.Add(LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, radius * 2.6f, true), Gold,
            radius * 2.6f, radius * 1.9f, 1.6f, 0f, delay);
        burst.Add(LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, radius * 1.4f, true), Violet,
            radius * 1.4f, radius * 0.6f, 1.1f, 0f, delay);
        // A large rune (symbol 2) hangs 2.6 above the mark and grows from 0.5 to 1.1 over the same
        // span.
        MeshRenderer glyph = LNE_GlyphVfx.NewGlyph(Child(t, "Rune", new Vector3(0f, 2.6f, 0f)),
            LNE_GlyphTheme.Naaru, 2, 0.8f, true);
        burst.Add(glyph, Holy, 0.5f, 1.1f, 1.6f, 0f, delay);
    }

    /// <summary>Judgement: a pillar of holy light over a purple glyph circle.</summary>
    internal static void JudgmentStrike(Vector3 ground, float radius)
    {
        LNE_GlyphBurst burst = LNE_GlyphVfx.NewBurst(
            "LNE_DraeneiJudgment", ground + Vector3.up * 0.07f, 0.5f, 1.2f, 2.6f);
        Transform t = burst.transform;
        // Two pillars: a wide holy one and a narrower, taller gold one.
        LNE_GlyphVfx.Pillar(t, Holy, radius * 1.1f, 16f, 2.2f, 0.05f, 0.12f, 0.5f);
        LNE_GlyphVfx.Pillar(t, Gold, radius * 0.5f, 18f, 1.6f, 0.04f, 0.18f, 0.6f);
        MeshRenderer flash = LNE_GlyphVfx.NewGlow(Child(t, "Flash", new Vector3(0f, 1f, 0f)), 0.5f);
        burst.Add(flash, Holy, 0.5f, radius * 2.4f, 2.4f, 0f, 0.3f);
        FlatRing(burst, Gold, radius * 2.6f, 2f);
        FlatRing(burst, Violet, radius * 1.6f, 1.2f, 0.06f, 0.5f);
        // Eight glyphs fly out from height 0.6 in gold and crystal.
        Flying(burst, 8, 0.6f, 3.2f, 2.2f, 0.32f, Gold, Crystal);
        // No Shape or Euler is set, so these sparks spray with the kit's default shape from 0.4
        // above ground, with gravity pulling them back.
        LNE_RaceVfxKit.Emitter(t, "Sparks", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(),
            Additive = true,
            A = Holy,
            B = Gold,
            Loop = false,
            Burst = 40,
            LifeMin = 0.4f,
            LifeMax = 0.9f,
            SpeedMin = 4f,
            SpeedMax = 9f,
            SizeMin = 0.05f,
            SizeMax = 0.1f,
            Gravity = 0.6f,
            Radius = 0.3f,
            Position = new Vector3(0f, 0.4f, 0f),
            Max = 60,
            Stretch = true,
            FadeIn = 0.02f
        });
        // The scorch decal is placed at ground itself, not raised like the burst. The second
        // output is discarded.
        MeshRenderer mark = LNE_RaceVfxKit.NewGroundDecal(
            "LNE_DraeneiJudgmentMark", ground, LNE_RaceVfxKit.Cracks(), true,
            radius * 1.6f, out var _);
        // The grow component goes on the decal's parent object and drives the mark renderer in
        // gold.
        mark.transform.parent.gameObject.AddComponent<LNE_VfxGrow>().Setup(
            mark, Gold, radius * 1.2f, radius * 1.6f, 2.5f, 1.1f, 0.08f);
        // Flash and shake reach scale with the radius: for radius 1.5 they are 12 and 14.
        LNE_RaceVfxKit.Flash(ground + Vector3.up * 2f, Holy, radius * 4f + 6f, 4f, 0.5f);
        LNE_RaceVfxKit.Shake(ground, radius * 4f + 8f, 0.45f);
    }

    /// <summary>Wings of Redemption suspension.</summary>
    internal static GameObject Suspension(Transform character)
    {
        if (character == null)
        {
            return null;
        }
        GameObject root = new GameObject("LNE_DraeneiSuspension");
        root.transform.SetParent(character, false);
        Transform t = root.transform;

        // Two pillars, a wide violet one around a narrow holy core.
        LNE_GlyphVfx.Pillar(t, Violet, 1.6f, 5.5f, 1.3f, 0.25f, -1f, 0.6f);
        LNE_GlyphVfx.Pillar(t, Holy, 0.6f, 6f, 1.1f, 0.25f, -1f, 0.6f);

        // The wing glyph (symbol 4) sits 0.15 behind the body at 1.05.
        MeshRenderer wings = LNE_GlyphVfx.NewGlyph(Child(t, "Wings", new Vector3(0f, 1.05f, -0.15f)),
            LNE_GlyphTheme.Naaru, 4, 1.4f, true);
        LNE_GlyphVfx.Pulse(wings, Gold, 1.1f, 0f, 0.8f, 0.2f, -1f);

        // A small halo ring above the head at 1.65.
        MeshRenderer halo = LNE_GlyphVfx.NewRing(Child(t, "Halo", new Vector3(0f, 1.65f, 0f)),
            LNE_GlyphTheme.Naaru, 0.55f, true);
        LNE_GlyphVfx.Pulse(halo, Gold, 1.2f, 60f, 1f, 0.15f, -1f);

        MeshRenderer coil = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, 2f, true);
        coil.transform.localPosition = new Vector3(0f, 0.06f, 0f);
        LNE_GlyphVfx.Pulse(coil, Violet, 0.9f, 25f, 0.7f, 0.25f, -1f);

        Motes(t, Violet, Holy, 0.6f, 18f, 0.9f, 50);
        LNE_GlyphVfx.AddLight(t, new Vector3(0f, 1.2f, 0f), Violet, 4f, 1.4f, 0.15f);
        return root;
    }

    /// <summary>The tethered revive link over the corpse.</summary>
    internal static GameObject Link(Transform character)
    {
        if (character == null)
        {
            return null;
        }
        GameObject root = new GameObject("LNE_DraeneiReviveLink");
        root.transform.SetParent(character, false);
        Transform t = root.transform;

        // The ground circle is lifted 0.08.
        MeshRenderer circle = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Naaru, 1.4f, true);
        circle.transform.localPosition = new Vector3(0f, 0.08f, 0f);
        LNE_GlyphVfx.Pulse(circle, Gold, 1.4f, 160f, 3f, 0.3f, -1f);

        // The ankh (symbol 7) floats 2.5 above the corpse. The same symbol is reused by Revive.
        MeshRenderer ankh = LNE_GlyphVfx.NewGlyph(Child(t, "Ankh", new Vector3(0f, 2.5f, 0f)),
            LNE_GlyphTheme.Naaru, 7, 0.5f, true);
        LNE_GlyphVfx.Pulse(ankh, Holy, 1.3f, 0f, 2f, 0.3f, -1f);

        Motes(t, Gold, Holy, 0.5f, 30f, 2f, 60);
        return root;
    }

    /// <summary>Redemption released: light falling from above.</summary>
    internal static void Revive(Vector3 feet)
    {
        // Sizes here are fixed and do not depend on any radius, unlike the other one-shot effects.
        Vector3 ground = LNE_RaceVfxKit.GroundPoint(feet);
        LNE_GlyphBurst burst = LNE_GlyphVfx.NewBurst(
            "LNE_DraeneiRevive", ground + Vector3.up * 0.06f, 0.7f, 1.6f, 2.6f);
        Transform t = burst.transform;
        LNE_GlyphVfx.Pillar(t, Holy, 2.2f, 10f, 2.4f, 0.08f, 0.3f, 0.8f);
        MeshRenderer ankh = LNE_GlyphVfx.NewGlyph(t, LNE_GlyphTheme.Naaru, 7, 0.6f, true);
        ankh.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        // The ankh starts at 1.2 and rises 1.6 more while fading.
        burst.AddMover(ankh, Gold, new Vector3(0f, 1.6f, 0f), 2.2f, 0f, -0.2f, 1.2f);
        // Fixed ring reaches of 4.5 and 3, with the violet ring starting 0.1 later.
        FlatRing(burst, Gold, 4.5f, 1.8f);
        FlatRing(burst, Violet, 3f, 1.1f, 0.1f, 0.6f);
        LNE_RaceVfxKit.Emitter(t, "Motes", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(),
            Additive = true,
            A = Gold,
            B = Holy,
            Loop = false,
            Burst = 40,
            LifeMin = 0.8f,
            LifeMax = 1.4f,
            SpeedMin = 0.3f,
            SpeedMax = 1f,
            SizeMin = 0.05f,
            SizeMax = 0.09f,
            UpVelocity = 2.4f,
            Shape = ParticleSystemShapeType.Circle,
            Radius = 0.8f,
            Euler = Up,
            Max = 50,
            Noise = 0.5f,
            FadeIn = 0.05f
        });
        // The flash has a fixed reach of 9.
        LNE_RaceVfxKit.Flash(ground + Vector3.up * 1.5f, Holy, 9f, 3.5f, 0.6f);
    }

    /// <summary>Revival: the brightest revive, with a broad glyph ring.</summary>
    internal static void MassRevive(Vector3 center, float radius)
    {
        Vector3 ground = LNE_RaceVfxKit.GroundPoint(center);
        LNE_GlyphBurst burst = LNE_GlyphVfx.NewBurst(
            "LNE_DraeneiMassRevive", ground + Vector3.up * 0.06f, 0.9f, 1.6f, 2.8f);
        Transform t = burst.transform;
        // The rings scale with radius: gold to twice the radius, violet to 1.3 times after 0.1.
        FlatRing(burst, Gold, radius * 2f, 2f);
        FlatRing(burst, Violet, radius * 1.3f, 1.3f, 0.1f, 0.8f);
        LNE_GlyphVfx.Pillar(t, Holy, 2.6f, 14f, 2.4f, 0.1f, 0.4f, 0.9f);
        // Glyphs start higher (1.2) and fly farther (speed 4) than in JudgmentStrike.
        Flying(burst, 8, 1.2f, 4f, 2.4f, 0.4f, Gold, Violet);
        // Flash and shake share the reach radius + 8, so radius 4 gives 12.
        LNE_RaceVfxKit.Flash(ground + Vector3.up * 2f, Holy, radius + 8f, 4f, 0.7f);
        LNE_RaceVfxKit.Shake(ground, radius + 8f, 0.3f);
    }

    /// <summary>Martyr burst: a flash of holy light with rings, a pillar and sparks.</summary>
    internal static void Martyr(Vector3 center, float radius)
    {
        Vector3 ground = LNE_RaceVfxKit.GroundPoint(center);
        LNE_GlyphBurst burst = LNE_GlyphVfx.NewBurst(
            "LNE_DraeneiMartyr", ground + Vector3.up * 0.06f, 0.7f, 1.4f, 2.6f);
        Transform t = burst.transform;
        MeshRenderer flash = LNE_GlyphVfx.NewGlow(Child(t, "Flash", new Vector3(0f, 1.2f, 0f)), 0.6f);
        // The flash glow expands from 0.6 to 1.4 times the radius over 0.4.
        burst.Add(flash, Holy, 0.6f, radius * 1.4f, 2.6f, 0f, 0.4f);
        FlatRing(burst, Holy, radius * 2.1f, 2.2f);
        FlatRing(burst, Gold, radius * 1.4f, 1.4f, 0.08f, 0.7f);
        LNE_GlyphVfx.Pillar(t, Holy, 3f, 16f, 2.6f, 0.06f, 0.3f, 0.9f);
        Flying(burst, 8, 1f, 4.5f, 2.6f, 0.36f, Holy, Gold);
        // Sparks burst from 1 above ground: 50 of them, faster than JudgmentStrike's.
        LNE_RaceVfxKit.Emitter(t, "Sparks", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(),
            Additive = true,
            A = Holy,
            B = Gold,
            Loop = false,
            Burst = 50,
            LifeMin = 0.5f,
            LifeMax = 1f,
            SpeedMin = 5f,
            SpeedMax = 10f,
            SizeMin = 0.05f,
            SizeMax = 0.1f,
            Gravity = 0.5f,
            Radius = 0.4f,
            Position = new Vector3(0f, 1f, 0f),
            Max = 60,
            Stretch = true,
            FadeIn = 0.02f
        });
        // Flash and shake reach is radius × 2 + 6, so radius 3 gives 12.
        LNE_RaceVfxKit.Flash(ground + Vector3.up * 1.5f, Holy, radius * 2f + 6f, 4.5f, 0.6f);
        LNE_RaceVfxKit.Shake(ground, radius * 2f + 6f, 0.5f);
    }
}
