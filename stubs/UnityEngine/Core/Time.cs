// Stand-in for UnityEngine.Time (plain stand-in, not the real engine): advanced by EngineLoop.Frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        internal static float s_time;
        internal static float s_fixedTime;
        internal static float s_deltaTime;
        internal static float s_unscaledTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;

        public static float time
        {
            get { return s_inFixedStep ? s_fixedTime : s_time; }
        }

        public static float deltaTime
        {
            get { return s_inFixedStep ? fixedDeltaTime : s_deltaTime; }
        }

        public static float unscaledTime
        {
            get { return s_unscaledTime; }
        }

        public static float fixedDeltaTime
        {
            // Fixed at 0.02 with no setter in this stub, unlike Unity, where fixedDeltaTime starts
            // at 0.02 but can be assigned.
            get { return 0.02f; }
        }

        public static int frameCount
        {
            get { return s_frameCount; }
        }

        public static float realtimeSinceStartup
        {
            get { return (float)s_clock.Elapsed.TotalSeconds; }
        }
    }
}
