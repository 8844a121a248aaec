// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; Time, written from the game's calls.
using UnityStandIn;

namespace UnityEngine
{
    // One frame is 1/60 s of unscaled game time; scaled time moves by that times timeScale. The clocks move
    // only when a frame starts, so a run is the same however fast it is driven.
    public static class Time
    {
        public static float time => (float)CoreLoop.GameTime;
        public static float deltaTime => CoreLoop.DeltaTime;
        public static float unscaledTime => (float)CoreLoop.UnscaledTime;
        public static float unscaledDeltaTime => CoreLoop.FrameSeconds;
        public static float realtimeSinceStartup => (float)CoreLoop.UnscaledTime;
        public static int frameCount => CoreLoop.FrameCount;

        public static float timeScale
        {
            get => CoreLoop.TimeScale;
            set => CoreLoop.TimeScale = value < 0f ? 0f : value;
        }
    }
}
