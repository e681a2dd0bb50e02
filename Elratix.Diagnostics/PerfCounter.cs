/*
 * Adapts either a Windows performance counter or a CalculatedPerformanceCounter to
 * IPerformanceCounter. Intialize reads counterCategory, counterName and counterInstance. When a
 * category is given, it also requires a name and opens a read-only
 * System.Diagnostics.PerformanceCounter; without a category it falls back to a calculated counter
 * keyed by this counter's own name. Value reads whichever inner counter exists, throws
 * InvalidOperationException when neither does, and wraps read errors in
 * PerformanceCounterException.
 */
using System;
using System.Collections.Specialized;
using log4net;

namespace Elratix.Diagnostics
{
    public class PerfCounter : System.ComponentModel.Component, IPerformanceCounter
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(CounterSet));
        private System.Diagnostics.PerformanceCounter _innerCounter;
        /// <summary>
        /// Used when no category is configured. It looks up its value by this counter's name, so
        /// the configured counter must be named, for example, "total-memory".
        /// </summary>
        private CalculatedPerformanceCounter _innerCalculatedCounter;
        private readonly string _name;


        public PerfCounter(string name)
        {
            _name = name;
        }

        public void Intialize(NameValueCollection parameters)
        {
            string counterCategory = parameters["counterCategory"];
            string counterName = parameters["counterName"];
            string counterInstance = parameters["counterInstance"];

            //if no category specified then it's a calculated counter
            if (!String.IsNullOrEmpty(counterCategory))
            {
                //counter name is required for real performance counters only
                if (String.IsNullOrEmpty(counterName))
                    throw new ArgumentException("Missing counterName parameter", "parameters");

                // Checking the category up front reports a missing or disabled category as an
                // ArgumentException with a readable message.
                if (!System.Diagnostics.PerformanceCounterCategory.Exists(counterCategory))
                    throw new ArgumentException(
                        String.Format("Performance counter category '{0}' is not registered or disabled", counterCategory),
                        "parameters");
            }
            try
            {
                if (String.IsNullOrEmpty(counterCategory) || String.IsNullOrEmpty(counterName))
                {
                    _innerCalculatedCounter = new CalculatedPerformanceCounter(_name);
                }
                else
                {
                    // The true argument opens the counter read-only. An instance is passed only
                    // when counterInstance is set, for example "_Total" in a multi-instance
                    // category.
                    _innerCounter = String.IsNullOrEmpty(counterInstance)
                                       ? new System.Diagnostics.PerformanceCounter(counterCategory, counterName, true)
                                       : new System.Diagnostics.PerformanceCounter(counterCategory, counterName,
                                                                      counterInstance, true);
                }
            }
            catch (InvalidOperationException onInstanceNotCreated)
            {
                // An InvalidOperationException while creating the counter is reported as an
                // ArgumentException against the parameters.
                throw new ArgumentException(onInstanceNotCreated.Message, "parameters");
            }
            catch (Exception ex)
            {
                throw new CounterInitializationException("Can't create performance counter instance.", ex);
            }

            // Priming the counter here gives the first timer sample a previous reading, which rate
            // counters compute against.
            try
            {
                //read first value. first call always returns 0.
                _innerCounter.NextValue();
            }
            catch (InvalidOperationException onQueryFail)
            {
                // An InvalidOperationException from the first read is treated as a configuration
                // error; any other exception from that read is ignored.
                throw new ArgumentException(onQueryFail.Message, "parameters");
            }
            catch (Exception)
            {
                //ignore
            }
        }

        public string Name
        {
            get { return _name; }
        }

        public double Value
        {
            get
            {
                // Thrown outside the try, so CounterSet can tell an uninitialized counter, which
                // it logs as a warning, from a failed read, which it logs as an error.
                if (_innerCounter == null && _innerCalculatedCounter == null)
                    throw new InvalidOperationException(
                        "Performance Counter is not initialized. Call Initialize() before accessing Value property");
                try
                {
                    if (_innerCounter != null)
                        return _innerCounter.NextValue();
                    return _innerCalculatedCounter.Value;
                }
                catch (Exception ex)
                {
                    throw new PerformanceCounterException("Can not obtain counter value", ex);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Only the system counter needs disposing; the calculated counter holds nothing
                // but its name.
                if (disposing && _innerCounter != null)
                    _innerCounter.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message);
            }
        }
    }
}
