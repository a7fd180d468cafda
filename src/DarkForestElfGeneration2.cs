/*
 * Runs the visual and sound effects of a dark elf spell. A relay component on each player
 * registers one string RPC on the player's network view. When the view's owner sends a payload, it
 * goes to everybody, and each receiver hands it to LNE_DarkForestElfSystem.Receive. The other
 * components are effects that stand alone: a static Create builds each one, stores its timing, and
 * animates it against Time.time in Update or LateUpdate until a timed Destroy or SoftRelease
 * removes it. Sounds come from the mod's asset bundle, with a cache of loaded clips and a set of
 * names that failed to load.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo
{
    /// <summary>
    /// Sits next to a Player component. Registration is retried every frame because the player's
    /// network view may not be valid yet at Awake. _registered remembers which view already holds
    /// the handler, so each view object gets it once.
    /// </summary>
    internal sealed class LNE_DarkElfRelay : MonoBehaviour
    {
        private Player _player;
        private ZNetView _registered;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void Update()
        {
            TryRegister();
        }

        private void TryRegister()
        {
            ZNetView nview = _player != null ? _player.m_nview : null;
            // A different view object than the one remembered causes registration again.
            if (nview == null || !nview.IsValid() || _registered == nview) return;

            try
            {
                nview.Register<string>("LNE_DarkElf_Fx_V1", RPC_Fx);
            }
            catch
            {
            }

            // This is set even when Register threw, so a view whose registration failed is not
            // tried again.
            _registered = nview;
        }

        internal void Send(string payload)
        {
            // Registering first means the sender's own view also has a handler before it
            // broadcasts.
            TryRegister();

            ZNetView nview = _player != null ? _player.m_nview : null;
            // Only the owner of the view broadcasts. On every other client, Send returns without
            // doing anything.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            try
            {
                nview.InvokeRPC(ZNetView.Everybody, "LNE_DarkElf_Fx_V1", payload);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The sender id is ignored. Exceptions from Receive are logged with their message only, so
        /// a bad payload ends here.
        /// </summary>
        private void RPC_Fx(long sender, string payload)
        {
            try
            {
                LNE_DarkForestElfSystem.Receive(_player, payload);
            }
            catch (System.Exception exception)
            {
                UnityEngine.Debug.LogWarning("[LNE DarkElf] RPC: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// The owl has three phases, chosen by its age. It flies in over Arrive seconds, circles the
    /// point for _watch seconds, then drifts up and sideways while SoftRelease removes it over
    /// Leave seconds.
    /// </summary>
    internal sealed class LNE_DarkElfOwl : MonoBehaviour
    {
        private const float Height = 11f;   // metros por encima del punto
        private const float Orbit = 6f;     // radio alrededor del punto
        private const float Arrive = 1.4f;  // segundos para llegar
        private const float Leave = 1.6f;   // segundos para irse

        private Vector3 _from;
        private Vector3 _center;
        private float _start;
        private float _watch;
        private float _angle;
        private Transform _left;
        private Transform _right;
        private bool _leaving;

        /// <summary>
        /// A null caster means no owl. The flight starts 2.2 m above the caster and 0.4 m to its
        /// right. The circle is centred Height metres above the point.
        /// </summary>
        internal static void Create(Transform caster, Vector3 point, float seconds)
        {
            if (caster == null) return;

            GameObject root = new GameObject("LNE_DarkElfOwl");
            LNE_DarkElfOwl owl = root.AddComponent<LNE_DarkElfOwl>();

            owl._from = caster.position + Vector3.up * 2.2f + caster.right * 0.4f;
            owl._center = point + Vector3.up * Height;
            owl._start = Time.time;
            // The circling lasts at least one second: seconds = 0.3 gives _watch = 1. OwlWatch
            // still receives the raw seconds.
            owl._watch = Mathf.Max(1f, seconds);
            owl._angle = Random.Range(0f, 360f);
            root.transform.position = owl._from;

            try
            {
                // If OwlBody throws, the owl still flies, and the wing fields may stay null, which
                // Update checks.
                LNE_DarkElfVfx.OwlBody(root.transform, out owl._left, out owl._right);

                // Su mirada también la sigue, en tierra
                LNE_DarkElfVfx.OwlWatch(point, seconds);
            }
            catch (System.Exception exception)
            {
                UnityEngine.Debug.LogWarning("[LNE DarkElf] Búho: " + exception.Message);
            }
        }

        private Vector3 OrbitPoint(float angle)
        {
            // The angle is in degrees and the circle is horizontal. For example, angle 90 gives
            // _center + (0, 0, 6).
            return _center + new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), 0f, Mathf.Sin(angle * Mathf.Deg2Rad)) * Orbit;
        }

        private void Update()
        {
            float age = Time.time - _start;

            // Aletea mientras vuela; sereno cuando se queda
            float flap = 0.5f + 0.5f * Mathf.Sin(Time.time * (age < Arrive ? 11f : 7f));

            // Wing height swings between 0.25 × 0.55 = 0.1375 and 0.55 as flap goes from 0 to 1.
            if (_left != null) _left.localScale = new Vector3(0.75f, Mathf.Lerp(0.25f, 1f, flap) * 0.55f, 1f);
            if (_right != null) _right.localScale = new Vector3(0.75f, Mathf.Lerp(0.25f, 1f, flap) * 0.55f, 1f);

            if (age < Arrive)
            {
                // k runs from 0 to 1. t = 1 − (1 − k)² eases out, so k = 0.5 gives t = 0.75.
                float k = age / Arrive;
                float t = 1f - (1f - k) * (1f - k);
                // The end point is the first point of the circle, so orbiting starts where the
                // flight ends, apart from the small bob.
                Vector3 end = OrbitPoint(_angle);
                // This is a quadratic Bézier whose control point is the midpoint raised 4 m,
                // giving an arc that bulges upward.
                Vector3 arc = Vector3.Lerp(_from, end, 0.5f) + Vector3.up * 4f;
                transform.position = Vector3.Lerp(Vector3.Lerp(_from, arc, t), Vector3.Lerp(arc, end, t), t);
            }
            else if (age < Arrive + _watch)
            {
                // At 48 degrees per second, one full circle takes 7.5 s.
                _angle += 48f * Time.deltaTime;
                transform.position = OrbitPoint(_angle) + Vector3.up * Mathf.Sin(Time.time * 1.3f) * 0.4f;
            }
            else
            {
                // The flag makes SoftRelease run once, while the drift continues every frame.
                if (!_leaving)
                {
                    _leaving = true;
                    LNE_GlyphVfx.SoftRelease(gameObject, Leave);
                }

                // The owl rises 5 m/s and moves 2 m/s along its own right axis.
                transform.position += (Vector3.up * 5f + transform.right * 2f) * Time.deltaTime;
            }
        }
    }

    /// <summary>
    /// One star is spawned per Interval tick, starting 0.2 s after creation and stopping once _next
    /// reaches _until. The object is destroyed 2.5 s after the rain ends.
    /// </summary>
    internal sealed class LNE_DarkElfStarfall : MonoBehaviour
    {
        internal const float Interval = 0.15f;
        internal const float FallTime = 0.35f;

        private System.Random _random;
        private Vector3 _center;
        private float _radius;
        private float _until;
        private float _next;

        internal static Vector3 NextPoint(System.Random random, Vector3 center, float radius)
        {
            // Distribución uniforme sobre el disco
            double angle = random.NextDouble() * System.Math.PI * 2d;
            // Taking the square root of a uniform value spreads points evenly by area; without it
            // they would bunch near the centre. For example, NextDouble 0.25 gives a distance of
            // 0.5 × radius.
            double distance = System.Math.Sqrt(random.NextDouble()) * radius;

            Vector3 point = center + new Vector3((float)(System.Math.Cos(angle) * distance), 0f, (float)(System.Math.Sin(angle) * distance));

            // The ground is sampled starting 2 m above the disc point.
            return LNE_RaceVfxKit.GroundPoint(point + Vector3.up * 2f);
        }

        internal static void Create(Vector3 center, float radius, float seconds, int seed, bool unused)
        {
            GameObject root = new GameObject("LNE_DarkElfStarfall");
            root.transform.position = center;

            LNE_DarkElfStarfall fall = root.AddComponent<LNE_DarkElfStarfall>();
            // The seed fixes the sequence of points, so the same seed gives the same stars in the
            // same order.
            fall._random = new System.Random(seed);
            fall._center = center;
            fall._radius = radius;
            fall._until = Time.time + seconds;
            fall._next = Time.time + 0.2f;

            try
            {
                LNE_DarkElfVfx.StarfallArea(root.transform, radius, seconds);
            }
            catch (System.Exception exception)
            {
                UnityEngine.Debug.LogWarning("[LNE DarkElf] Lluvia: " + exception.Message);
            }

            Destroy(root, seconds + 2.5f);
        }

        private void Update()
        {
            // Overdue ticks are caught up. With Interval 0.15, a 0.4 s frame spawns two or three
            // stars instead of skipping them.
            while (Time.time >= _next && _next < _until)
            {
                _next += Interval;

                Vector3 point = NextPoint(_random, _center, _radius);

                try
                {
                    LNE_DarkElfVfx.Star(point);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// From and To must be set before Start runs, which is before its first frame.
    /// </summary>
    internal sealed class LNE_DarkElfFallingStar : MonoBehaviour
    {
        internal Vector3 From;
        internal Vector3 To;

        private float _start;
        private bool _done;

        private void Start()
        {
            _start = Time.time;
            transform.position = From;
        }

        private void Update()
        {
            if (_done) return;

            // This is normalised fall time.
            float t = Mathf.Clamp01((Time.time - _start) / LNE_DarkElfStarfall.FallTime);

            // Cae cada vez más deprisa
            transform.position = Vector3.Lerp(From, To, t * t);

            if (t >= 1f)
            {
                // _done stops a second impact while SoftRelease fades the object.
                _done = true;

                try
                {
                    LNE_DarkElfVfx.StarImpact(To);
                }
                catch
                {
                }

                LNE_GlyphVfx.SoftRelease(gameObject, 0.4f);
            }
        }
    }

    /// <summary>
    /// Six spiral vines are drawn with line renderers around a target and follow it in LateUpdate.
    /// Each vine reveals its points from the base up over FallTime, then removes them over 0.45 s
    /// after _seconds.
    /// </summary>
    internal sealed class LNE_DarkElfRoots : MonoBehaviour
    {
        private const int Vines = 6;
        private const int Points = 14;

        private Transform _target;
        private float _start;
        private float _seconds;
        private float _height;

        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private readonly List<Vector3[]> _paths = new List<Vector3[]>();

        /// <summary>
        /// target is used immediately, so it must not be null.
        /// </summary>
        internal static void Create(Transform target, float seconds, float height, Material material)
        {
            GameObject root = new GameObject("LNE_DarkElfRoots");
            root.transform.position = target.position;

            LNE_DarkElfRoots component = root.AddComponent<LNE_DarkElfRoots>();
            component._target = target;
            component._start = Time.time;
            component._seconds = Mathf.Max(0.2f, seconds);
            // For example, height 2 gives 1.1, and height 5 is capped at 2.2.
            component._height = Mathf.Clamp(height * 0.55f, 0.6f, 2.2f);

            for (int vine = 0; vine < Vines; vine++)
            {
                GameObject line = new GameObject("Vine");
                line.transform.SetParent(root.transform, false);

                LineRenderer renderer = line.AddComponent<LineRenderer>();
                // Local-space points let the whole set move with the root, which tracks the
                // target.
                renderer.useWorldSpace = false;
                renderer.sharedMaterial = material;
                renderer.textureMode = LineTextureMode.Stretch;
                renderer.numCapVertices = 2;
                renderer.numCornerVertices = 2;
                renderer.widthCurve = new AnimationCurve(new Keyframe(0f, 0.11f), new Keyframe(1f, 0.02f));
                renderer.startColor = new Color(0.32f, 0.24f, 0.14f, 1f);
                renderer.endColor = new Color(0.34f, 0.7f, 0.26f, 1f);     // Punta verde musgo
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                LNE_RaceVfxKit.Tint(renderer, Color.white, 2f);

                // Vine base angles are 60 degrees apart with ±15 of jitter. The sign of turns
                // makes alternate vines spiral in opposite directions.
                float angle = vine * (360f / Vines) + Random.Range(-15f, 15f);
                float reach = 0.5f + Random.Range(-0.08f, 0.1f);
                float turns = Random.Range(0.7f, 1.1f) * (vine % 2 == 0 ? 1f : -1f);

                // Cada zarcillo se va cerrando hacia la punta
                Vector3[] path = new Vector3[Points];
                for (int i = 0; i < Points; i++)
                {
                    // d goes from 0 to 1 over the 14 points. The radius shrinks from 1.25 × reach
                    // to 0.55 × reach, about 0.625 to 0.275 when reach is 0.5. The height climbs
                    // to between 80% and 100% of _height.
                    float d = i / (float)(Points - 1);
                    float a = (angle + turns * 360f * d) * Mathf.Deg2Rad;
                    float radius = Mathf.Lerp(reach * 1.25f, reach * 0.55f, d);

                    path[i] = new Vector3(Mathf.Cos(a) * radius, d * component._height * Random.Range(0.8f, 1f), Mathf.Sin(a) * radius);
                }

                // Vines start empty, and LateUpdate reveals them.
                renderer.positionCount = 0;

                component._lines.Add(renderer);
                component._paths.Add(path);
            }

            // The one-second margin covers the 0.45 s sink.
            Destroy(root, component._seconds + 1f);
        }

        private void LateUpdate()
        {
            if (_target != null) transform.position = _target.position;

            float age = Time.time - _start;
            // For example, with FallTime 0.35 and age 0.175, emerge is 0.5, so each vine shows
            // ceil(0.5 × 14) = 7 points.
            float emerge = Mathf.Clamp01(age / LNE_DarkElfStarfall.FallTime);
            float sink = Mathf.Clamp01((age - _seconds) / 0.45f);
            float grow = emerge * (1f - sink);

            for (int line = 0; line < _lines.Count; line++)
            {
                LineRenderer renderer = _lines[line];
                Vector3[] path = _paths[line];

                // Se van formando punta a punta y se van deshaciendo igual
                int count = Mathf.Clamp(Mathf.CeilToInt(grow * Points), 0, Points);

                // Positions are rewritten only when the count changes. The shown points are always
                // the first ones of the path, so vines grow from the base.
                if (renderer.positionCount != count)
                {
                    renderer.positionCount = count;

                    for (int i = 0; i < count; i++)
                        renderer.SetPosition(i, path[i]);
                }
            }
        }
    }

    /// <summary>
    /// Keeps the object Extra metres above the target's head. Once the target is gone or dead, it
    /// releases itself once and disables, so the release is not repeated.
    /// </summary>
    internal sealed class LNE_DarkElfFollowTop : MonoBehaviour
    {
        internal Character Target;
        internal float Extra = 0.6f;

        private void LateUpdate()
        {
            if (Target == null || Target.IsDead())
            {
                LNE_GlyphVfx.SoftRelease(gameObject, 0.3f);
                enabled = false;
                return;
            }

            transform.position = Target.transform.position + Vector3.up * (Target.GetHeight() + Extra);
        }
    }

    internal sealed class LNE_DarkElfHidden : MonoBehaviour
    {
        private readonly List<Renderer> _off = new List<Renderer>();
        private float _nextScan;

        /// <summary>
        /// Keep must be called repeatedly. It rescans at most every 0.2 s, so renderers added later
        /// are also hidden.
        /// </summary>
        internal void Keep()
        {
            if (Time.time < _nextScan) return;

            _nextScan = Time.time + 0.2f;

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers this component switched off are recorded. Ones already forced off
                // elsewhere are left off when revealed.
                if (renderer != null && !renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    _off.Add(renderer);
                }
            }
        }

        internal void Reveal()
        {
            foreach (Renderer renderer in _off)
            {
                if (renderer != null) renderer.forceRenderingOff = false;
            }

            _off.Clear();
            // After the list is cleared, OnDestroy finds nothing left to restore.
            Destroy(this);
        }

        /// <summary>
        /// Restores rendering however the component is removed, not just through Reveal.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Renderer renderer in _off)
            {
                // La raíz pudo destruirse antes
                if (renderer != null)
                    renderer.forceRenderingOff = false;
            }

            _off.Clear();
        }
    }

    /// <summary>
    /// Las raíces salen de tierra alrededor de la víctima. Son el modelo del
    /// bastón staff_greenroots_tentaroot, copiado sin sus componentes de juego.
    /// </summary>
    internal sealed class LNE_DarkElfVineRoots : MonoBehaviour
    {
        internal const string PrefabName = "staff_greenroots_tentaroot";
        internal const string SoundName = "LNE_DarkElfRootsSfx";
        private const float Rise = 0.35f;
        private const float Sink = 0.5f;

        /// <summary>
        /// The template is shared by all instances and found at most once, once the scene exists.
        /// </summary>
        private static GameObject _template;
        private static bool _searched;
        private static float _templateHeight = 2f;

        private Transform _target;
        private float _start;
        private float _seconds;
        private float _depth;
        private readonly List<Transform> _vines = new List<Transform>();
        private readonly List<Vector3> _offsets = new List<Vector3>();

        /// <summary>
        /// Returns false when there is no template or no target, telling the caller that no roots
        /// were made.
        /// </summary>
        internal static bool Create(Transform target, float seconds, float targetHeight, float targetRadius)
        {
            GameObject template = Template();
            if (template == null || target == null) return false;

            GameObject root = new GameObject("LNE_DarkElfVineRoots");
            root.transform.position = target.position;

            LNE_DarkElfVineRoots roots = root.AddComponent<LNE_DarkElfVineRoots>();
            roots._target = target;
            roots._start = Time.time;
            roots._seconds = Mathf.Max(0.2f, seconds);

            // Su punta llega a buena parte de la altura de la víctima
            float top = Mathf.Clamp(targetHeight * 0.8f, 0.9f, 3.2f);
            // For example, targetHeight 2 gives top 1.6. With a template height of 2, that gives
            // scale 0.8.
            float scale = Mathf.Clamp(top / Mathf.Max(0.2f, _templateHeight), 0.15f, 3f);

            // Each vine starts buried deeper than its own tip, 1.8 m in that example.
            roots._depth = top + 0.2f;

            // For example, radius 0.5 places the vines 0.7 m from the centre.
            float spread = (Mathf.Clamp(targetRadius, 0.25f, 2f) + 0.2f);

            // Tres raíces repartidas alrededor de la víctima, cuatro si es grande
            int count = targetRadius > 1f ? 4 : 3;
            // A random start angle, then even spacing: 120 degrees apart for three vines, 90 for
            // four.
            float index = Random.Range(0f, 360f);

            for (int placed = 0; placed < count; placed++)
            {
                float angle = (index + placed * (360f / count) + Random.Range(-15f, 15f)) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * spread, 0f, Mathf.Sin(angle) * spread);

                // Su raíz va girada hacia adentro, donde está la víctima
                GameObject vine = Instantiate(
                    template,
                    root.transform.position + offset - Vector3.up * roots._depth,
                    Quaternion.LookRotation(-offset.normalized, Vector3.up) * Quaternion.Euler(0f, Random.Range(-25f, 25f), 0f),
                    root.transform);

                vine.transform.localScale = Vector3.one * scale * Random.Range(0.9f, 1.1f);
                // The template is inactive, so each copy has to be activated.
                vine.SetActive(true);

                foreach (Animator animator in vine.GetComponentsInChildren<Animator>(true))
                {
                    // AlwaysAnimate keeps the animation playing while the vine is underground, and
                    // animation events are not fired.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    animator.fireEvents = false;

                    // Cada una crece por su cuenta: que no vayan a la vez
                    try
                    {
                        // Each animator is advanced by up to 0.6 s.
                        animator.Update(Random.Range(0f, 0.6f));
                    }
                    catch
                    {
                    }
                }

                roots._vines.Add(vine.transform);
                roots._offsets.Add(offset);
            }

            // The lifetime covers the sink plus a margin.
            Destroy(root, roots._seconds + Sink + 0.3f);

            return true;
        }

        private void LateUpdate()
        {
            // The horizontal position comes from the target plus each vine's offset. The height
            // comes from the ground under the centre, which all vines share.
            if (_target != null) transform.position = _target.position;

            float age = Time.time - _start;
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / Rise));
            float sink = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - _seconds) / Sink));
            // off is −_depth at birth and 0 once risen after Rise. It goes back to −_depth after
            // sinking over Sink.
            float off = -_depth * (1f - rise) - _depth * sink;

            // En su sitio exacto del terreno
            Vector3 ground = LNE_RaceVfxKit.GroundPoint(transform.position);

            for (int vine = 0; vine < _vines.Count; vine++)
            {
                if (_vines[vine] != null)
                {
                    _vines[vine].position = new Vector3(
                        transform.position.x + _offsets[vine].x,
                        ground.y + off,
                        transform.position.z + _offsets[vine].z);
                }
            }
        }

        /// <summary>
        /// El Visual del bastón, copiado aparte, desactivado y sin sus
        /// componentes de juego; solo se instancia.
        /// </summary>
        private static GameObject Template()
        {
            // _searched is set only once ZNetScene exists, so calls made before the scene is ready
            // try again later. After a search, the result is returned for good, even when it is
            // null.
            if (_template != null || _searched) return _template;
            if (ZNetScene.instance == null) return null;

            _searched = true;

            try
            {
                GameObject staff = ZNetScene.instance.GetPrefab(PrefabName);
                if (staff == null)
                {
                    Debug.LogWarning("[LNE DarkElf] No encontré staff_greenroots_tentaroot; uso las raíces de antes.");
                    return null;
                }

                // The Visual child is preferred, otherwise the first Animator's object. The staff
                // root itself is rejected.
                Transform visual = staff.transform.Find("Visual") ?? staff.GetComponentInChildren<Animator>(true)?.transform;
                if (visual == null || visual == staff.transform)
                {
                    Debug.LogWarning("[LNE DarkElf] staff_greenroots_tentaroot no tiene un hijo con el modelo; uso las raíces de antes.");
                    return null;
                }

                // Una copia aparte: el prefab del bastón se queda como está
                GameObject holder = new GameObject("LNE_DarkElfVineTemplate");
                // The holder is made inactive before Instantiate, so the copy's components are not
                // awakened under it.
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);

                GameObject template = Object.Instantiate(visual.gameObject, holder.transform, false);
                template.name = "LNE_DarkElfVine";
                template.transform.localPosition = Vector3.zero;
                template.transform.localRotation = Quaternion.identity;
                template.transform.localScale = Vector3.one;

                Strip(template);
                _templateHeight = MeasureHeight(template);

                // The copy is deactivated itself before being unparented, so it stays inactive
                // once the holder is destroyed. DontDestroyOnLoad keeps it across scene loads.
                template.SetActive(false);
                template.transform.SetParent(null, false);
                Object.DontDestroyOnLoad(template);
                Object.Destroy(holder);

                _template = template;
            }
            catch (System.Exception exception)
            {
                // _searched stays true, so a failure here is not retried.
                Debug.LogWarning("[LNE DarkElf] Raíces del bastón: " + exception.Message);
                _template = null;
            }

            return _template;
        }

        /// <summary>
        /// Quita de la copia todo lo que no sea modelo, animación o render.
        /// </summary>
        private static void Strip(GameObject root)
        {
            // Several passes retry components that could not be destroyed while something else
            // required them. ParticleSystemRenderer is spared in the first pass because
            // ParticleSystem requires it, and it is removed in a later pass. Transforms,
            // animators, mesh filters, LOD groups and other renderers always stay.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (Component component in root.GetComponentsInChildren<Component>(true))
                {
                    if (component == null
                        || component is Transform
                        || component is Animator
                        || component is MeshFilter
                        || component is LODGroup)
                    {
                        continue;
                    }

                    if (component is Renderer && !(component is ParticleSystemRenderer))
                    {
                        continue;
                    }

                    if (component is ParticleSystemRenderer && pass == 0)
                    {
                        continue;
                    }

                    try
                    {
                        Object.DestroyImmediate(component);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The height is the tallest renderer, measured in the root's space. For each mesh, its
        /// bounds maximum is mapped through world space into root space, and compared with its
        /// scaled height. A height of 0.1 or less falls back to 2.
        /// </summary>
        private static float MeasureHeight(GameObject root)
        {
            float height = 0f;

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                // Skinned renderers carry their own mesh, while other renderers use their
                // MeshFilter's mesh.
                Mesh mesh = skinned != null
                            ? skinned.sharedMesh
                            : renderer.GetComponent<MeshFilter>()?.sharedMesh;

                if (mesh == null) continue;

                Bounds bounds = mesh.bounds;
                Vector3 scale = renderer.transform.lossyScale;
                Vector3 top = root.transform.InverseTransformPoint(renderer.transform.TransformPoint(bounds.max));

                height = Mathf.Max(height, top.y, bounds.size.y * Mathf.Abs(scale.y));
            }

            // Sin medidas, a ojo
            return height > 0.1f ? height : 2f;
        }
    }

    /// <summary>
    /// Los sonidos van en el AssetBundle del mod; si falta alguno, el hechizo
    /// va sin sonido.
    /// </summary>
    internal static class LNE_BundleSfx
    {
        private const string BundleName = "obleto";
        private const string BundleFolder = "assets";

        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Missing = new HashSet<string>();

        /// <summary>
        /// Un sonido en una posición. El GameObject aparte se borra solo cuando
        /// acaba.
        /// </summary>
        internal static void Play(string name, Vector3 position, float volume = 1f, float minDistance = 2f, float maxDistance = 30f)
        {
            // No clip means no sound, and nothing more is logged here.
            AudioClip clip = Clip(name);
            if (clip == null) return;

            try
            {
                GameObject holder = new GameObject("LNE_Sfx_" + name);
                holder.transform.position = position;

                AudioSource source = holder.AddComponent<AudioSource>();
                source.clip = clip;
                source.playOnAwake = false;
                source.loop = false;
                source.volume = Mathf.Clamp01(volume);
                // The sound is fully 3D, fading linearly to silence at maxDistance.
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = minDistance;
                source.maxDistance = maxDistance;
                source.Play();

                // The holder lives for the clip's length plus 0.3 s.
                Object.Destroy(holder, clip.length + 0.3f);
            }
            catch
            {
            }
        }

        private static AudioClip Clip(string name)
        {
            // A name that failed once stays in Missing, so it is looked up and warned about only
            // once. A cached clip that has since been destroyed falls through and is loaded again.
            if (string.IsNullOrEmpty(name) || Missing.Contains(name)) return null;
            if (Clips.TryGetValue(name, out AudioClip cached) && cached != null) return cached;

            AudioClip clip = null;

            try
            {
                AssetBundle bundle = ItemManager.PrefabManager.RegisterAssetBundle(BundleName, BundleFolder);

                if (bundle != null)
                {
                    clip = bundle.LoadAsset<AudioClip>(name);

                    // Si viene envuelto en un prefab, nos quedamos con el
                    // AudioClip de dentro
                    if (clip == null)
                    {
                        GameObject prefab = bundle.LoadAsset<GameObject>(name);
                        // Prefabs that carry a ZNetView are not used as clip sources.
                        AudioSource inside = prefab != null && prefab.GetComponent<ZNetView>() == null
                            ? prefab.GetComponentInChildren<AudioSource>(true)
                            : null;

                        clip = inside != null ? inside.clip : null;
                    }
                }
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning("[LNE Sfx] " + name + ": " + exception.Message);
            }

            if (clip == null)
            {
                // Both a load that throws and an asset that is not found end here and mark the
                // name missing.
                Missing.Add(name);
                Debug.LogWarning("[LNE Sfx] No está el sonido '" + name + "' en el AssetBundle " + BundleName + " (se juega sin sonido).");
                return null;
            }

            Clips[name] = clip;
            return clip;
        }
    }
}
