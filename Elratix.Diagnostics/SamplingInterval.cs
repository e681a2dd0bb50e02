/*
 * Sampling intervals in seconds; MonitorConfiguration turns Typical into a TimeSpan with
 * FromSeconds.
 */
namespace Elratix.Diagnostics
{
    public static class SamplingInterval
    {
        public const int Minimal = 5;
        public const int Typical = 10;
    }
}
