// Stand-in for UnityEngine.Time: the clock, advanced only by Engine.Frame.
namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Seconds since the start (or the last Engine.Reset).</summary>
        public static double timeAsDouble { get; private set; }

        public static float time => (float)timeAsDouble;

        /// <summary>The dt of the current frame.</summary>
        public static float deltaTime { get; private set; }

        /// <summary>Engine.Frame sets it to the frame's dt (FixedUpdate runs once a frame).</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            timeAsDouble += dt;
            deltaTime = dt;
            fixedDeltaTime = dt;
            frameCount++;
        }

        internal static void ResetClock()
        {
            timeAsDouble = 0;
            deltaTime = 0f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
        }
    }
}
