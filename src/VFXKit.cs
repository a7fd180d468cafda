/*
 * Unity components for short-lived visual effects: timed destroy and emitter stop, camera
 * billboards, light flashes, spin, grow, orbit and pop animations, crystals and flames that ride
 * skeleton bones, a casting gesture that carries a spark and then lands it, glowing eyes, a frost
 * trail, a follower and a roar shockwave. Most compute their pose each frame from Time.time minus
 * a stamped start, so motion does not depend on frame rate or on accumulated state. Those with a
 * Setup or Begin method take their parameters there after AddComponent, and several stamp their
 * start time in it. Tinting, crystal and quad meshes, particle emitters, bone lookup and ground
 * queries go through shared LNE_RaceVfxKit helpers. Components that track animated bones or other
 * transforms do it in LateUpdate, so they read poses after animation, and most destroy their own
 * gameObject once their timeline ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo
{
    // Destroys its effect once it has outlived its duration.
    internal sealed class LNE_VfxLifetime : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds, counted from Start rather than from AddComponent, so it can still
        /// be changed in the same frame the component is added.
        /// </summary>
        internal float Seconds = 2f;
        private float _start;

        /// <summary>
        /// Start runs once, before the first Update of an enabled component, so the countdown
        /// begins on the first frame the component runs.
        /// </summary>
        private void Start() { this._start = Time.time; }

        private void Update()
        {
            // Destroys the whole gameObject and its children; with Seconds at 2 it goes on the
            // first frame where at least 2 s have passed.
            if (Time.time - this._start >= this.Seconds) { UnityEngine.Object.Destroy(this.gameObject); }
        }
    }

    // Stops the emitters of an effect after a delay so existing particles
    // can finish, then disables itself.
    internal sealed class LNE_VfxStopAfter : MonoBehaviour
    {
        internal float Seconds = 1f;
        private float _start;

        private void Start() { this._start = Time.time; }

        private void Update()
        {
            if (Time.time - this._start < this.Seconds) { return; }
            // Emitters are gathered only when the delay has run out, so any added before then are
            // included; only active ones on this object and its children are found.
            ParticleSystem[] systems = this.GetComponentsInChildren<ParticleSystem>();
            for (int i = 0; i < systems.Length; i++)
            {
                // StopEmitting halts new spawning but lets live particles run out their lifetime;
                // withChildren is false because the loop already visits each child system.
                systems[i].Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            // Disabling the component stops Update, so Stop is issued only once; the object itself
            // is left in place.
            this.enabled = false;
        }
    }

    // Billboards a strand toward the camera while keeping its Z spin.
    internal sealed class LNE_VfxBillboard : MonoBehaviour
    {
        internal float Roll;

        /// <summary>
        /// LateUpdate runs after all Update calls, so camera moves made in Update this frame are
        /// already applied.
        /// </summary>
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            // Copying the camera rotation keeps the quad parallel to the view plane, and Roll then
            // spins it about the view axis; with no main camera the rotation is left as it was.
            if (cam != null) { this.transform.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, this.Roll); }
        }
    }

    // Fades a point light from its peak down to nothing, then destroys itself.
    internal sealed class LNE_VfxFlash : MonoBehaviour
    {
        internal Light Light;
        internal float Peak = 2f;
        internal float Seconds = 0.4f;
        private float _start;

        private void Start() { this._start = Time.time; }

        private void Update()
        {
            // Normalised progress from 0 to 1 over Seconds.
            float t = Mathf.Clamp01((Time.time - this._start) / this.Seconds);
            // Quadratic falloff: with Peak 2, at halfway (t 0.5) the intensity is 2 × 0.25 = 0.5,
            // so most of the light is lost early.
            if (this.Light != null) { this.Light.intensity = this.Peak * (1f - t) * (1f - t); }
            // Destruction does not depend on Light being set.
            if (t >= 1f) { UnityEngine.Object.Destroy(this.gameObject); }
        }
    }

    // Spins a target around +Y at its own rate and pulses its tint
    // between a minimum and a maximum intensity.
    internal sealed class LNE_VfxSpin : MonoBehaviour
    {
        private Transform _target;
        private float _speed;
        private Renderer _renderer;
        private Color _color;
        private float _min;
        private float _max;

        internal void Setup(Transform target, float speed, Renderer renderer, Color color, float min, float max)
        {
            this._target = target;
            this._speed = speed;
            this._renderer = renderer;
            this._color = color;
            this._min = min;
            this._max = max;
        }

        private void Update()
        {
            if (this._target != null)
            {
                // The angle comes from Time.time, not from adding each frame, so _speed is degrees
                // per second about +Y; the fixed 90 on X is reapplied each frame and overwrites
                // any other rotation of the target.
                this._target.localRotation = Quaternion.Euler(90f, Time.time * this._speed, 0f);
            }
            if (this._renderer != null)
            {
                // The sine, at 2.2 rad/s (period about 2.86 s), is remapped from -1..1 to 0..1 and
                // then used to lerp between _min and _max; for example min 0.5 and max 1.5 swing
                // between 0.5 and 1.5 around 1.
                LNE_RaceVfxKit.Tint(this._renderer, this._color, Mathf.Lerp(this._min, this._max, 0.5f + 0.5f * Mathf.Sin(Time.time * 2.2f)));
            }
        }
    }

    // Grows a renderer from one scale to another and fades it out,
    // then destroys the owning gameObject.
    internal sealed class LNE_VfxGrow : MonoBehaviour
    {
        private Renderer _renderer;
        private Color _color;
        private float _from;
        private float _to;
        private float _seconds;
        private float _intensity;
        private float _start;

        // Growth lands inside the first `growPortion` of the lifetime; the rest of the life is a dying tail.
        private float _growPortion = 1f;

        internal void Setup(Renderer renderer, Color color, float from, float to, float seconds, float intensity,
            float growPortion = 1f)
        {
            this._renderer = renderer;
            this._color = color;
            this._from = from;
            this._to = to;
            // The floor of 0.05 s keeps the divisor in Tick above zero.
            this._seconds = Mathf.Max(0.05f, seconds);
            this._intensity = intensity;
            // Clamping to at least 0.02 keeps growT's divisor and the tail's width away from zero.
            this._growPortion = Mathf.Clamp(growPortion, 0.02f, 1f);
            this._start = Time.time;
            // Ticking at once means the first rendered frame already shows the start scale and
            // full tint, not whatever scale the renderer had before.
            this.Tick();
        }

        private void Update() { this.Tick(); }

        private void Tick()
        {
            // t runs through the full grow plus the dying tail; growT only through the growth.
            float t = Mathf.Clamp01((Time.time - this._start) / this._seconds);
            // growT reaches 1 when t reaches _growPortion; with a portion of 0.4 and t 0.2 it is
            // 0.5, and the ease on the next line turns that into 0.75.
            float growT = Mathf.Clamp01(t / this._growPortion);
            // Quadratic ease-out: fast at first, slowing into the target scale.
            growT = 1f - (1f - growT) * (1f - growT);
            if (this._renderer != null)
            {
                // Scale is written to the renderer's own transform, which can differ from the
                // object this component sits on.
                this._renderer.transform.localScale = Vector3.one * Mathf.Lerp(this._from, this._to, growT);
                // Fully lit through the growth, then fades to nothing over the tail.
                float fade = this._growPortion < 0.99f ? 1f - Mathf.Clamp01((t - this._growPortion) / (1f - this._growPortion)) : 1f - t;
                // The tail branch divides by 1 − portion, so for a portion of 0.99 or more a
                // straight 1 − t fade over the whole life is used; with portion 0.4 and t 0.7 the
                // fade is 1 − 0.3/0.6 = 0.5.
                LNE_RaceVfxKit.Tint(this._renderer, this._color, this._intensity * fade);
            }
            if (t >= 1f)
            {
                // This component's object is destroyed, taking the renderer with it when the
                // renderer is on it or a child.
                UnityEngine.Object.Destroy(this.gameObject);
            }
        }
    }

    // Slow carousel: items stay upright and bob lightly.
    internal sealed class LNE_VfxOrbit : MonoBehaviour
    {
        /// <summary>
        /// Items and their base local positions are parallel lists filled together in Setup.
        /// </summary>
        private readonly List<Transform> _items = new List<Transform>();
        private readonly List<Vector3> _base = new List<Vector3>();
        private float _speed;
        private float _bob;

        /// <summary>
        /// Each call appends to the lists without clearing them, so a second call adds the items
        /// again.
        /// </summary>
        internal void Setup(float speed, List<Transform> items, float bob)
        {
            this._speed = speed;
            this._bob = bob;
            foreach (Transform item in items)
            {
                this._items.Add(item);
                this._base.Add(item.localPosition);
            }
        }

        private void Update()
        {
            // Absolute angle from Time.time, so _speed is degrees per second about local Y; this
            // object's children turn with it.
            this.transform.localRotation = Quaternion.Euler(0f, Time.time * this._speed, 0f);
            for (int i = 0; i < this._items.Count; i++)
            {
                if (this._items[i] == null) { continue; }
                // Each bob is offset by its index in radians, so neighbours rise and fall out of
                // step around the position captured in Setup.
                this._items[i].localPosition = this._base[i] + Vector3.up * (Mathf.Sin(Time.time * 2.1f + i) * this._bob);
                // Orb sprites face the camera and twinkle around their own axis
                LNE_VfxBillboard billboard = this._items[i].GetComponent<LNE_VfxBillboard>();
                // Items carrying a billboard get a roll of 40° per second, offset 45° per index so
                // no two share the same angle.
                if (billboard != null) { billboard.Roll = Time.time * 40f + i * 45f; }
            }
        }
    }

    // Children pop in one by one (overshoot ease), hold, then sink and shrink.
    // The owner is destroyed once every child has finished.
    internal sealed class LNE_VfxPop : MonoBehaviour
    {
        /// <summary>
        /// The six lists are parallel and indexed together; Add appends to all of them at once.
        /// </summary>
        private readonly List<Transform> _items = new List<Transform>();
        private readonly List<Vector3> _base = new List<Vector3>();
        private readonly List<float> _scales = new List<float>();
        private readonly List<float> _delays = new List<float>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Color> _colors = new List<Color>();
        private float _up = 0.15f;
        private float _hold = 0.4f;
        private float _down = 0.5f;
        private float _sink = 0.3f;
        private float _start;

        /// <summary>
        /// Durations for rise, hold and shrink; rise and shrink are floored at 0.02 s because they
        /// are divisors, and the start time stamped here is the zero point for every item delay.
        /// </summary>
        internal void Setup(float up, float hold, float down, float sink)
        {
            this._up = Mathf.Max(0.02f, up);
            this._hold = Mathf.Max(0f, hold);
            this._down = Mathf.Max(0.02f, down);
            this._sink = sink;
            this._start = Time.time;
        }

        internal void Add(Transform item, float scale, float delay, Renderer renderer, Color color)
        {
            // Null items are dropped before anything is appended, keeping the parallel lists
            // aligned.
            if (item == null) { return; }
            this._items.Add(item);
            this._base.Add(item.localPosition);
            this._scales.Add(scale);
            this._delays.Add(delay);
            this._renderers.Add(renderer);
            this._colors.Add(color);
            // Zero scale hides the item until its delay has passed.
            item.localScale = Vector3.zero;
        }

        private void Update()
        {
            float t = Time.time - this._start;
            bool alive = false;
            for (int i = 0; i < this._items.Count; i++)
            {
                Transform item = this._items[i];
                if (item == null) { continue; }
                float lt = t - this._delays[i];
                // An item still waiting for its delay keeps the owner alive.
                if (lt < 0f) { alive = true; continue; }
                float s = 1f;
                float sink = 0f;
                float fade = 1f;
                if (lt < this._up)
                {
                    // Rise phase: ease-out from 0.3 to 1.1 scale while coming up from _sink below
                    // the base; with rise 0.15 and sink 0.3, at 0.075 s e is 0.75, s 0.9 and the
                    // offset −0.075.
                    float e = lt / this._up;
                    e = 1f - (1f - e) * (1f - e);
                    s = Mathf.Lerp(0.3f, 1.1f, e);
                    sink = -this._sink * (1f - e);
                }
                else if (lt < this._up + this._hold)
                {
                    // Hold phase: the 10% overshoot settles linearly from 1.1 back to 1.0.
                    s = 1f + 0.1f * (1f - ((lt - this._up) / Mathf.Max(0.01f, this._hold)));
                }
                else
                {
                    // Shrink phase progress, from 0 to 1 over _down.
                    float e = (lt - this._up - this._hold) / this._down;
                    if (e >= 1f)
                    {
                        // Finished items are deactivated and left in the lists; they are not
                        // counted alive, so they stop holding the owner open.
                        item.gameObject.SetActive(false);
                        continue;
                    }
                    // Shrink and sink while fading out.
                    s = 1f - 0.35f * e;
                    // Over the shrink the item loses 35% of its scale and drops by _sink while
                    // fading.
                    sink = -this._sink * e;
                    fade = 1f - e;
                }
                alive = true;
                item.localPosition = this._base[i] + Vector3.up * sink;
                item.localScale = Vector3.one * this._scales[i] * s;
                // Tint is only applied once fading starts, so items keep their material colour
                // through rise and hold.
                if (this._renderers[i] != null && fade < 1f)
                {
                    LNE_RaceVfxKit.Tint(this._renderers[i], this._colors[i], fade);
                }
            }
            // Once no item is waiting or visible the owner is destroyed; with no items added this
            // happens on the first Update.
            if (!alive) { UnityEngine.Object.Destroy(this.gameObject); }
        }
    }

    // Ice armor: small crystals attached to bones, each aimed outward from
    // the limb. LateUpdate follows the bones so the crystals ride the
    // animated body. Crystals can be held hidden until Reveal (or until the
    // hold times out), then grow in one after another and flicker in place.
    internal sealed class LNE_VfxIceArmor : MonoBehaviour
    {
        /// <summary>
        /// Parallel lists: each crystal's bone, transform, bone-relative pose, size and renderer
        /// share one index.
        /// </summary>
        private readonly List<Transform> _bones = new List<Transform>();
        private readonly List<Transform> _items = new List<Transform>();
        private readonly List<Vector3> _localPos = new List<Vector3>();
        private readonly List<Quaternion> _localRot = new List<Quaternion>();
        private readonly List<float> _sizes = new List<float>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        internal GameObject Aura;
        /// <summary>
        /// Time crystals begin growing; float.MaxValue means held hidden.
        /// </summary>
        private float _revealAt;
        /// <summary>
        /// Time a hold auto-reveals; −1 means no timeout is pending.
        /// </summary>
        private float _holdTimeout = -1f;

        /// <summary>
        /// Stamped in Awake so that, without Hold, crystals grow in from creation.
        /// </summary>
        private void Awake() { this._revealAt = Time.time; }

        internal void Hold(float maxSeconds)
        {
            // With _revealAt at MaxValue, elapsed in LateUpdate is negative and every crystal is
            // drawn at zero scale.
            this._revealAt = float.MaxValue;
            // The timeout is at least 0.1 s, so the crystals cannot stay hidden forever after
            // Hold.
            this._holdTimeout = Time.time + Mathf.Max(0.1f, maxSeconds);
            if (this.Aura != null) { this.Aura.SetActive(false); }
        }

        internal void Reveal()
        {
            // Unity's overloaded null check makes a call on a destroyed component return; a second
            // call after reveal returns too, so the reveal time is never pushed back.
            if (this == null || this._revealAt < float.MaxValue) { return; }
            this._revealAt = Time.time;
            this._holdTimeout = -1f;
            if (this.Aura != null) { this.Aura.SetActive(true); }
        }

        internal void Add(Transform root, Material material, Transform bone, Vector3 worldPos, Vector3 outward, float length)
        {
            // A missing bone or an outward vector shorter than 0.01 yields no crystal.
            if (bone == null || outward.sqrMagnitude < 0.0001f) { return; }
            // Turns the crystal's +Y along the outward direction, then gives it a random twist
            // about its own long axis so neighbouring crystals differ.
            Quaternion aim = Quaternion.FromToRotation(Vector3.up, outward.normalized) * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up);
            MeshRenderer crystal = LNE_RaceVfxKit.NewCrystal("IceCrystal", root, material, LNE_RaceVfxKit.IceBody, 0f, null);
            // The crystal's pose is stored in the bone's frame as it is at Add time, so later bone
            // motion carries the crystal along.
            Quaternion inverse = Quaternion.Inverse(bone.rotation);
            this._bones.Add(bone);
            this._items.Add(crystal.transform);
            this._localPos.Add(inverse * (worldPos - bone.position));
            this._localRot.Add(inverse * aim);
            // Size varies by ±15% around the requested length.
            this._sizes.Add(length * UnityEngine.Random.Range(0.85f, 1.15f));
            this._renderers.Add(crystal);
        }

        private void LateUpdate()
        {
            // The hold timeout reveals the crystals when Reveal has not been called in time.
            if (this._revealAt == float.MaxValue
                && this._holdTimeout > 0f
                && Time.time >= this._holdTimeout)
            {
                this.Reveal();
            }
            float elapsed = Time.time - this._revealAt;
            for (int i = 0; i < this._items.Count; i++)
            {
                Transform item = this._items[i];
                if (item == null) { continue; }
                Transform bone = this._bones[i];
                // A crystal whose bone is gone is hidden rather than left floating.
                if (bone == null) { item.gameObject.SetActive(false); continue; }
                // The bone-relative position and rotation from Add are mapped back to world space
                // each frame.
                item.SetPositionAndRotation(bone.position + bone.rotation * this._localPos[i], bone.rotation * this._localRot[i]);
                // Each crystal starts 0.035 s after the previous one and grows over 0.3 s; crystal
                // 4 at elapsed 0.29 gets g = (0.29 − 0.14)/0.3 = 0.5, which eases to 0.875.
                float g = elapsed < 0f ? 0f : Mathf.Clamp01((elapsed - i * 0.035f) / 0.3f);
                float eased = 1f - (1f - g) * (1f - g) * (1f - g);
                item.localScale = Vector3.one * this._sizes[i] * eased;
                // Only the positive half of the sine adds glow, so intensity sits at 0.9 half the
                // time and peaks at 1.15.
                float flicker = 0.9f + 0.25f * Mathf.Max(0f, Mathf.Sin(Time.time * 2.4f + i * 1.7f));
                LNE_RaceVfxKit.Tint(this._renderers[i], LNE_RaceVfxKit.IceBody, flicker);
            }
        }
    }

    // Casting gesture: the spark sits in the left palm while held; a quick
    // downward hand motion (or the time limit) releases it, it drops to the
    // ground in front of the caster, then the spell lands.
    internal sealed class LNE_VfxCastGesture : MonoBehaviour
    {
        private System.Action<GameObject, float> _paint;
        private System.Action<Vector3> _land;
        private Transform _character;
        private Transform _hand;
        private Transform _palm;
        private GameObject _spark;
        private float _start;
        private float _min;
        private float _max;
        /// <summary>
        /// Smoothed vertical speed of the palm, in units per second; negative means moving down.
        /// </summary>
        private float _vy;
        private Vector3 _lastHand;
        private Vector3 _pos;
        private Vector3 _vel;
        private Vector3 _target;
        private bool _released;
        private bool _landed;
        private bool _hasLast;

        internal event Action Landed;

        /// <summary>
        /// True until the gesture lands, is finished or is destroyed.
        /// </summary>
        internal bool Pending => !this._landed;

        internal float MaxSeconds => this._max;

        internal static LNE_VfxCastGesture Active(Transform character)
        {
            if (character == null) { return null; }
            // Returns the first gesture still pending anywhere under the character, the character
            // itself included.
            LNE_VfxCastGesture[] all = character.GetComponentsInChildren<LNE_VfxCastGesture>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].Pending) { return all[i]; }
            }
            return null;
        }

        // Any older gesture is finished first (spammed casts must not
        // stack). spark may be null: the spark is then an invisible point.
        internal static LNE_VfxCastGesture Begin(Transform character, GameObject spark, float minRelease, float maxRelease, Action<GameObject, float> paint, Action<Vector3> land)
        {
            if (character == null)
            {
                if (spark != null) { UnityEngine.Object.Destroy(spark); }
                return null;
            }
            LNE_VfxCastGesture[] all = character.GetComponentsInChildren<LNE_VfxCastGesture>();
            // Finish fires Landed and destroys each older gesture without running its land
            // callback; already landed ones ignore the call.
            for (int i = 0; i < all.Length; i++) { all[i].Finish(); }
            GameObject go = new GameObject("LNE_CastGesture");
            // Parented to the character, so destroying the character destroys the gesture and its
            // OnDestroy still notifies.
            go.transform.SetParent(character, false);
            LNE_VfxCastGesture gesture = go.AddComponent<LNE_VfxCastGesture>();
            gesture._character = character;
            gesture._spark = spark;
            gesture._paint = paint;
            gesture._land = land;
            gesture._hand = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.LeftHand, new[] { "LeftHand" });
            gesture._palm = LNE_RaceVfxKit.FindBone(character, HumanBodyBones.LeftMiddleProximal, new[] { "LeftHandMiddle1" });
            gesture._start = Time.time;
            // Release window: the earliest release is at least 0.05 s, and the latest is at least
            // 0.05 s after it.
            gesture._min = Mathf.Max(0.05f, minRelease);
            gesture._max = Mathf.Max(gesture._min + 0.05f, maxRelease);
            if (spark != null)
            {
                // Reparenting keeps the spark's world position and ties its lifetime to the
                // gesture object.
                spark.transform.SetParent(go.transform, true);
                spark.transform.position = gesture.Palm();
            }
            // paint gets progress 0 here and may get a null spark.
            paint?.Invoke(spark, 0f);
            return gesture;
        }

        private Vector3 Palm()
        {
            // Without a hand bone the palm is placed 1.3 up and 0.4 forward of the character root.
            if (this._hand == null) { return this._character.position + Vector3.up * 1.3f + this._character.forward * 0.4f; }
            // 60% of the way from the wrist toward the middle finger base, roughly the centre of
            // the palm.
            return this._palm != null ? Vector3.Lerp(this._hand.position, this._palm.position, 0.6f) : this._hand.position;
        }

        private void Update()
        {
            if (this._landed || this._character == null)
            {
                if (!this._landed) { this.Finish(); }
                return;
            }
            float t = Time.time - this._start;
            if (!this._released)
            {
                Vector3 hand = this.Palm();
                if (this._hasLast && Time.deltaTime > 0f)
                {
                    // Skipped on the first sample and when no time has passed, to avoid dividing
                    // by zero; the 0.35 lerp smooths out single-frame jitter.
                    this._vy = Mathf.Lerp(this._vy, (hand.y - this._lastHand.y) / Time.deltaTime, 0.35f);
                }
                this._lastHand = hand;
                this._hasLast = true;
                if (this._spark != null) { this._spark.transform.position = hand + this._character.forward * 0.03f; }
                this._paint?.Invoke(this._spark, Mathf.Clamp01(t / this._max));
                // Release when past the minimum and the palm is moving down faster than 0.9 units
                // per second, or forced at the maximum; with min 0.3, a flick at 0.5 s with vy −2
                // releases.
                if ((t >= this._min && this._vy < -0.9f) || t >= this._max)
                {
                    this._released = true;
                    this._pos = hand;
                    // Initial fall speed is half the downward palm speed plus 1.5: vy −2 gives
                    // −2.5, and upward hand motion adds nothing.
                    this._vel = new Vector3(0f, Mathf.Min(0f, this._vy) * 0.5f - 1.5f, 0f);
                    // The landing point is the ground under a spot 0.35 ahead of the character
                    // root.
                    this._target = LNE_RaceVfxKit.GroundPoint(this._character.position + this._character.forward * 0.35f);
                }
                return;
            }
            // Dropped: fall while drifting toward the cast point.
            this._vel += Vector3.down * 22f * Time.deltaTime;
            Vector3 toTarget = new Vector3(this._target.x - this._pos.x, 0f, this._target.z - this._pos.z);
            // The horizontal pull is six times the remaining offset per second, so the spark
            // closes in on the target smoothly whatever its fall speed.
            this._pos += (this._vel + toTarget * 6f) * Time.deltaTime;
            if (this._spark != null) { this._spark.transform.position = this._pos; }
            this._paint?.Invoke(this._spark, 1f); // full progress while the spark falls
            // Lands within 0.05 above the ground point, or 1.2 s after the maximum so a missed
            // ground height cannot keep it falling.
            if (this._pos.y <= this._target.y + 0.05f || t > this._max + 1.2f) { this.DoLand(); }
        }

        /// <summary>
        /// Landing path: runs the land callback with the ground point, then notifies and cleans up.
        /// </summary>
        private void DoLand()
        {
            if (this._landed) { return; }
            this._landed = true;
            // Exceptions from the land callback are swallowed so notification and cleanup still
            // run.
            try { this._land?.Invoke(this._target); } catch { }
            this.Notify();
            if (this._spark != null) { UnityEngine.Object.Destroy(this._spark); }
            UnityEngine.Object.Destroy(this.gameObject);
        }

        /// <summary>
        /// Cancel path: same cleanup as DoLand but the land callback is not run.
        /// </summary>
        internal void Finish()
        {
            if (this._landed) { return; }
            this._landed = true;
            this.Notify();
            if (this._spark != null) { UnityEngine.Object.Destroy(this._spark); }
            UnityEngine.Object.Destroy(this.gameObject);
        }

        private void Notify()
        {
            // Invoked exactly once, so ordered cast phases can chain on it.
            Action landed = this.Landed;
            // Clearing before invoking means any later Notify, such as from OnDestroy, finds no
            // subscribers, and handler exceptions are swallowed.
            this.Landed = null;
            try { landed?.Invoke(); } catch { }
        }

        /// <summary>
        /// Covers destruction from outside, such as the parent being removed: Landed still fires
        /// once and the spark goes with it.
        /// </summary>
        private void OnDestroy()
        {
            if (this._landed) { return; }
            this._landed = true;
            this.Notify();
            if (this._spark != null) { UnityEngine.Object.Destroy(this._spark); }
        }
    }

    // Two glowing eye dots at head height, recomputed every late frame so
    // they follow the animation.
    internal sealed class LNE_VfxEyes : MonoBehaviour
    {
        private Transform _head;
        private Transform _character;
        private Transform _left;
        private Transform _right;

        internal void Setup(Transform head, Transform character, Color color)
        {
            this._head = head;
            this._character = character;
            this._left = this.Eye("EyeL", color);
            this._right = this.Eye("EyeR", color);
            // Placing the eyes at once keeps them from showing at the parent origin on the first
            // frame.
            this.LateUpdate();
        }

        private Transform Eye(string name, Color color)
        {
            GameObject eye = new GameObject(name);
            eye.transform.SetParent(this.transform, false);
            // Core glow in local space, brightened by 0.3 in red and blue with green forced to
            // full.
            LNE_RaceVfxKit.Emitter(eye.transform, "Glow", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Glow(), Additive = true,
                A = new Color(Mathf.Min(1f, color.r + 0.3f), 1f, Mathf.Min(1f, color.b + 0.3f), 0.95f),
                B = new Color(color.r, color.g, color.b, 0.85f),
                LifeMin = 0.12f, LifeMax = 0.18f, SizeMin = 0.075f, SizeMax = 0.095f,
                Rate = 30f, Radius = 0.002f, Max = 8, World = false, FadeIn = 0.3f
            });
            // Softer trail behind the core, with red and blue scaled to 60%.
            LNE_RaceVfxKit.Emitter(eye.transform, "Trail", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Glow(), Additive = true,
                A = new Color(color.r, color.g, color.b, 0.6f),
                B = new Color(color.r * 0.6f, color.g, color.b * 0.6f, 0.4f),
                LifeMin = 0.2f, LifeMax = 0.35f, SizeMin = 0.035f, SizeMax = 0.05f,
                Rate = 25f, Radius = 0.002f, Max = 12, Grow = 0.3f, FadeIn = 0.05f
            });
            return eye.transform;
        }

        private void LateUpdate()
        {
            if (this._head == null || this._character == null || this._left == null || this._right == null) { return; }
            // Eye centre sits 0.085 above and 0.12 in front of the head along the character's
            // axes; the eyes are 0.072 apart.
            Vector3 center = this._head.position + this._character.up * 0.085f + this._character.forward * 0.12f;
            this._left.position = center - this._character.right * 0.036f;
            this._right.position = center + this._character.right * 0.036f;
        }
    }

    // Icy ground effect: a frost patch every ~0.16s, placed ahead of the
    // caster's facing and snapped to the actual ground. Follows the heading.
    internal sealed class LNE_VfxFrostTrail : MonoBehaviour
    {
        internal float Reach = 6f;
        internal float HalfAngle = 20f;
        private float _next;

        private void Update()
        {
            // Throttled to one patch per 0.16 s; _next starts at 0, so the first Update places
            // one.
            if (Time.time < this._next) { return; }
            this._next = Time.time + 0.16f;
            Vector3 heading = this.transform.forward;
            heading.y = 0f;
            // A heading pointing straight up or down has no usable flat direction, so this tick is
            // skipped.
            if (heading.sqrMagnitude < 0.01f) { return; }
            heading.Normalize();
            // Distance falls between 30% and 95% of Reach: 1.8 to 5.7 for the default 6.
            float dist = UnityEngine.Random.Range(this.Reach * 0.3f, this.Reach * 0.95f);
            // Spread is 80% of HalfAngle either side of the heading: ±16° for the default 20.
            Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-this.HalfAngle, this.HalfAngle) * 0.8f, Vector3.up) * heading;
            Vector3 aim = this.transform.position + dir * dist;
            Vector3 ground = LNE_RaceVfxKit.GroundPoint(aim);
            // A ground point more than 4 units above or below the aim point is ignored, such as
            // over a drop.
            if (Mathf.Abs(ground.y - aim.y) > 4f) { return; }
            // The second argument is randomised between 0.8 and 1.3 for each patch.
            LNE_RaceVfxKit.GroundFrost(ground, UnityEngine.Random.Range(0.8f, 1.3f));
        }
    }

    // Simple rigid follower: copies a target's position each late frame
    // and destroys itself once the target is gone.
    internal sealed class LNE_VfxFollow : MonoBehaviour
    {
        internal Transform Target;
        internal Vector3 Offset;

        private void LateUpdate()
        {
            if (this.Target == null)
            {
                UnityEngine.Object.Destroy(this.gameObject);
                return;
            }
            // Only position is copied, with Offset in world space; rotation is left as it is.
            this.transform.position = this.Target.position + this.Offset;
        }
    }

    // Living fire on the body: flame children that follow skeleton bones
    // (in LateUpdate) plus two eye flames. The effect object itself is
    // never moved.
    internal sealed class LNE_VfxBodyFlames : MonoBehaviour
    {
        /// <summary>
        /// Read when AddPoint and AddEyes build their emitters, so it must be set before those
        /// calls.
        /// </summary>
        internal Color Hot = Color.red;
        private readonly List<Transform> _bones = new List<Transform>();
        private readonly List<Transform> _points = new List<Transform>();
        private readonly List<Vector3> _offsets = new List<Vector3>();
        private readonly List<ParticleSystem> _flames = new List<ParticleSystem>();
        private readonly List<float> _rates = new List<float>();
        private Transform _head;
        private Transform _character;
        private Transform _eyeL;
        private Transform _eyeR;

        internal void AddPoint(Transform bone, Vector3 offset, float size, float rate, bool sparks)
        {
            if (bone == null) { return; }
            GameObject point = new GameObject("Flame_" + bone.name);
            // Points live under this object, which itself is never moved; only the children follow
            // bones.
            point.transform.SetParent(this.transform, false);
            point.transform.position = bone.position + offset;
            this._bones.Add(bone);
            this._points.Add(point.transform);
            // Offsets are world-space and not rotated with the bone, so a flame keeps the same
            // world direction from its bone.
            this._offsets.Add(offset);
            ParticleSystem[] flames = LNE_RaceVfxKit.FlamePoint(point.transform, this.Hot, size, sparks);
            for (int i = 0; i < flames.Length; i++)
            {
                this._flames.Add(flames[i]);
                // Each flame system stores its point's base rate; these two lists are indexed by
                // flame system, not by point.
                this._rates.Add(rate);
            }
        }

        internal void AddEyes(Transform head, Transform character)
        {
            if (head == null || character == null) { return; }
            this._head = head;
            this._character = character;
            this._eyeL = this.Eye("EyeL");
            this._eyeR = this.Eye("EyeR");
        }

        private Transform Eye(string name)
        {
            GameObject eye = new GameObject(name);
            eye.transform.SetParent(this.transform, false);
            LNE_RaceVfxKit.Emitter(eye.transform, "Glow", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Glow(), Additive = true,
                A = new Color(1f, Mathf.Min(1f, this.Hot.g + 0.25f), this.Hot.b, 0.95f),
                B = new Color(1f, this.Hot.g, this.Hot.b, 0.8f),
                LifeMin = 0.12f, LifeMax = 0.18f, SizeMin = 0.07f, SizeMax = 0.09f,
                Rate = 30f, Radius = 0.002f, Max = 8, World = false, FadeIn = 0.3f
            });
            LNE_RaceVfxKit.Emitter(eye.transform, "Trail", new LNE_RaceVfxKit.Spec
            {
                Texture = LNE_RaceVfxKit.Glow(), Additive = true,
                A = new Color(this.Hot.r, this.Hot.g, this.Hot.b, 0.55f),
                B = new Color(this.Hot.r, this.Hot.g * 0.5f, this.Hot.b, 0.4f),
                LifeMin = 0.2f, LifeMax = 0.35f, SizeMin = 0.035f, SizeMax = 0.05f,
                Rate = 25f, Radius = 0.002f, Max = 12, Grow = 0.3f, FadeIn = 0.05f
            });
            return eye.transform;
        }

        internal void SetLevel(int level)
        {
            // Level is clamped to 1..4 and maps to a multiplier of 0.7 to 2.2; level 2 gives t 1/3
            // and 1.2. Base rates are kept, so repeated calls do not compound.
            float t = (Mathf.Clamp(level, 1, 4) - 1) / 3f;
            for (int i = 0; i < this._flames.Count; i++)
            {
                LNE_RaceVfxKit.SetRate(this._flames[i], this._rates[i] * Mathf.Lerp(0.7f, 2.2f, t));
            }
        }

        private void LateUpdate()
        {
            for (int i = 0; i < this._points.Count; i++)
            {
                if (this._points[i] != null && this._bones[i] != null)
                {
                    // Points without a live bone are left where they last were.
                    this._points[i].position = this._bones[i].position + this._offsets[i];
                }
            }
            if (this._head != null && this._character != null && this._eyeL != null && this._eyeR != null)
            {
                // Same eye layout as LNE_VfxEyes: 0.085 up, 0.12 forward and 0.036 to each side.
                Vector3 center = this._head.position + this._character.up * 0.085f + this._character.forward * 0.12f;
                this._eyeL.position = center - this._character.right * 0.036f;
                this._eyeR.position = center + this._character.right * 0.036f;
            }
        }
    }

    // Roar shockwave: expanding rings travelling forward from the caster.
    internal sealed class LNE_VfxRoarWave : MonoBehaviour
    {
        private Color _color;
        private int _count;
        private float _reach;
        private float _size;
        private float _start;

        private readonly List<MeshRenderer> _rings = new List<MeshRenderer>();

        private const float Gap = 0.1f;
        private const float Life = 0.55f;

        internal void Setup(Color color, int power)
        {
            this._color = color;
            // Power sets the wave: power 2 gives 4 rings, 4.0 reach and 3.2 final scale.
            this._count = 2 + power;
            this._reach = 2.8f + 0.6f * power;
            this._size = 2.2f + 0.5f * power;
            // Stamped at creation, not first Update: the first frame would
            // render ring 0 already a quarter-grown.
            this._start = Time.time;
            for (int i = 0; i < this._count; i++)
            {
                MeshRenderer ring = LNE_RaceVfxKit.NewQuad("RoarRing" + i, this.transform, LNE_RaceVfxKit.Ring(), true, 0.3f, false);
                ring.enabled = false;  // stamped hidden: no whole-wave frame before the first Update
                this._rings.Add(ring);
            }
        }

        private void Update()
        {
            float t = Time.time - this._start;
            for (int i = 0; i < this._rings.Count; i++)
            {
                MeshRenderer ring = this._rings[i];
                if (ring == null) { continue; }
                // Ring i starts i × 0.1 s after the wave and lives 0.55 s; outside that window it
                // is hidden.
                float rt = (t - i * Gap) / Life;
                if (rt < 0f || rt > 1f) { ring.enabled = false; continue; }
                ring.enabled = true;
                float eased = 1f - (1f - rt) * (1f - rt);
                // Rings travel along local +Z from 0.1 out to 0.1 + reach with ease-out, so they
                // decelerate.
                ring.transform.localPosition = new Vector3(0f, 0f, Gap + this._reach * eased);
                // Each ring spins 90° per second, offset 40° per ring.
                ring.transform.localRotation = Quaternion.Euler(0f, 0f, t * 90f + i * 40f);
                ring.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, this._size, eased);
                // Tint starts at 1.5 and fades linearly to 0 over each ring's life.
                LNE_RaceVfxKit.Tint(ring, this._color, 1.5f * (1f - rt));
            }
            // The object is removed 0.3 s after the last ring ends: for power 2 that is 3 × 0.1 +
            // 0.55 + 0.3 = 1.15 s.
            if (t > (this._count - 1) * Gap + Life + 0.3f) { UnityEngine.Object.Destroy(this.gameObject); }
        }
    }
}
