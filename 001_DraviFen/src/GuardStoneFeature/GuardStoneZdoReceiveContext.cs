/*
 * Holds a shared static counter, Depth, with no logic here.
 */
namespace DraviFen.GuardStoneFeature
{
    internal static class GuardStoneZdoReceiveContext
    {
        internal static int Depth;
    }
}
