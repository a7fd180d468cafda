// The engine's frame loop for the plain Unity stand-in; it has no counterpart in the real engine (stand-in only).
// The host and the tests call Frame/Run; AddComponent, SetActive, enabled and Destroy report to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
            public int Order;
        }

        private struct PendingDestroy
        {
            public Object Target;
            public float DueTime;
            public bool Queued;
        }

        private static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<PendingDestroy> s_destroys = new List<PendingDestroy>();
        private static long s_nextOrder;
        private static bool s_inFrame;

        public static void Run(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            s_inFrame = true;
            try
            {
                Time.s_frameCount++;
                Time.s_deltaTime = deltaTime;
                Time.s_time += deltaTime;
                Time.s_unscaledTime += deltaTime;
                Input.BeginFrame();

                MonoBehaviour[] list = s_behaviours.ToArray();
                foreach (MonoBehaviour mb in list) EnsureStarted(mb);

                RunFixedSteps();

                foreach (MonoBehaviour mb in list) Tick(mb, m => m.Update);
                RunCoroutines();
                foreach (MonoBehaviour mb in s_behaviours.ToArray()) Tick(mb, m => m.LateUpdate);
                Render();

                // Zero-delay destroys run here after the render step. Unity destroys such objects
                // after the current update loop but before rendering.
                RunDestroys();
                s_behaviours.RemoveAll(mb => mb.m_retired);
            }
            finally
            {
                s_inFrame = false;
            }
        }

        private static void RunFixedSteps()
        {
            // The step is fixed at 0.02 s here. Unity reads Time.fixedDeltaTime, which defaults to
            // 0.02 s and can be changed by scripts.
            const float fixedStep = 0.02f;
            int steps = 0;
            while (Time.s_fixedTime + fixedStep <= Time.s_time + 1e-5f)
            {
                // After 1000 steps the fixed clock jumps straight to the frame time. Unity instead
                // limits catch-up through Time.maximumDeltaTime.
                if (++steps > 1000)
                {
                    Time.s_fixedTime = Time.s_time;
                    break;
                }
                Time.s_fixedTime += fixedStep;
                Time.s_inFixedStep = true;
                try
                {
                    foreach (MonoBehaviour mb in s_behaviours.ToArray()) Tick(mb, m => m.FixedUpdate);
                }
                finally
                {
                    Time.s_inFixedStep = false;
                }
            }
        }

        private static bool Eligible(MonoBehaviour mb)
        {
            return !mb.m_retired && !mb.m_destroyed && mb.m_awoken && mb.m_enabled && mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy;
        }

        private static void EnsureStarted(MonoBehaviour mb)
        {
            if (mb.m_started || !Eligible(mb)) return;
            mb.m_started = true;
            MethodInfo start = For(mb.GetType()).Start;
            if (start == null) return;
            object result = Call(mb, start);
            if (result is IEnumerator routine) mb.StartCoroutine(routine);
        }

        // Rendering draws nothing: the scripts on each enabled camera only get OnPreCull before the draw and OnPostRender after it.
        private static void Render()
        {
            // With the built-in pipeline, Unity also sends messages such as OnPreRender and
            // OnRenderObject, which this stub never calls.
            MonoBehaviour[] list = s_behaviours.ToArray();
            foreach (string message in new[] { "OnPreCull", "OnPostRender" })
            {
                foreach (MonoBehaviour mb in list)
                {
                    if (!Eligible(mb)) continue;
                    Camera camera = mb.GetComponent<Camera>();
                    if (camera != null && camera.enabled) SendMessage(mb, message);
                }
            }
        }

        private static void Tick(MonoBehaviour mb, Func<Messages, MethodInfo> pick)
        {
            if (!Eligible(mb)) return;
            EnsureStarted(mb);
            if (!Eligible(mb)) return;
            MethodInfo method = pick(For(mb.GetType()));
            if (method != null) Call(mb, method);
        }

        private static object Call(Object target, MethodInfo method)
        {
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
            return null;
        }

        private static Messages For(Type type)
        {
            if (s_messages.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                FixedUpdate = Find(type, "FixedUpdate"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy")
            };
            for (Type t = type; t != null && m.Order == 0; t = t.BaseType)
            {
                var attr = (DefaultExecutionOrderAttribute)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrderAttribute), false);
                if (attr != null) m.Order = attr.order;
            }
            s_messages[type] = m;
            return m;
        }

        // A message is a parameterless instance method of that name, of any visibility, declared anywhere below the engine's own base classes.
        private static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(flags))
                {
                    // Only parameterless methods match here, so messages that Unity sends with an
                    // argument, such as OnCollisionEnter(Collision), are never found.
                    if (method.Name == name && method.GetParameters().Length == 0 && !method.IsGenericMethodDefinition) return method;
                }
            }
            return null;
        }

        internal static void SendMessage(Object target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method != null) Call(target, method);
        }

        internal static void Register(MonoBehaviour mb)
        {
            mb.m_order = ++s_nextOrder;
            int order = For(mb.GetType()).Order;
            int index = s_behaviours.Count;
            while (index > 0 && For(s_behaviours[index - 1].GetType()).Order > order) index--;
            s_behaviours.Insert(index, mb);
        }

        // The object became active in the hierarchy (or was added to an active one): Awake once, then OnEnable if enabled.
        internal static void Activate(MonoBehaviour mb)
        {
            if (mb.m_retired || mb.m_destroyed) return;
            Messages m = For(mb.GetType());
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                if (m.Awake != null) Call(mb, m.Awake);
                if (mb.m_retired || mb.m_destroyed) return;
            }
            if (mb.m_enabled && !mb.m_onEnableCalled && mb.m_gameObject.activeInHierarchy)
            {
                mb.m_onEnableCalled = true;
                if (m.OnEnable != null) Call(mb, m.OnEnable);
            }
        }

        internal static void Deactivate(MonoBehaviour mb)
        {
            StopCoroutines(mb);
            if (!mb.m_onEnableCalled) return;
            mb.m_onEnableCalled = false;
            MethodInfo onDisable = For(mb.GetType()).OnDisable;
            if (onDisable != null) Call(mb, onDisable);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_retired || mb.m_destroyed || !mb.m_awoken || mb.m_gameObject == null || !mb.m_gameObject.activeInHierarchy) return;
            if (mb.m_enabled) Activate(mb);
            else if (mb.m_onEnableCalled)
            {
                mb.m_onEnableCalled = false;
                MethodInfo onDisable = For(mb.GetType()).OnDisable;
                if (onDisable != null) Call(mb, onDisable);
            }
        }

        // The behaviour is being destroyed: OnDisable if it was enabled, OnDestroy if it ever woke.
        internal static void Retire(MonoBehaviour mb)
        {
            if (mb.m_retired) return;
            if (mb.m_onEnableCalled) Deactivate(mb);
            StopCoroutines(mb);
            mb.m_retired = true;
            if (mb.m_awoken)
            {
                MethodInfo onDestroy = For(mb.GetType()).OnDestroy;
                if (onDestroy != null) Call(mb, onDestroy);
            }
            if (!s_inFrame) s_behaviours.Remove(mb);
        }

        internal static void StartCoroutine(Coroutine coroutine)
        {
            coroutine.Step();
            if (!coroutine.m_done) s_coroutines.Add(coroutine);
        }

        private static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (c.m_owner == mb) c.m_done = true;
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_done) continue;
                if (!Object.IsAlive(c.m_owner) || c.m_owner.m_retired || !c.m_owner.m_gameObject.activeInHierarchy)
                {
                    c.m_done = true;
                    continue;
                }
                if (c.IsReady()) c.Step();
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.m_destroyPending && delay > 0f) return;
            if (delay <= 0f) obj.m_destroyPending = true;
            s_destroys.Add(new PendingDestroy { Target = obj, DueTime = Time.s_time + Math.Max(0f, delay), Queued = delay <= 0f });
        }

        private static void RunDestroys()
        {
            if (s_destroys.Count == 0) return;
            PendingDestroy[] due = s_destroys.FindAll(d => d.Queued || d.DueTime <= Time.s_time).ToArray();
            s_destroys.RemoveAll(d => d.Queued || d.DueTime <= Time.s_time);
            foreach (PendingDestroy d in due) Object.DestroyNow(d.Target);
        }
    }
}
