/*
 * Serves as the base exception for failures while creating or reading counters. Counters wrap
 * underlying errors in it, CounterSet catches it for each counter while sampling, and the
 * configuration and initialization exceptions derive from it.
 */
using System;
using System.Runtime.Serialization;

namespace Elratix.Diagnostics
{
    [Serializable]
    public class PerformanceCounterException : ApplicationException
    {
        public PerformanceCounterException()
        {
        }

        public PerformanceCounterException(string message)
            : base(message)
        {
        }

        public PerformanceCounterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected PerformanceCounterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
