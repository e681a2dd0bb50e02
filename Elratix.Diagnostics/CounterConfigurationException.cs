/*
 * Declares a PerformanceCounterException subtype for configuration problems, with the standard
 * exception constructors, including the protected serialization constructor that a [Serializable]
 * exception needs so it can be restored after serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Elratix.Diagnostics
{
    [Serializable]
    public class CounterConfigurationException : PerformanceCounterException
    {
        public CounterConfigurationException()
        {
        }

        public CounterConfigurationException(string message)
            : base(message)
        {
        }

        public CounterConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected CounterConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
