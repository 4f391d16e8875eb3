// Stand-in for the Unity engine: Time, advanced by Engine.Frame with the real step the host gives.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_unscaledTime, s_fixedTime, s_fixedUnscaledTime, s_realtime;
        internal static float s_deltaTime, s_unscaledDeltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;
        static float s_timeScale = 1f;
        static float s_fixedDeltaTime = 0.02f;

        // Inside a fixed step time and deltaTime read the fixed clock, as in the engine.
        public static float time { get { return (float)(s_inFixedStep ? s_fixedTime : s_time); } }

        public static float deltaTime { get { return s_inFixedStep ? s_fixedDeltaTime : s_deltaTime; } }

        public static float unscaledTime { get { return (float)(s_inFixedStep ? s_fixedUnscaledTime : s_unscaledTime); } }

        public static float unscaledDeltaTime { get { return s_unscaledDeltaTime; } }

        public static float fixedTime { get { return (float)s_fixedTime; } }

        public static float fixedDeltaTime
        {
            get { return s_fixedDeltaTime; }
            set { s_fixedDeltaTime = value < 0.0001f ? 0.0001f : value; }
        }

        public static float timeScale
        {
            get { return s_timeScale; }
            set
            {
                if (float.IsNaN(value) || value < 0f) { Debug.LogError("Time.timeScale is out of range. Needs to be between 0 and 100."); return; }
                s_timeScale = value > 100f ? 100f : value;
            }
        }

        // The longest step a frame takes in game time (the engine's default).
        internal const float s_maximumDeltaTime = 1f / 3f;

        public static int frameCount { get { return s_frameCount; } }

        public static float realtimeSinceStartup { get { return (float)s_realtime; } }
    }
}
