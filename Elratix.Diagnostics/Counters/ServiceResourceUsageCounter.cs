/*
 * Reports one per-process performance property summed across every process whose command line
 * matches a pattern, so a service running as several processes reports their total. Intialize
 * requires counterName and processMatch. It then obtains the shared ProcessMonitor and
 * ProcessPerfDataCollector and registers counterName with the collector. Each Value read asks the
 * monitor for the matching process ids and the collector for the sum over them.
 */
using System;
using System.Collections.Specialized;
using log4net;

namespace Elratix.Diagnostics.Counters  
{
	public class ServiceResourceUsageCounter : System.ComponentModel.Component, IPerformanceCounter
	{
        protected static readonly ILog Log = LogManager.GetLogger(typeof(CounterSet));
		private readonly string _name;
        private string _processMatch;
        private string _counterName;
        private ProcessPerfDataCollector _perfDataCollector;
        private ProcessMonitor _processMonitor;

        public ServiceResourceUsageCounter(string name)
        {
            _name = name;
        }

        public void Intialize(NameValueCollection parameters)
        {
            _counterName = parameters["counterName"];
            _processMatch = parameters["processMatch"];
            if (String.IsNullOrEmpty(_counterName))
                throw new ArgumentException("Missing counterName parameter", "parameters");
            if (String.IsNullOrEmpty(_processMatch))
                throw new ArgumentException("Missing processMatch parameter", "parameters");
            // Creating either shared object, or registering a property the WMI class lacks, fails
            // here. Every such failure becomes a CounterInitializationException, which
            // ObjectFactory logs before skipping the counter.
            try
            {
                _processMonitor = ProcessMonitor.Instance;

                _perfDataCollector = ProcessPerfDataCollector.Instance;
                _perfDataCollector.RegisterDataCollectionProperty(_counterName);
            }
            catch (Exception ex)
            {
                throw new CounterInitializationException(string.Format("Can't intialize performance counter \"{0}\".", Name), ex);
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
                try
                {
                    // When no process matches, the pid array is empty, so Value is 0 rather than
                    // an error while the service is not running.
                    var pids = _processMonitor.GetProcessListByProcessMatch(_processMatch);
                    return _perfDataCollector.CalculatePerfData(pids, _counterName);
                }
                catch (Exception ex)
                {
                    throw new PerformanceCounterException(string.Format("Can't obtain counter \"{0}\" value.", Name), ex);
                }
            }
        }


        /// <summary>
        /// Only drops the references. The shared monitor and collector stay alive for other
        /// counters until PerformanceMonitor disposes them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
                if (!disposing)
                    return;
                _perfDataCollector = null;
                _processMonitor = null;
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message);
            }
        }
    }
}
