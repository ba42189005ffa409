/*
 * Every field is ThreadStatic, so each thread has its own copy, starting at false or zero. NoWater
 * is one shared constant.
 */
namespace MidaVia.Patches
{
    // Boat water readings, kept per thread.
    internal static class BoatContext
    {
        [System.ThreadStatic]
        internal static bool Active;
        [System.ThreadStatic]
        internal static float Centre;
        [System.ThreadStatic]
        internal static int Samples;

        internal const float NoWater = -10000f;
    }
}
