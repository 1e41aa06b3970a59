// Stand-in for UnityEngine's Time (the simulated clock), Screen and Application.
using StandIn;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// This reads Engine.Clock rather than the real time since startup, as Unity does.
        /// </summary>
        public static float realtimeSinceStartup => (float)Engine.Clock;

        public static double realtimeSinceStartupAsDouble => Engine.Clock;
    }

    public static class Screen
    {
        public static int width => Engine.ScreenWidth;

        public static int height => Engine.ScreenHeight;
    }

    public static class Application
    {
        public static string productName => Engine.ProductName;
    }
}
