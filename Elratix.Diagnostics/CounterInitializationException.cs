/*
 * Declares the PerformanceCounterException subtype for counters that cannot set themselves up.
 * ServiceResourceUsageCounter and PerfCounter wrap setup failures in it, and
 * ObjectFactory.CreateCounter logs such a failure and skips the counter.
 */
using System;
using System.Runtime.Serialization;

namespace Elratix.Diagnostics
{
    [Serializable]
    public class CounterInitializationException : PerformanceCounterException
    {
        public CounterInitializationException()
        {
        }

        public CounterInitializationException(string message)
            : base(message)
        {
        }

        public CounterInitializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected CounterInitializationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
