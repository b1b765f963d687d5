// Stand-in for UnityEngine.Time (part of the UnityEngine stand-in, see README): the clock moves a
// fixed 1/60 s each frame (EngineLoop.Frame), scaled by timeScale for the scaled values.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = EngineLoop.FrameTime;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = EngineLoop.FrameTime;
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = unscaledTime = 0f;
            deltaTime = unscaledDeltaTime = EngineLoop.FrameTime;
            timeScale = 1f;
            frameCount = 0;
        }
    }
}
