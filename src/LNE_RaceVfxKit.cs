/*
 * Builds the procedural visuals the race systems share, from particle emitters and quads to ground
 * decals, crystal meshes, point lights and flashes. Emitter turns a Spec recipe into a configured,
 * playing ParticleSystem, and the composite helpers (ShockDust, DustRing, HealPulse, FlamePoint,
 * Exhaust) are built on it and on Transient or Release, which attach the lifetime components that
 * time an effect out. Textures are painted once from alpha functions built on Hash, Noise and Fbm,
 * then kept in static fields. Materials are cached per texture and blend mode, and the quad meshes
 * are cached too, so every effect shares these assets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObleTo
{
    // Procedural effects shared by the race systems: particle emitters from a recipe, quads,
    // ground decals, lights and the generated textures they use. The components it builds live
    // in VFXKit.cs.
    internal static class LNE_RaceVfxKit
    {
        /// <summary>
        /// Ice tint that GroundFrost passes to its growing frost decal.
        /// </summary>
        internal static readonly Color IceBody = new Color(0.62f, 0.85f, 1f, 0.9f);
        internal static readonly Color HealGreen = new Color(0.35f, 1f, 0.45f, 1f);

        /// <summary>
        /// Emitter recipe. A positive Burst makes a one-shot emitter; otherwise it loops at Rate.
        /// </summary>
        internal sealed class Spec
        {
            /// <summary>
            /// When left null, Emitter falls back to the Glow texture.
            /// </summary>
            internal Texture Texture;
            internal bool Additive;
            internal Color A = Color.white;
            internal Color B = Color.white;
            internal float LifeMin = 0.5f, LifeMax = 1f;
            internal float SpeedMin, SpeedMax;
            internal float SizeMin = 0.1f, SizeMax = 0.2f;
            /// <summary>
            /// Particles per second, used only while Burst is zero or negative.
            /// </summary>
            internal float Rate;
            /// <summary>
            /// A positive count fires once at time zero, turns looping off and zeroes the rate.
            /// </summary>
            internal int Burst;
            /// <summary>
            /// Ignored whenever Burst is positive, because such an emitter never loops.
            /// </summary>
            internal bool Loop = true;
            /// <summary>
            /// Raised to at least 1 before it reaches the particle system.
            /// </summary>
            internal int Max = 100;
            internal float Radius = 0.1f;
            internal ParticleSystemShapeType Shape = ParticleSystemShapeType.Sphere;
            internal Vector3 Euler;
            internal Vector3 Position;
            internal Vector3 ShapeScale = Vector3.one;
            /// <summary>
            /// Passed to shape.angle, which shapes cone emitters.
            /// </summary>
            internal float Angle = 25f;
            internal float Gravity;
            internal float UpVelocity;
            internal float Noise;
            /// <summary>
            /// Extra size reached by the end of a particle's life; zero keeps the size constant.
            /// </summary>
            internal float Grow;
            /// <summary>
            /// Share of the lifetime spent fading in. Emitter clamps it to 0.01..0.9, and zero
            /// means particles start fully opaque.
            /// </summary>
            internal float FadeIn;
            /// <summary>
            /// Degrees per second; Emitter converts it to radians.
            /// </summary>
            internal float Spin;
            internal bool RandomRotation = true;
            internal bool Stretch;
            /// <summary>
            /// With false, particles simulate in local space and move with the parent.
            /// </summary>
            internal bool World = true;
        }

        /// <summary>
        /// Separate caches per blend mode, keyed by texture, so each texture gets at most one
        /// additive and one alpha-blended material.
        /// </summary>
        private static readonly Dictionary<Texture, Material> AdditiveMats = new Dictionary<Texture, Material>();
        private static readonly Dictionary<Texture, Material> AlphaMats = new Dictionary<Texture, Material>();
        /// <summary>
        /// Built lazily by Quad and shared by every quad renderer.
        /// </summary>
        private static Mesh _quad, _quadTwoSided;
        private static Texture2D _spark, _smoke, _drop, _cracks, _fissure;

        internal static ParticleSystem Emitter(Transform parent, string name, Spec spec)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Unity refuses to change main.duration while a system is playing, and an added
            // ParticleSystem may start on its own, so it is stopped and cleared first; Play at the
            // end starts it with the finished settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = spec.Loop && spec.Burst <= 0;
            // A burst emitter runs for one maximum lifetime. With Burst 24 and LifeMax 1, it is a
            // one-shot system lasting 1 s.
            main.duration = spec.Burst > 0 ? spec.LifeMax : 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(spec.LifeMin, spec.LifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(spec.SpeedMin, spec.SpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(spec.SizeMin, spec.SizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(spec.A, spec.B);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, spec.RandomRotation ? Mathf.PI * 2f : 0f);
            main.gravityModifier = spec.Gravity;
            main.maxParticles = Mathf.Max(1, spec.Max);
            main.simulationSpace = spec.World ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = spec.Burst > 0 ? 0f : spec.Rate;
            if (spec.Burst > 0) emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)spec.Burst) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = spec.Shape;
            shape.radius = spec.Radius;
            shape.angle = spec.Angle;
            shape.rotation = spec.Euler;
            shape.position = spec.Position;
            shape.scale = spec.ShapeScale;

            if (spec.UpVelocity != 0f)
            {
                // All three axes are set to constant curves, since Unity expects the axes of this
                // module to share one curve mode.
                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.x = new ParticleSystem.MinMaxCurve(0f);
                velocity.y = new ParticleSystem.MinMaxCurve(spec.UpVelocity);
                velocity.z = new ParticleSystem.MinMaxCurve(0f);
            }
            if (spec.Noise > 0f)
            {
                ParticleSystem.NoiseModule noise = ps.noise;
                noise.enabled = true;
                noise.strength = new ParticleSystem.MinMaxCurve(spec.Noise);
            }
            if (spec.Spin != 0f)
            {
                ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
                rotation.enabled = true;
                rotation.z = new ParticleSystem.MinMaxCurve(spec.Spin * Mathf.Deg2Rad);
            }
            // Size grows from 1 to 1 + Grow over the life.
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // The curve scales the start size. With Grow 1, a particle ends at twice its start
            // size.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 1f + spec.Grow));
            // Alpha rises over the FadeIn share of the life, then falls to zero at the end.
            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(spec.FadeIn > 0f ? 0f : 1f, 0f), new GradientAlphaKey(1f, Mathf.Clamp(spec.FadeIn, 0.01f, 0.9f)), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = spec.Stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            // The material comes from the shared cache, so tinting must go through particle
            // colours and not through this material.
            renderer.sharedMaterial = Mat(spec.Texture != null ? spec.Texture : Glow(), spec.Additive);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        internal static void SetRate(ParticleSystem ps, float rate)
        {
            if (ps == null) return;
            ParticleSystem.EmissionModule emission = ps.emission;
            // Negative rates are clamped to zero, which stops emission without stopping live
            // particles.
            emission.rateOverTime = Mathf.Max(0f, rate);
        }

        internal static void Tint(Renderer renderer, Color color, float intensity) => LNE_HighElfArcaneVfx.Tint(renderer, color, intensity);

        internal static Material Mat(Texture tex, bool additive)
        {
            Dictionary<Texture, Material> cache = additive ? AdditiveMats : AlphaMats;
            // The null check also catches a cached material that was destroyed, since Unity
            // objects compare equal to null once destroyed; such a material is then rebuilt.
            if (tex != null && cache.TryGetValue(tex, out Material cached) && cached != null) return cached;
            Material mat = new Material(Shader.Find(additive ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended"));
            mat.name = "LNE_VfxKit_" + (tex != null ? tex.name : "none") + (additive ? "_Add" : "_Alpha");
            mat.mainTexture = tex;
            // A null texture is never stored, so each such call builds a new material.
            if (tex != null) cache[tex] = mat;
            return mat;
        }

        /// <summary>A unit quad scaled to size; a two-sided one shows from behind too.</summary>
        internal static MeshRenderer NewQuad(string name, Transform parent, Texture tex, bool additive, float size, bool twoSided = false)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The shared quad is one unit wide, so size is the edge length in the parent's units.
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = Quad(twoSided);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat(tex, additive);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        /// <summary>
        /// A flat quad lying on the ground, under a holder object at the snapped ground centre.
        /// </summary>
        internal static MeshRenderer NewGroundDecal(string name, Vector3 ground, Texture2D tex, bool additive, float size, out Vector3 center)
        {
            // The probe starts 2 units above the point, and GroundPoint lifts it a further 0.5.
            // The result is raised 0.05 so the decal sits just above the surface.
            center = GroundPoint(ground + Vector3.up * 2f) + Vector3.up * 0.05f;
            GameObject holder = new GameObject(name);
            holder.transform.position = center;
            MeshRenderer mr = NewQuad(name + "_Decal", holder.transform, tex, additive, size, false);
            // The 90° X tilt turns the quad's front face upward, and the random yaw varies how
            // repeated decals look.
            mr.transform.localRotation = Quaternion.Euler(90f, Random.Range(0f, 360f), 0f);
            return mr;
        }

        internal static MeshRenderer NewCrystal(string name, Transform parent, Material mat, Color color, float size, Mesh mesh)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * size;
            // Without a mesh passed in, each call builds a fresh crystal mesh.
            go.AddComponent<MeshFilter>().sharedMesh = mesh != null ? mesh : Crystal();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            Tint(mr, color, 1f);
            return mr;
        }

        internal static Light AddLight(Transform holder, Color color, float range, float intensity)
        {
            Light light = holder.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            return light;
        }

        internal static GameObject Transient(string name, Vector3 position, float seconds)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            // The returned object is given its lifetime in seconds at creation; callers only add
            // children and components.
            go.AddComponent<LNE_VfxLifetime>().Seconds = seconds;
            return go;
        }

        /// <summary>
        /// Detaches an effect, stops its emitters at once so live particles finish, and destroys
        /// it after the given seconds.
        /// </summary>
        internal static void Release(GameObject go, float seconds)
        {
            if (go == null) return;
            // The object is detached with its world pose kept, so it stays where it was when the
            // parent moves or is destroyed.
            go.transform.SetParent(null, true);
            go.AddComponent<LNE_VfxStopAfter>().Seconds = 0f;
            go.AddComponent<LNE_VfxLifetime>().Seconds = seconds;
        }

        internal static Vector3 GroundPoint(Vector3 point)
        {
            // Casts up to 50 units down from half a unit above the point, against the listed solid
            // layers, and ignores triggers.
            if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 50f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore))
                return hit.point;
            // With no hit, falls back to the zone system's ground height and keeps x and z. With
            // no zone system, the point comes back unchanged.
            return ZoneSystem.instance != null ? new Vector3(point.x, ZoneSystem.instance.GetGroundHeight(point), point.z) : point;
        }

        internal static Transform FindBone(Transform root, HumanBodyBones bone, params string[] names)
        {
            if (root == null) return null;
            Animator animator = root.GetComponentInChildren<Animator>();
            // A humanoid animator's bone wins. Otherwise each name is searched depth-first in the
            // order given, and the first match is returned.
            Transform found = animator != null && animator.isHuman ? animator.GetBoneTransform(bone) : null;
            if (found != null) return found;
            foreach (string name in names)
            {
                found = Utils.FindChild(root, name, Utils.IterativeSearchType.DepthFirst);
                if (found != null) return found;
            }
            return null;
        }

        internal static void Flash(Vector3 pos, Color color, float range, float peakIntensity, float seconds)
        {
            GameObject go = new GameObject("LNE_VfxFlash");
            go.transform.position = pos;
            LNE_VfxFlash flash = go.AddComponent<LNE_VfxFlash>();
            // The light starts at peak intensity, and the flash component receives the peak and
            // the duration.
            flash.Light = AddLight(go.transform, color, range, peakIntensity);
            flash.Peak = peakIntensity;
            flash.Seconds = seconds;
        }

        internal static void Shake(Vector3 pos, float range, float strength)
        {
            // Does nothing when there is no game camera.
            if (GameCamera.instance != null) GameCamera.instance.AddShake(pos, range, strength, false);
        }

        internal static void ShockRing(Vector3 pos, float radius, Color color, float seconds)
        {
            // Raised 0.08 above the given point and kept 0.1 s longer than the grow time.
            GameObject go = Transient("LNE_VfxShockRing", pos + Vector3.up * 0.08f, seconds + 0.1f);
            // The ring quad starts 0.2 units wide before the grow component takes over.
            MeshRenderer ring = NewQuad("Ring", go.transform, Ring(), true, 0.2f, false);
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ring.gameObject.AddComponent<LNE_VfxGrow>().Setup(ring, color, 0.2f, radius * 2f, seconds, 1.5f);
        }

        internal static void ShockDust(Vector3 pos, float radius, Color color, float seconds)
        {
            GameObject go = Transient("LNE_VfxShockDust", pos, seconds + 1.5f);
            // Speeds are set so particles cover about the radius over the lifetime. For radius 4
            // and seconds 0.5, speed is 4.8..8 and the burst is Clamp(32, 8, 60) = 32. The -90° X
            // rotation lays the circle flat.
            Emitter(go.transform, "Dust", new Spec
            {
                Texture = Smoke(), A = color, B = color * 0.8f, LifeMin = seconds, LifeMax = seconds * 1.6f,
                SpeedMin = radius / Mathf.Max(0.1f, seconds) * 0.6f, SpeedMax = radius / Mathf.Max(0.1f, seconds),
                SizeMin = 0.6f, SizeMax = 1.2f, Burst = Mathf.Clamp((int)(radius * 8f), 8, 60), Loop = false,
                Shape = ParticleSystemShapeType.Circle, Euler = new Vector3(-90f, 0f, 0f), Radius = 0.3f, Grow = 1f
            });
        }

        internal static void DustRing(Vector3 pos, float radius, Color color, int count)
        {
            // 2.5 s outlives the longest particle life of 1.4 s.
            GameObject go = Transient("LNE_VfxDustRing", pos, 2.5f);
            Emitter(go.transform, "Dust", new Spec
            {
                Texture = Smoke(), A = color, B = color * 0.8f, LifeMin = 0.8f, LifeMax = 1.4f, SpeedMin = 0.4f, SpeedMax = 1f,
                SizeMin = 0.5f, SizeMax = 0.9f, Burst = Mathf.Max(1, count), Loop = false,
                Shape = ParticleSystemShapeType.Circle, Euler = new Vector3(-90f, 0f, 0f), Radius = radius, UpVelocity = 0.3f, Grow = 0.8f
            });
        }

        internal static void HealPulse(Transform target, Color color)
        {
            if (target == null) return;
            GameObject go = Transient("LNE_VfxHealPulse", target.position, 1.6f);
            // The effect is parented with its world position kept, and World = false makes the
            // rising sparks follow the target.
            go.transform.SetParent(target, true);
            Emitter(go.transform, "Heal", new Spec
            {
                Texture = Spark(), Additive = true, A = color, B = new Color(color.r, color.g, color.b, 0.5f),
                LifeMin = 0.6f, LifeMax = 1f, SizeMin = 0.05f, SizeMax = 0.12f, Burst = 24, Loop = false,
                Shape = ParticleSystemShapeType.Circle, Euler = new Vector3(-90f, 0f, 0f), Radius = 0.5f, UpVelocity = 1.4f, World = false
            });
            Flash(target.position + Vector3.up, color, 4f, 1.5f, 0.5f);
        }

        internal static void GroundFrost(Vector3 ground, float size)
        {
            MeshRenderer patch = NewGroundDecal("LNE_VfxGroundFrost", ground, Cracks(), true, size, out _);
            // The lifetime sits on the holder that NewGroundDecal made, so the holder and the
            // decal go together.
            patch.transform.parent.gameObject.AddComponent<LNE_VfxLifetime>().Seconds = 2.5f;
            // The decal is tinted IceBody and grows from 0.6 of its size to its full size.
            patch.gameObject.AddComponent<LNE_VfxGrow>().Setup(patch, IceBody, size * 0.6f, size, 2.4f, 1.2f, 0.15f);
        }

        internal static ParticleSystem[] FlamePoint(Transform point, Color hot, float size, bool sparks)
        {
            // The flame loops at 20 particles per second. The sparks layer is optional, and every
            // system made is returned so callers can adjust rates or stop them.
            List<ParticleSystem> systems = new List<ParticleSystem>
            {
                Emitter(point, "Flame", new Spec
                {
                    Texture = Glow(), Additive = true, A = hot, B = new Color(1f, 0.85f, 0.3f, 0.8f),
                    LifeMin = 0.25f, LifeMax = 0.5f, SizeMin = size * 0.6f, SizeMax = size, Rate = 20f,
                    Radius = size * 0.3f, UpVelocity = 1.2f, Noise = 0.3f, Max = 60
                })
            };
            if (sparks)
            {
                systems.Add(Emitter(point, "Sparks", new Spec
                {
                    Texture = Spark(), Additive = true, A = Color.white, B = hot, LifeMin = 0.3f, LifeMax = 0.7f,
                    SpeedMin = 0.5f, SpeedMax = 1.5f, SizeMin = 0.02f, SizeMax = 0.05f, Rate = 6f, Radius = size * 0.3f,
                    UpVelocity = 1.5f, Max = 30
                }));
            }
            return systems.ToArray();
        }

        internal static GameObject Exhaust(Transform character)
        {
            GameObject go = new GameObject("LNE_VfxExhaust");
            go.transform.SetParent(character, false);
            // Sits 1.6 units up and 0.1 forward in the character's local space, as a child that
            // moves with the character.
            go.transform.localPosition = new Vector3(0f, 1.6f, 0.1f);
            Emitter(go.transform, "Breath", new Spec
            {
                Texture = Smoke(), A = new Color(0.8f, 0.8f, 0.8f, 0.35f), B = new Color(0.6f, 0.6f, 0.6f, 0.2f),
                LifeMin = 0.8f, LifeMax = 1.4f, SpeedMin = 0.1f, SpeedMax = 0.3f, SizeMin = 0.15f, SizeMax = 0.3f,
                Rate = 6f, Radius = 0.05f, UpVelocity = 0.25f, Grow = 1.5f, Max = 20
            });
            return go;
        }

        internal static GameObject EyeGlow(Transform character, Color color)
        {
            GameObject go = new GameObject("LNE_VfxEyeGlow");
            go.transform.SetParent(character, false);
            go.AddComponent<LNE_VfxEyes>().Setup(FindBone(character, HumanBodyBones.Head, "Head"), character, color);
            return go;
        }

        internal static void RoarWave(Transform origin, Vector3 forward, Color color, int tier)
        {
            GameObject go = new GameObject("LNE_VfxRoarWave");
            go.transform.position = origin.position;
            // A near-zero forward falls back to world forward, since LookRotation cannot take a
            // zero vector.
            go.transform.rotation = Quaternion.LookRotation(forward.sqrMagnitude > 0.0001f ? forward : Vector3.forward);
            go.AddComponent<LNE_VfxRoarWave>().Setup(color, tier);
        }

        internal static Texture2D Glow() => LNE_HighElfArcaneVfx.Glow();

        internal static Texture2D Ring() => LNE_HighElfArcaneVfx.Ring();

        // Small bright point with a thin cross.
        internal static Texture2D Spark() => _spark != null ? _spark : (_spark = Paint("LNE_VfxSpark", 32, (x, y) =>
        {
            // Distance from the texture centre in -1..1 space.
            float r = Mathf.Sqrt(x * x + y * y);
            // A Gaussian core that is near 1 at the centre and gone by about r = 0.4.
            float core = Mathf.Exp(-r * r * 40f);
            // Two streaks, each narrow across one axis and long along the other, make the thin
            // cross.
            float cross = Mathf.Exp(-Mathf.Abs(x) * 30f) * Mathf.Exp(-Mathf.Abs(y) * 3f) + Mathf.Exp(-Mathf.Abs(y) * 30f) * Mathf.Exp(-Mathf.Abs(x) * 3f);
            return Mathf.Clamp01(core + cross * 0.5f);
        }));

        // Soft round puff with a noisy edge.
        internal static Texture2D Smoke() => _smoke != null ? _smoke : (_smoke = Paint("LNE_VfxSmoke", 64, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            // A radial falloff modulated by noise between 0.6 and 1.4, then capped at 0.8 alpha so
            // the puffs stay translucent.
            return Mathf.Clamp01((1f - r) * (0.6f + 0.8f * Fbm(x * 3f + 5f, y * 3f + 5f, 3))) * 0.8f;
        }));

        // Droplet: round bottom, narrowing top.
        internal static Texture2D Drop() => _drop != null ? _drop : (_drop = Paint("LNE_VfxDrop", 32, (x, y) =>
        {
            // Width shrinks from 0.7 to 0.05 as y rises from -0.3 to 0.9. Rows are painted
            // bottom-up, so the wide end is at the bottom.
            float width = Mathf.Lerp(0.7f, 0.05f, Mathf.Clamp01((y + 0.3f) / 1.2f));
            // An ellipse centred at y = -0.3, stretched sideways by width and squeezed vertically.
            float d = Mathf.Sqrt((x / width) * (x / width) + (y + 0.3f) * (y + 0.3f) * 2f);
            return Mathf.Clamp01(1f - d);
        }));

        // Cracked ground: bright cell borders of a noise field, fading at the rim.
        internal static Texture2D Cracks() => _cracks != null ? _cracks : (_cracks = Paint("LNE_VfxCracks", 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            // Ridge reaches 1 where the noise crosses 0.5, which traces cell-like borders.
            float ridge = 1f - Mathf.Abs(Fbm(x * 4f + 1f, y * 4f + 2f, 11) - 0.5f) * 2f;
            // Raising the ridge to the 12th power thins it to sharp lines, and 1 - r fades them
            // out at the rim.
            return Mathf.Clamp01(Mathf.Pow(ridge, 12f) * 1.5f * Mathf.Clamp01(1f - r));
        }));

        // A few long fissures crossing the centre.
        internal static Texture2D Fissure() => _fissure != null ? _fissure : (_fissure = Paint("LNE_VfxFissure", 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            // The polar angle is jittered by noise so the fissures wander.
            float angle = Mathf.Atan2(y, x) + (Fbm(x * 3f, y * 3f, 21) - 0.5f) * 0.8f;
            // The 40th power of |cos 3θ| keeps only narrow spokes at six angles, which form three
            // lines crossing the centre.
            float lines = Mathf.Pow(Mathf.Abs(Mathf.Cos(angle * 3f)), 40f);
            return Mathf.Clamp01(lines * Mathf.Clamp01(1.1f - r) * 1.4f);
        }));

        /// <summary>Smooth value noise in 0..1.</summary>
        internal static float Noise(float x, float y, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            // Smoothstep weights remove visible creases at the cell edges.
            float u = fx * fx * (3f - 2f * fx), v = fy * fy * (3f - 2f * fy);
            // Random values at the four corners of the integer cell around the point.
            float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed), c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        /// <summary>Four octaves of Noise, normalised back to 0..1.</summary>
        internal static float Fbm(float x, float y, int seed)
        {
            float sum = 0f, amp = 0.5f, total = 0f;
            for (int i = 0; i < 4; i++)
            {
                // Each octave uses its own seed, so the layers do not line up.
                sum += Noise(x, y, seed + i) * amp;
                total += amp;
                x *= 2f;
                y *= 2f;
                amp *= 0.5f;
            }
            // The amplitudes sum to 0.9375, and dividing by that total keeps the result in 0..1.
            return sum / total;
        }

        private static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                // The unchecked block lets the products wrap instead of throwing on overflow.
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1274126177);
                h = (h ^ (h >> 13)) * 1274126177u;
                // The low 24 bits are divided by their maximum, which gives a value in 0..1
                // inclusive.
                return ((h ^ (h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
            }
        }

        // White texture whose alpha comes from f over -1..1 in both axes.
        private static Texture2D Paint(string name, int size, System.Func<float, float, float> alpha)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = new Color32[size * size];
            for (int cy = 0; cy < size; cy++)
                for (int cx = 0; cx < size; cx++)
                    pixels[cy * size + cx] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha((cx + 0.5f) / size * 2f - 1f, (cy + 0.5f) / size * 2f - 1f)) * 255f));
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        private static Mesh Quad(bool twoSided)
        {
            // A ref local picks which static field to fill, so both variants share one build path.
            ref Mesh cached = ref twoSided ? ref _quadTwoSided : ref _quad;
            if (cached != null) return cached;
            cached = new Mesh { name = twoSided ? "LNE_VfxQuad2" : "LNE_VfxQuad" };
            cached.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            cached.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            // The second pair of triangles is the back face.
            cached.triangles = twoSided ? new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 };
            cached.RecalculateBounds();
            return cached;
        }

        // Elongated double pyramid along +Y, one unit long.
        private static Mesh Crystal()
        {
            Mesh mesh = new Mesh { name = "LNE_VfxCrystal" };
            // The apex is at y = 1, four waist points lie at y = 0.25 with a radius of 0.12, and
            // the lower tip is at the origin.
            mesh.vertices = new[] { new Vector3(0f, 1f, 0f), new Vector3(0.12f, 0.25f, 0f), new Vector3(0f, 0.25f, 0.12f), new Vector3(-0.12f, 0.25f, 0f), new Vector3(0f, 0.25f, -0.12f), Vector3.zero };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1, 5, 2, 1, 5, 3, 2, 5, 4, 3, 5, 1, 4 };
            // Normals are computed per shared vertex, so the facets shade smoothly instead of
            // flat.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
