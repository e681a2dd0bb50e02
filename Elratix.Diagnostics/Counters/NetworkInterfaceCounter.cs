/*
 * Reads one Windows "Network Interface" performance counter for an adapter picked by its
 * connection name. Intialize takes counterName and counterInstance from the parameters and turns
 * the connection name into the adapter-description form that performance counters use. It then
 * creates a read-only system counter and primes it with one read. After that, Value returns the
 * counter's next reading. Intialize must run before Value: bad parameters surface as
 * ArgumentException, other creation failures as CounterInitializationException, and read failures
 * as PerformanceCounterException.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.NetworkInformation;
using PerformanceCounter = System.Diagnostics.PerformanceCounter;

namespace Elratix.Diagnostics.Counters
{
    /// <summary>
    /// Network Interface counter located by the adapter's connection name rather than its
    /// performance-counter instance name.
    /// </summary>
    public class NetworkInterfaceCounter : System.ComponentModel.Component, IPerformanceCounter
    {
        /// <summary>
        /// Stays null until Intialize has created the system counter; Value and Dispose both test
        /// it.
        /// </summary>
        private PerformanceCounter _innerCounter;
        private readonly string _name;

        public NetworkInterfaceCounter(string name)
        {
            _name = name;
        }

        public void Intialize(NameValueCollection parameters)
        {
            string counterName = parameters["counterName"];
            string counterInstance = parameters["counterInstance"];

            if (String.IsNullOrEmpty(counterName))
                throw new ArgumentException("Missing counterName parameter", "parameters");
            if (String.IsNullOrEmpty(counterInstance))
                throw new ArgumentException("Missing counterInstance parameter", "parameters");

            // Performance counters name adapters by description, so the connection name is
            // translated first.
            string perfCounterInstanceName = GetPerfSystemInstanceName(counterInstance);
            // Null means no adapter on this machine has the given connection name.
            if (perfCounterInstanceName == null)
                throw new ArgumentException(String.Format("Incorrect counterInstance parameter. Network interface \"{0}\" not found.", counterInstance), "parameters");

            try 
            {
                // An InvalidOperationException here, for example a counter name the category does
                // not have, is reported as a bad parameter rather than a creation failure.
                _innerCounter = new PerformanceCounter("Network Interface", counterName, perfCounterInstanceName, true);
            }
            catch (InvalidOperationException onInstanceNotCreated)
            {
                throw new ArgumentException(onInstanceNotCreated.Message, "parameters");
            }
            catch (Exception ex)
            {
                throw new CounterInitializationException("Can't create performance counter instance.", ex);
            }

            // Any other exception from this priming read is ignored and the counter is kept; an
            // InvalidOperationException still fails initialization.
            try 
            {
                //read first value. first call always returns 0.
                _innerCounter.NextValue(); 
            }
            catch (InvalidOperationException onQueryFail)
            {
                throw new ArgumentException(onQueryFail.Message, "parameters");
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// Returns null when no adapter has that name, compared ignoring case.
        /// </summary>
        private static string GetPerfSystemInstanceName(string interfaceName)
        {
            string perfCounterInstanceName = null;

            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The first adapter whose name matches is used.
                if (!ni.Name.Equals(interfaceName, StringComparison.OrdinalIgnoreCase))
                    continue;
                perfCounterInstanceName = ReplaceInvalidPathChars(ni.Description);
                break;
            }
            return perfCounterInstanceName;
        }

        /// <summary>
        /// Maps an adapter description to its counter instance form: characters illegal in file
        /// names and '#' become '_', and parentheses become square brackets.
        /// </summary>
        private static string ReplaceInvalidPathChars(string description)
        {
            string illegal = new string(Path.GetInvalidFileNameChars()) + '#';
            // The IndexOfAny test only skips the replacement loop when nothing needs replacing.
            if(description.IndexOfAny(illegal.ToCharArray()) >= 0)
                for (int i = 0; i < illegal.Length; i++ )
                    description = description.Replace(illegal[i], '_');

            // Example: "Intel(R) Ethernet #2" becomes "Intel(R) Ethernet _2" in the loop, then
            // "Intel[R] Ethernet _2" here.
            description = description.Replace('(', '[').Replace(')', ']');
            return description;
        }

        public string Name
        {
            get { return _name; }
        }

        public double Value
        {
            get
            {
                // This exception type is the one CounterSet catches and logs as an uninitialized
                // counter, so the other counters in the set are still sampled.
                if (_innerCounter == null)
                    throw new InvalidOperationException(
                        "Performance Counter is not initialized. Call Initialize() before accessing Value property");
                try
                {
                    return _innerCounter.NextValue();
                }
                catch (Exception ex)
                {
                    // Wrapping every read failure lets CounterSet log this counter and still
                    // publish values from the others.
                    throw new PerformanceCounterException("Can not obtain counter value", ex);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The null check covers a counter whose Intialize failed before creating the system
            // counter; ObjectFactory disposes such counters.
            if (disposing && _innerCounter != null)
                _innerCounter.Dispose();
            base.Dispose(disposing);
        }
    }
}
