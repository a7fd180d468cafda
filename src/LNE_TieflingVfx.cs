using System.Collections.Generic;
using UnityEngine;

namespace ObleTo;

// The tiefling set: the living fireball (held, or flying as a projectile), a chaining bolt, an
// explosion with hazard rings and — on the surface — a scorch with a brief burning ash pool, a
// strike puff, a fizzle, a caster's hand taking fire and a lingering smoke cloud.
//
// Everything is flipbook billboards and glyphs.
internal static class LNE_TieflingVfx
{
    // ---- looks ------------------------------------------------------------------------------------

    private const LNE_GlyphTheme Theme = LNE_GlyphTheme.Infernal;

    // The tiefling lights are the system's: hellfire, a small near-white core, crimson and white-hot.
    private static Color Hot => LNE_TieflingInfernalSystem.Hot;
    private static Color HotCore => LNE_TieflingInfernalSystem.HotCore;
    private static Color Crimson => LNE_TieflingInfernalSystem.Crimson;
    private static Color WhiteHot => LNE_TieflingInfernalSystem.WhiteHot;
    private static Color Fire => LNE_GlyphVfx.InfernalFire;
    private static Color Core => LNE_GlyphVfx.InfernalCore;

    // A flame flipbook wants to stay amber-to-cream.
    private static readonly Color FlameA = new Color(1f, 0.90f, 0.78f, 1f);
    private static readonly Color FlameB = new Color(1f, 0.78f, 0.60f, 1f);

    // ---- the living fireball ----------------------------------------------------------------------

    // A small orb of fire: a flame body, slow licks, sigils around it, motes gathered in toward the
    // body, rising embers and a light. Painted through the orb component.
    internal static GameObject Orb(out LNE_TieflingOrbFx fx)
    {
        GameObject go = new GameObject("LNE_TieflingLivingFireball");
        fx = go.AddComponent<LNE_TieflingOrbFx>();
        Transform t = go.transform;

        // Fire wants to go up, so every plume leans, and the licks lean further (LocalRise).
        fx.Ring = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Infernal, 2.4f, false);
        // The ring's billboard component is kept so the orb component can turn the ring.
        fx.RingSpin = fx.Ring.GetComponent<LNE_VfxBillboard>();

        fx.Halo = LNE_GlyphVfx.NewGlow(t, 2.7f);
        ParticleSystem body = LNE_GlyphVfx.Flipbook(t, "Body", new LNE_RaceVfxKit.Spec
        {
            // Additive, not straight: the straight texture's cores are near-black, and a black fire
            // particle takes its colour from its own colour keys alone — there is no adding-black on
            // an alpha-blended material, so the fire dies at exactly the moment it should be hottest.
            Additive = true, A = FlameA, B = FlameB,
            LifeMin = 0.32f, LifeMax = 0.52f,
            SpeedMin = 0f, SpeedMax = 0.3f,
            SizeMin = 0.78f, SizeMax = 1.08f,
            Rate = 30f,
            Shape = ParticleSystemShapeType.Sphere, Radius = 0.28f,
            World = false, Max = 50, Spin = 140f
        }, LNE_GlyphVfx.PuffSheet(), LNE_GlyphVfx.FireFade(),
           LNE_GlyphVfx.Curve(new[] { 0f, 0.55f, 0.30f, 1f, 1f, 0.7f }));
        LNE_GlyphVfx.LocalRise(body, 0.6f);

        ParticleSystem licks = LNE_GlyphVfx.Flipbook(t, "Licks", new LNE_RaceVfxKit.Spec
        {
            Additive = true, A = FlameA, B = FlameB,
            LifeMin = 0.38f, LifeMax = 0.6f,
            SpeedMin = 0f, SpeedMax = 0.15f,
            SizeMin = 0.55f, SizeMax = 0.85f,
            Rate = 14f,
            Shape = ParticleSystemShapeType.Sphere, Radius = 0.2f, Position = new Vector3(0, 0.18f, 0),
            World = false, Max = 30,
            RandomRotation = false, Noise = 0.08f
        }, LNE_GlyphVfx.FlameSheet(), LNE_GlyphVfx.LickFade(),
           LNE_GlyphVfx.Curve(new[] { 0f, 0.8f, 0.3f, 1f, 1f, 0.35f }));
        LNE_GlyphVfx.LocalRise(licks, 1.6f);
        // Both flame systems are handed over together. The orb component reaches body and licks
        // only through this array.
        fx.Flames = new[] { body, licks };

        fx.Core = LNE_GlyphVfx.NewGlow(t, 1.05f);

        // Three sigils set in a circle around the orb: frames 0, 4 and 6.
        GameObject sigData = new GameObject("Sigils");
        sigData.transform.SetParent(t, false);
        fx.Sigils = sigData.transform;
        int[] frames = { 0, 4, 6 };
        fx.SigilRenderers = new MeshRenderer[frames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            // This is evaluated left to right in float (π·2·i first), so the division by the int
            // length never truncates. It places the sigils 120° apart: 0°, 120° and 240°.
            float a = Mathf.PI * 2f * i / frames.Length;
            MeshRenderer m = LNE_GlyphVfx.NewGlyph(sigData.transform, LNE_GlyphTheme.Infernal, frames[i], 0.46f, false);
            // The sigils lie in the orb's local XY plane, 1.05 from the centre.
            m.transform.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 1.05f;
            fx.SigilRenderers[i] = m;
        }

        // Motes streaming inward toward the body.
        fx.Sparks = LNE_RaceVfxKit.Emitter(t, "Gather", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = Fire, B = HotCore,
            LifeMin = 0.35f, LifeMax = 0.55f,
            SpeedMin = -3.2f, SpeedMax = -2.2f,
            SizeMin = 0.12f, SizeMax = 0.24f,
            Rate = 10f, Radius = 1.6f,
            World = false, Max = 40, FadeIn = 0.35f
        });
        LNE_GlyphVfx.SurfaceOnly(fx.Sparks);

        fx.Embers = LNE_RaceVfxKit.Emitter(t, "Embers", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = Hot, B = new Color(1f, 0.82f, 0.4f, 1f),
            LifeMin = 0.5f, LifeMax = 0.9f,
            SpeedMin = 0.3f, SpeedMax = 0.9f,
            SizeMin = 0.1f, SizeMax = 0.18f,
            Rate = 4f, UpVelocity = 0.8f,
            Radius = 0.35f, World = true,
            Max = 30, Noise = 0.6f
        });

        GameObject lightData = new GameObject("Light");
        lightData.transform.SetParent(t, false);
        fx.Light = LNE_RaceVfxKit.AddLight(lightData.transform, Hot, 2f, 1f);

        // The orb is painted once before it is handed back. Callers then change scale and Auto on
        // the painted object.
        fx.Paint(0f, 0f);
        return go;
    }

    // The same fireball flying as a weapon, with a trail of fire, smoke and embers behind it.
    internal static GameObject Projectile(Transform root, float diameter)
    {
        GameObject fxData = new GameObject("Fx");
        fxData.transform.SetParent(root, false);

        GameObject blaze = Orb(out LNE_TieflingOrbFx orb);
        blaze.transform.SetParent(fxData.transform, false);
        blaze.transform.localPosition = Vector3.zero;
        // The orb is built at unit scale and scaled here as a whole, so its ring, glows and sigils
        // follow the diameter. For example, diameter 0.4 gives a scale of 0.5.
        blaze.transform.localScale = Vector3.one * diameter * 1.25f;
        orb.Auto = 0.85f;

        // The trail width follows the projectile's diameter (× 1.1). The ember sizes below stay
        // fixed, while the fire and smoke puff sizes follow the diameter.
        LNE_GlyphVfx.AddTrail(fxData, 0.3f, diameter * 1.1f, Core, Crimson, 0.9f);

        // The trail: world-space puffs that lag behind, fading as they cool, smoke and embers
        // going up behind them.
        GameObject trailFx = new GameObject("Trail");
        trailFx.transform.SetParent(fxData.transform, false);
        LNE_GlyphVfx.PerMeter(LNE_GlyphVfx.Flipbook(trailFx.transform, "TrailFire", new LNE_RaceVfxKit.Spec
        {
            Additive = true, A = FlameA, B = FlameB,
            LifeMin = 0.22f, LifeMax = 0.36f,
            SpeedMin = 0f, SpeedMax = 0.2f,
            SizeMin = diameter, SizeMax = diameter * 1.45f,
            Radius = diameter * 0.25f, World = true,
            Max = 60, Spin = 120f
        }, LNE_GlyphVfx.PuffSheet(), LNE_GlyphVfx.FireFade(),
           LNE_GlyphVfx.Curve(new[] { 0f, 1f, 1f, 0.45f })), 16f);
        LNE_GlyphVfx.PerMeter(LNE_GlyphVfx.Flipbook(trailFx.transform, "TrailSmoke", new LNE_RaceVfxKit.Spec
        {
            Additive = false,
            A = new Color(0.07f, 0.04f, 0.045f, 0.5f), B = new Color(0.04f, 0.025f, 0.03f, 0.4f),
            LifeMin = 0.7f, LifeMax = 1.1f,
            SpeedMin = 0f, SpeedMax = 0.15f,
            SizeMin = diameter * 1.2f, SizeMax = diameter * 1.8f,
            UpVelocity = 0.4f, Radius = diameter * 0.2f, World = true,
            Max = 24, Spin = 40f
        }, LNE_GlyphVfx.SmokeSheet(), LNE_GlyphVfx.SmokeFade(0.1f),
           LNE_GlyphVfx.Curve(new[] { 0f, 0.6f, 1f, 1.6f })), 4f);
        LNE_RaceVfxKit.Emitter(trailFx.transform, "TrailEmbers", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = Hot, B = new Color(1f, 0.8f, 0.35f, 1f),
            LifeMin = 0.4f, LifeMax = 0.8f,
            SpeedMin = 0.2f, SpeedMax = 0.8f,
            SizeMin = 0.04f, SizeMax = 0.08f,
            Rate = 22f, Gravity = -0.1f,
            Radius = diameter * 0.35f, World = true,
            Max = 40, Noise = 0.4f
        });
        return fxData;
    }

    // ---- explosion --------------------------------------------------------------------------------

    // An explosion of roaring hellfire: a small white-hot core and a big fire glow, fire blooms,
    // licks, a cloud of black smoke churning up behind it, sigils hurled with the fire, two hazard
    // rings on the ground, sparks, a light flash, a shake, and a scorch left behind.
    //
    // overload: the same blast, bigger, with a white-hot core and a third, wider white ring.
    internal static void Explosion(Vector3 point, float radius, float ashSeconds, bool overload)
    {
        Vector3 ground = LNE_RaceVfxKit.GroundPoint(point);
        // A blast up to 2.5 m above the ground under it counts as on the surface. So does a point
        // below that ground point, because the difference is then negative.
        bool onSurface = point.y - ground.y < 2.5f;
        // The clamp keeps the scale between 0.6 and 2.2 before the overload factor, so it tops out
        // at 2.2 × 1.15 = 2.53. For example, radius 3 gives 1.5 (1.725 overloaded), radius 0.5 is
        // lifted to 0.6, and radius 6 is held at 2.2. Every Burst below is count × scale truncated
        // to an int, and at 2.53 each still fits under its Max: blooms 50 of 90, licks 35 of 60,
        // smoke 22 of 30, sparks 75 of 90. Raising the ceiling can overrun those caps.
        float scale = Mathf.Clamp(radius / 2f, 0.6f, 2.2f) * (overload ? 1.15f : 1f);

        LNE_GlyphBurst burst = LNE_GlyphVfx.NewBurst("LNE_TieflingExplosion", point, 0.5f, 0.5f + 0.7f, 1.2f + 2f);
        Transform o = burst.transform;
        // The inner glow becomes white-hot only on overload. The outer fire glow is the same
        // either way.
        burst.Add(LNE_GlyphVfx.NewGlow(o, 0.4f), overload ? WhiteHot : Core, 0.4f, radius * 1.5f, 2.2f, 0f, 0.28f);
        burst.Add(LNE_GlyphVfx.NewGlow(o, 0.5f), Fire, 0.5f, radius * 2.8f, 1.2f, 0f, 0.55f);

        // Blooms — strong flipbook, outward, a little drag so they finish as smoke.
        ParticleSystem blooms = LNE_GlyphVfx.Flipbook(o, "Bloom", new LNE_RaceVfxKit.Spec
        {
            Additive = true, A = FlameA, B = FlameB,
            Loop = false, Burst = (int)(20 * scale),
            LifeMin = 0.45f, LifeMax = 0.8f,
            SpeedMin = radius * 1.4f, SpeedMax = radius * 2.6f,
            SizeMin = 0.9f * scale, SizeMax = 1.6f * scale,
            Shape = ParticleSystemShapeType.Sphere, Radius = 0.3f, Max = 90,
            Spin = 120f, Gravity = -0.12f
        }, LNE_GlyphVfx.PuffSheet(), LNE_GlyphVfx.FireFade(),
           LNE_GlyphVfx.Curve(new[] { 0f, 0.5f, 0.3f, 1f, 1f, 1.25f }));
        LNE_GlyphVfx.Drag(blooms, 0.4f, 0.1f);

        // Licks, blown upward.
        LNE_GlyphVfx.Flipbook(o, "Licks", new LNE_RaceVfxKit.Spec
        {
            Additive = true, A = FlameA, B = FlameB,
            Loop = false, Burst = (int)(14 * scale),
            LifeMin = 0.5f, LifeMax = 0.85f,
            SpeedMin = 0.2f, SpeedMax = 1f,
            SizeMin = 0.7f * scale, SizeMax = 1.2f * scale, UpVelocity = 2.6f,
            Shape = ParticleSystemShapeType.Sphere, Radius = radius * 0.4f, Max = 60,
            RandomRotation = false
        }, LNE_GlyphVfx.FlameSheet(), LNE_GlyphVfx.LickFade(),
           LNE_GlyphVfx.Curve(new[] { 0f, 0.7f, 0.3f, 1f, 1f, 0.4f }));

        // Smoke, churning up behind the fire, growing wide as it goes.
        ParticleSystem smoke = LNE_GlyphVfx.Flipbook(o, "Smoke", new LNE_RaceVfxKit.Spec
        {
            Additive = false,
            A = new Color(0.09f, 0.05f, 0.05f, 0.75f), B = new Color(0.05f, 0.03f, 0.035f, 0.65f),
            Loop = false, Burst = (int)(9 * scale),
            LifeMin = 1.4f, LifeMax = 2.2f,
            SpeedMin = radius * 0.4f, SpeedMax = radius * 0.9f,
            SizeMin = 0.9f * scale, SizeMax = 1.5f * scale, UpVelocity = 1f,
            Shape = ParticleSystemShapeType.Sphere, Radius = radius * 0.3f, Max = 30,
            Spin = 30f
        }, LNE_GlyphVfx.SmokeSheet(), LNE_GlyphVfx.SmokeFade(0.18f),
           LNE_GlyphVfx.Curve(new[] { 0f, 0.6f, 1f, 1.8f }));
        LNE_GlyphVfx.Drag(smoke, 0.2f, 0.08f);

        // Hazard rings — on the ground for a ground blast, at the blast point above it.
        Transform ring = o;
        // For an airborne blast the rings stay on the burst transform, at the blast point itself.
        if (onSurface)
        {
            GameObject down = new GameObject("Ground");
            down.transform.SetParent(o, false);
            // The position is set in world space after parenting, so the rings sit 0.07 m above
            // the ground point even though the burst itself is at the blast point.
            down.transform.position = ground + Vector3.up * 0.07f;
            ring = down.transform;
        }
        // The rings are placed under `ring`: on the ground child for a surface blast, otherwise at
        // the blast point.
        burst.Add(LNE_GlyphVfx.NewRing(ring, LNE_GlyphTheme.Infernal, 0.4f, onSurface),
                  Crimson, 0.4f, radius * 2.3f, 1.8f, 0f, 0.75f);
        burst.Add(LNE_GlyphVfx.NewRing(ring, LNE_GlyphTheme.Infernal, 0.4f, onSurface),
                  Fire, 0.4f, radius * 3.1f, 1.0f, 0.07f, 0.7f);
        if (overload)
        {
            // The extra ring is white-hot.
            burst.Add(LNE_GlyphVfx.NewRing(ring, LNE_GlyphTheme.Infernal, 0.5f, onSurface),
                      WhiteHot, 0.5f, radius * 4.2f, 1.4f, 0.05f, 0.6f);
        }

        // Sigils hurled with the fire, alternating fire and crimson.
        int sigils = overload ? 10 : 7;
        for (int i = 0; i < sigils; i++)
        {
            // The glyph frame is the loop index, so a normal blast uses frames 0–6 and an overload
            // uses 0–9. The size grows with √scale, so a bigger blast does not grow the sigils as
            // fast.
            MeshRenderer g = LNE_GlyphVfx.NewGlyph(o, LNE_GlyphTheme.Infernal, i, 0.3f * Mathf.Sqrt(scale), true);
            Vector3 dir = Random.onUnitSphere;
            // Folding y into 0.25…1.05 before normalizing keeps every sigil thrown upward, never
            // flat or downward. Its speed is 2.4–4.4 × √scale, so at scale 1.44 that becomes
            // 2.88–5.28.
            dir.y = Mathf.Abs(dir.y) * 0.8f + 0.25f;
            burst.AddMover(g, i % 2 == 0 ? Fire : Crimson, dir.normalized * Random.Range(2.4f, 4.4f) * Mathf.Sqrt(scale),
                           1.6f, Random.Range(-300f, 300f),
                           2.4f, 1.4f);
        }

        // Embers blown wide, streaked by their own travel.
        LNE_RaceVfxKit.Emitter(o, "Sparks", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = Hot, B = new Color(1f, 0.85f, 0.4f, 1f),
            Loop = false, Burst = (int)(30 * scale),
            LifeMin = 0.4f, LifeMax = 0.9f,
            SpeedMin = 5f * scale, SpeedMax = 10f * scale,
            SizeMin = 0.05f, SizeMax = 0.1f,
            Gravity = 0.6f,
            Radius = 0.25f, Max = 90, Stretch = true, FadeIn = 0.02f
        });

        // The scorch left behind on the surface — plus, given ash time, a burning ash pool on it.
        if (onSurface)
        {
            // A cracked ground decal growing out of the blast and fading out again.
            MeshRenderer scorch = LNE_RaceVfxKit.NewGroundDecal("LNE_TieflingScorch", ground,
                LNE_RaceVfxKit.Cracks(), true, radius * 1.4f, out Vector3 scorchC);
            // The grow timing includes ashSeconds, so a longer ash pool keeps the scorch under it
            // for longer. With zero ash it uses just the base 1.4.
            scorch.transform.parent.gameObject.AddComponent<LNE_VfxGrow>()
                .Setup(scorch, Crimson, radius * 1.1f, radius * 1.4f, 1.4f + ashSeconds, 1.2f, 0.08f);
            // With zero or negative ash time only the scorch is left. The pool covers 0.85 of the
            // blast radius.
            if (ashSeconds > 0f) AshGround(ground, radius * 0.85f, ashSeconds);
        }

        // Flash range grows with the blast: radius 2 gives 2 × 3 + 4 = 10. The light strength
        // follows scale.
        LNE_RaceVfxKit.Flash(point, Hot, radius * 3f + 4f, 3f * scale, 0.4f);
        // Shake reach is radius × 4 + 6, and overload more than doubles the strength. At radius 2,
        // a normal blast gives 0.22 and an overloaded one gives 0.6 × 1.15 = 0.69.
        LNE_RaceVfxKit.Shake(point, radius * 4f + 6f, (overload ? 0.6f : 0.22f) * scale);
    }

    // The ash on the surface: a little fire still dying over the ground, cinders and a burning
    // pool, all stopped once the given time is up.
    private static void AshGround(Vector3 ground, float radius, float seconds)
    {
        // The object lives 1.5 s past the stop time set at the end. That matches the longest
        // cinder life of 1.5 s, so particles already out can finish before it goes. Lowering the
        // margin cuts them off mid-flight.
        GameObject cloud = LNE_RaceVfxKit.Transient("LNE_TieflingAshGround",
            ground + Vector3.up * 0.05f, seconds + 1.5f);
        // Unity's Circle shape lies in the emitter's local XY plane. A −90° turn about X lays the
        // ring of spawn points flat on the ground.
        Vector3 spawnRotation = new Vector3(-90, 0, 0);

        // The dying fire: sparse, short-lived, writhing licks.
        LNE_GlyphVfx.Flipbook(cloud.transform, "AshFire", new LNE_RaceVfxKit.Spec
        {
            Additive = true, A = FlameA, B = FlameB,
            LifeMin = 0.5f, LifeMax = 0.85f,
            SpeedMin = 0f, SpeedMax = 0.15f,
            SizeMin = 0.4f, SizeMax = 0.8f,
            Rate = 12f + 7f * radius, UpVelocity = 1.3f,
            Shape = ParticleSystemShapeType.Circle, Radius = radius, Euler = spawnRotation,
            Position = new Vector3(0, 0.25f, 0), Max = 90,
            RandomRotation = false, Noise = 0.1f
        }, LNE_GlyphVfx.FlameSheet(), LNE_GlyphVfx.LickFade(),
           LNE_GlyphVfx.Curve(new[] { 0f, 0.6f, 0.3f, 1f, 1f, 0.5f }));

        LNE_RaceVfxKit.Emitter(cloud.transform, "Cinders", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = Hot, B = Crimson,
            LifeMin = 0.8f, LifeMax = 1.5f,
            SpeedMin = 0.1f, SpeedMax = 0.5f,
            SizeMin = 0.04f, SizeMax = 0.08f,
            Rate = 14f, UpVelocity = 1f,
            Shape = ParticleSystemShapeType.Circle, Radius = radius, Euler = spawnRotation, Max = 40,
            Noise = 0.5f
        });

        // The pool still burning, pulsing for the cloud's whole life.
        MeshRenderer pool = LNE_GlyphVfx.NewRing(cloud.transform, LNE_GlyphTheme.Infernal, radius * 2.1f, true);
        pool.transform.localPosition = new Vector3(0f, 0.03f, 0f);
        // The pool's pulse runs for the same `seconds` as the emitters.
        LNE_GlyphVfx.Pulse(pool, Crimson, 0.75f, 12f, 0.6f, 0.2f, seconds);

        // Emission stops after `seconds`, while the Transient above keeps the object for `seconds
        // + 1.5`. Keep the two in step if either changes.
        cloud.AddComponent<LNE_VfxStopAfter>().Seconds = seconds;
    }

    // ---- chain ------------------------------------------------------------------------------------

    // A chain bolt between two points: a small fireball with a trail and sparks, carried from one
    // point to the other.
    internal static void Chain(Vector3 from, Vector3 to)
    {
        GameObject bolt = new GameObject("LNE_TieflingChain");
        bolt.transform.position = from;

        GameObject blaze = Orb(out LNE_TieflingOrbFx orb);
        blaze.transform.SetParent(bolt.transform, false);
        blaze.transform.localPosition = Vector3.zero;
        // The chain bolt uses the same orb shrunk to 0.3, with a fixed trail width of 0.22 rather
        // than one derived from a diameter.
        blaze.transform.localScale = Vector3.one * 0.3f;
        orb.Auto = 0.7f;

        LNE_GlyphVfx.AddTrail(bolt, 0.22f, 0.22f, Core, Crimson, 0.85f);
        LNE_RaceVfxKit.Emitter(bolt.transform, "Sparks", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = Hot, B = HotCore,
            LifeMin = 0.25f, LifeMax = 0.5f,
            SpeedMin = 0.3f, SpeedMax = 1f,
            SizeMin = 0.03f, SizeMax = 0.06f,
            Rate = 50f, Radius = 0.08f,
            World = true, Max = 30
        });

        // The bolt is created at `from`. Its movement toward `to` is left to this component.
        bolt.AddComponent<LNE_TieflingChainFx>().Setup(from, to, 0.22f);
    }

    // ---- misc -------------------------------------------------------------------------------------

    // A quick red fire puff at a point (beams, strikes): one flipbook sheet, not a cube burst.
    internal static void StrikeBurst(Vector3 point)
    {
        LNE_GlyphBurst burst = LNE_GlyphVfx.NewBurst("LNE_TieflingStrike", point, 0.4f, 0.8f, 0.2f + 1f);
        Transform o = burst.transform;
        burst.Add(LNE_GlyphVfx.NewGlow(o, 0.2f), Core, 0.2f, 1.3f, 2f, 0f, 0.25f);
        burst.Add(LNE_GlyphVfx.NewRing(o, LNE_GlyphTheme.Infernal, 0.2f, false),
                  Crimson, 0.3f, 1.9f, 1.3f, 0.02f, 0.4f);
        burst.Add(LNE_GlyphVfx.NewGlyph(o, LNE_GlyphTheme.Infernal, 0, 0.2f, true),
                  Fire, 0.3f, 1.1f, 1.9f, 0f, 0.45f);

        ParticleSystem puff = LNE_GlyphVfx.Flipbook(o, "Burst", new LNE_RaceVfxKit.Spec
        {
            Additive = true, A = FlameA, B = FlameB,
            Loop = false, Burst = 12,
            LifeMin = 0.3f, LifeMax = 0.5f,
            SpeedMin = 1.5f, SpeedMax = 3.4f,
            SizeMin = 0.35f, SizeMax = 0.62f,
            Radius = 0.12f, Max = 20, Spin = 120f
        }, LNE_GlyphVfx.PuffSheet(), LNE_GlyphVfx.FireFade(),
           LNE_GlyphVfx.Curve(new[] { 0f, 0.5f, 0.3f, 1f, 1f, 1.1f }));
        LNE_GlyphVfx.Drag(puff, 0.3f, 0.12f);

        LNE_RaceVfxKit.Emitter(o, "Sparks", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = Hot, B = HotCore,
            Loop = false, Burst = 20,
            LifeMin = 0.3f, LifeMax = 0.6f,
            SpeedMin = 3f, SpeedMax = 6f,
            SizeMin = 0.04f, SizeMax = 0.08f,
            Gravity = 0.6f,
            Radius = 0.1f, Max = 30, Stretch = true, FadeIn = 0.02f
        });
        LNE_RaceVfxKit.Flash(point, Hot, 5f, 2.2f, 0.3f);
    }

    // The fire in a caster's hand: the infernal hand sigil, glyph 0 (the solid diamond), in fire
    // and core colours.
    internal static GameObject HandFire(Transform hand)
        => LNE_GlyphVfx.HandSigil(hand, LNE_GlyphTheme.Infernal, 0, Fire, Core, true);

    /// <summary>
    /// A one-shot puff of ten steam wisps at a point, with no fire, light or glyphs.
    /// </summary>
    internal static void Fizzle(Vector3 point)
    {
        // The holder is given 2.5 s, longer than the longest steam life of 1.5 s, so the whole
        // burst fades out before it is removed.
        GameObject fizzle = LNE_RaceVfxKit.Transient("LNE_TieflingFizzle", point, 2.5f);
        // The steam plume itself — wisps of steam growing to 2.4 times their size.
        LNE_GlyphVfx.Flipbook(fizzle.transform, "Steam", new LNE_RaceVfxKit.Spec
        {
            Additive = false,
            A = new Color(0.85f, 0.85f, 0.88f, 0.55f), B = new Color(0.70f, 0.70f, 0.74f, 0.40f),
            Loop = false, Burst = 10,
            LifeMin = 0.9f, LifeMax = 1.5f,
            SpeedMin = 0.5f, SpeedMax = 1.4f,
            SizeMin = 0.4f, SizeMax = 0.8f,
            UpVelocity = 1.2f, Radius = 0.2f, Max = 10,
            Spin = 40f
        }, LNE_GlyphVfx.SmokeSheet(), LNE_GlyphVfx.SmokeFade(0.02f),
           LNE_GlyphVfx.Curve(new[] { 0f, 1f, 1f, 2.4f }));
    }

    // ---- soulfire ---------------------------------------------------------------------------------

    // A lingering cloud of dark smoke under the parent: a puff, a steady core, a skirt and wisps,
    // a faint glow, embers, low fire when burning, a stained ground pool with a ring, and sigils
    // orbiting above it.
    internal static void SmokeCloud(Transform parent, float radius, bool burning)
    {
        GameObject cloud = new GameObject("LNE_TieflingSmokeVisual");
        cloud.transform.SetParent(parent, false);
        Transform t = cloud.transform;
        Texture2D smoke = LNE_GlyphVfx.SmokeSheet();
        Vector3 spawnRotation = new Vector3(-90f, 0f, 0f);

        // A dark maroon-black, with a dull maroon alongside it, so it reads as smoke rather than a
        // hole.
        Color maroon      = new Color(0.025f, 0.018f, 0.03f, 1f);
        Color maroonDull  = new Color(0.07f, 0.045f, 0.075f, 0.96f);
        ParticleSystem puff = LNE_GlyphVfx.Flipbook(t, "Puff", new LNE_RaceVfxKit.Spec
        {
            Additive = false,
            A = maroon, B = maroonDull,
            Loop = false, Burst = 18,
            LifeMin = 1.2f, LifeMax = 1.8f,
            SpeedMin = radius * 0.4f, SpeedMax = radius * 0.8f,
            SizeMin = radius * 0.5f, SizeMax = radius * 0.75f,
            Shape = ParticleSystemShapeType.Sphere, Radius = 0.5f,
            Position = new Vector3(0f, 1f, 0f), Max = 20, Spin = 40f
        }, smoke, LNE_GlyphVfx.SmokeFade(0.02f), LNE_GlyphVfx.Curve(new[] { 0f, 0.7f, 1f, 1.3f }));
        LNE_GlyphVfx.Drag(puff, 0.2f, 0.1f);

        // The steady count is about rate × life. At radius 2 that is 18/s × about 3 s ≈ 54, under
        // the cap of 60. From radius 4 up (24/s ≈ 72) the Max of 60 is what limits the core.
        LNE_GlyphVfx.Flipbook(t, "Core", new LNE_RaceVfxKit.Spec
        {
            Additive = false,
            A = maroon, B = maroonDull,
            LifeMin = 2.5f, LifeMax = 3.5f,
            SpeedMin = 0.05f, SpeedMax = 0.2f,
            SizeMin = radius * 0.55f, SizeMax = radius * 0.85f,
            Rate = 12f + 3f * radius, UpVelocity = 0.05f,
            Shape = ParticleSystemShapeType.Sphere, Radius = radius * 0.55f,
            Position = new Vector3(0f, radius * 0.45f, 0f), Max = 60, Spin = 15f, Noise = 0.1f
        }, smoke, LNE_GlyphVfx.SmokeFade(0.1f), LNE_GlyphVfx.Curve(new[] { 0f, 0.8f, 1f, 1.25f }));

        LNE_GlyphVfx.Flipbook(t, "Skirt", new LNE_RaceVfxKit.Spec
        {
            Additive = false,
            A = maroonDull, B = new Color(0.1f, 0.07f, 0.1f, 0.9f),
            LifeMin = 3f, LifeMax = 4f,
            SpeedMin = 0.05f, SpeedMax = 0.15f,
            SizeMin = radius * 0.4f, SizeMax = radius * 0.6f,
            Rate = 8f + radius, Shape = ParticleSystemShapeType.Circle, Radius = radius * 0.8f,
            Euler = spawnRotation, Position = new Vector3(0f, 0.4f, 0f), Max = 36, Spin = 10f
        }, smoke, LNE_GlyphVfx.SmokeFade(0.12f), LNE_GlyphVfx.Curve(new[] { 0f, 0.8f, 1f, 1.2f }));

        LNE_GlyphVfx.Flipbook(t, "Wisps", new LNE_RaceVfxKit.Spec
        {
            Additive = false,
            A = new Color(0.06f, 0.04f, 0.065f, 0.7f), B = new Color(0.12f, 0.08f, 0.11f, 0.5f),
            LifeMin = 2f, LifeMax = 2.8f,
            SpeedMin = 0.05f, SpeedMax = 0.15f,
            SizeMin = 0.8f, SizeMax = 1.4f,
            Rate = 4f, UpVelocity = 0.5f,
            Shape = ParticleSystemShapeType.Circle, Radius = radius * 0.6f, Euler = spawnRotation,
            Position = new Vector3(0f, radius * 0.9f, 0f), Max = 12, Spin = 25f, Noise = 0.2f
        }, smoke, LNE_GlyphVfx.SmokeFade(0.2f), LNE_GlyphVfx.Curve(new[] { 0f, 0.6f, 1f, 1.8f }));

        LNE_RaceVfxKit.Emitter(t, "Glow", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Glow(), Additive = true,
            A = new Color(0.5f, 0.06f, 0.14f, 0.12f),
            B = new Color(0.3f, 0.04f, 0.22f, 0.08f),
            LifeMin = 2f, LifeMax = 3f, SpeedMin = 0f, SpeedMax = 0.1f,
            SizeMin = radius * 0.6f, SizeMax = radius * 0.9f, Grow = 1.2f,
            Rate = 2f, Shape = ParticleSystemShapeType.Sphere, Radius = radius * 0.3f,
            Position = new Vector3(0f, radius * 0.4f, 0f), Max = 8, FadeIn = 0.4f
        });

        LNE_RaceVfxKit.Emitter(t, "Embers", new LNE_RaceVfxKit.Spec
        {
            Texture = LNE_RaceVfxKit.Spark(), Additive = true,
            A = new Color(1f, 0.35f, 0.1f, 0.85f), B = new Color(0.8f, 0.12f, 0.3f, 0.75f),
            LifeMin = 1f, LifeMax = 1.8f, SpeedMin = 0.1f, SpeedMax = 0.4f,
            SizeMin = 0.035f, SizeMax = 0.07f,
            Rate = burning ? 12f : 3f, UpVelocity = 0.6f,
            Shape = ParticleSystemShapeType.Circle, Radius = radius * 0.7f, Euler = spawnRotation,
            Position = new Vector3(0f, 0.3f, 0f),
            Max = 24, Noise = 0.5f
        });

        // Low fire is added only for a burning cloud. Otherwise the cloud is smoke, glow and
        // embers alone.
        if (burning)
        {
            LNE_GlyphVfx.Flipbook(t, "LowFire", new LNE_RaceVfxKit.Spec
            {
                Additive = true, A = FlameA, B = FlameB,
                LifeMin = 0.45f, LifeMax = 0.7f, SpeedMin = 0f, SpeedMax = 0.2f,
                SizeMin = 0.32f, SizeMax = 0.58f,
                Rate = 6f + radius, UpVelocity = 1.3f,
                Shape = ParticleSystemShapeType.Circle, Radius = radius * 0.7f, Euler = spawnRotation,
                Position = new Vector3(0f, 0.2f, 0f), Max = 40,
                RandomRotation = false
            }, LNE_GlyphVfx.FlameSheet(), LNE_GlyphVfx.LickFade(),
               LNE_GlyphVfx.Curve(new[] { 0f, 0.6f, 0.3f, 1f, 1f, 0.5f }));
        }

        MeshRenderer stain = LNE_RaceVfxKit.NewQuad("Stain", t, LNE_RaceVfxKit.Smoke(), false, radius * 2.1f, false);
        stain.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        // A 90° turn about X lays the stain quad flat, facing up.
        stain.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        LNE_GlyphVfx.Pulse(stain, maroon, 0.7f, 0f, 0.2f, 0f, -1f);
        MeshRenderer ring = LNE_GlyphVfx.NewRing(t, LNE_GlyphTheme.Infernal, radius * 2.05f, true);
        // The ring sits at 0.07, just above the stain at 0.05, and is slightly smaller (2.05
        // against 2.1 × radius), so it draws over the stain's edge.
        ring.transform.localPosition = new Vector3(0f, 0.07f, 0f);
        // The ring colour and strength switch with `burning`: crimson at 0.7 while burning,
        // AbyssEmber at 0.55 otherwise.
        LNE_GlyphVfx.Pulse(ring, burning ? Crimson : LNE_GlyphVfx.AbyssEmber,
                           burning ? 0.7f : 0.55f, 10f, 0.5f, 0.25f, -1f);

        GameObject sigilGroup = new GameObject("Sigils");
        sigilGroup.transform.SetParent(t, false);
        // The sigils hover at radius × 0.35, capped at 1.2. Radius 2 puts them at 0.7, and from
        // radius about 3.43 up they stay at 1.2.
        sigilGroup.transform.localPosition = new Vector3(0f, Mathf.Min(1.2f, radius * 0.35f), 0f);
        List<Transform> sigils = new List<Transform>();
        for (int i = 0; i < 4; i++)
        {
            // The float 4f keeps the step at 90° with no integer division.
            float angle = Mathf.PI * 2f * i / 4f;
            // This uses the odd glyph frames 1, 3, 5 and 7.
            MeshRenderer sigil = LNE_GlyphVfx.NewGlyph(sigilGroup.transform, LNE_GlyphTheme.Infernal, 1 + i * 2, 0.5f, true);
            // The sigils sit in the horizontal XZ plane at 0.45 × radius, unlike the orb's sigils,
            // which stand in XY.
            sigil.transform.localPosition = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * 0.45f;
            LNE_GlyphVfx.Pulse(sigil, LNE_GlyphVfx.AbyssEmber, 0.9f, 0f, 0.7f, 0.45f, -1f);
            sigils.Add(sigil.transform);
        }
        // The whole group turns together. Each sigil keeps its own pulse.
        sigilGroup.AddComponent<LNE_VfxOrbit>().Setup(-14f, sigils, 0.12f);
    }
}
