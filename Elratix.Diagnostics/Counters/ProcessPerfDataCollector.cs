/*
 * Reads per-process performance data from the WMI class Win32_PerfFormattedData_PerfProc_Process
 * and sums a chosen property over a set of process ids. Counters first register the property names
 * they need. Each registration widens the single shared select query and drops the cached result.
 * CalculatePerfData then refreshes the cached rows at most once per RefreshInterval and adds up
 * the property across the rows for the given ids. _syncRoot guards the query, the searcher and the
 * cache, so counters reading together share one WMI query per refresh.
 */
using System;
using System.Collections.Generic;
using System.Management;
using log4net;

namespace Elratix.Diagnostics.Counters
{
    internal class ProcessPerfDataCollector : System.ComponentModel.Component
    {
        private static ProcessPerfDataCollector _instance;
        private static readonly object InstanceLock = new object();
        private static ILog Log = LogManager.GetLogger(typeof(ProcessPerfDataCollector));

        private readonly object _syncRoot = new object();
        private readonly SelectQuery _query;
        private readonly ManagementObjectSearcher _searcher;
        /// <summary>
        /// Lists every property the WMI class defines, read once in the constructor and used to
        /// reject registrations of unknown names.
        /// </summary>
        private readonly List<string> _supportedProperties = new List<string>();
     

        /// <summary>
        /// Holds the rows from the last query. It is null until the first refresh and again after
        /// each new registration.
        /// </summary>
        private ManagementObjectCollection _cached;
        private DateTime _lastQuery = DateTime.MinValue;
        /// <summary>
        /// With a 10-second sampling step, each tick finds the cache about 10 s old, past the 9.5 s
        /// limit, and refreshes it. Sets that sample faster than every 9.5 s reuse the cached rows.
        /// </summary>
        private TimeSpan _refreshInterval = TimeSpan.FromSeconds(9.5);

        public static ProcessPerfDataCollector Instance
        {
            get
            {
                // Double-checked creation, as in ProcessMonitor.Instance.
                if (_instance == null)
                    lock (InstanceLock)
                        if (_instance == null)
                            _instance = new ProcessPerfDataCollector();
                return _instance;
            }
        }

        public ProcessPerfDataCollector()
        {
            Log.Info("Initializing ...");
            _query = new SelectQuery
            {
                ClassName = "Win32_PerfFormattedData_PerfProc_Process"
            };

            // IDProcess is selected from the start because CalculatePerfData matches rows to
            // process ids by it.
            _query.SelectedProperties.Add("IDProcess");
            _query.SelectedProperties.Add("Name");

            //call collection for support property list
            _searcher = new ManagementObjectSearcher(_query);
            // Reads the class definition once to learn which properties exist.
            using (var mgmtClass = new ManagementClass("Win32_PerfFormattedData_PerfProc_Process"))
                foreach (PropertyData propInfo in mgmtClass.Properties)
                    _supportedProperties.Add(propInfo.Name);

            Log.Info("Initialized");
        }

        public DateTime LastQuery
        {
            get { return _lastQuery; }
        }

        public TimeSpan RefreshInterval
        {
            get { return _refreshInterval; }
            set { _refreshInterval = value; }
        }

        /// <exception cref="ArgumentException">Property is not supported for registration at this instance</exception>
        public void RegisterDataCollectionProperty(string propertyName)
        {
            lock (_syncRoot)
            {
                // A property that is already selected returns early, so several counters can
                // register the same name.
                if (_query.SelectedProperties.Contains(propertyName))
                    return;
                // Both lookups compare strings case-sensitively, so the configured name must match
                // the WMI property's spelling exactly.
                if (!_supportedProperties.Contains(propertyName))
                    throw new ArgumentException(
                        string.Format("WMI class {0} does not contain property {1}", _query.ClassName, propertyName),
                        "propertyName");

                _query.SelectedProperties.Add(propertyName);
                // The searcher is given the updated query, and the cache is dropped because its
                // rows lack the new column. The next CalculatePerfData call fetches fresh rows.
                _searcher.Query = _query;
                if (_cached != null)
                    _cached.Dispose();
                _cached = null;
            }
        }

        /// <summary>
        /// Sums the registered property over each cached row whose IDProcess is in pids; an id with
        /// no row adds nothing. For example, pids {412, 980} with rows holding 12 and 30 return 42,
        /// and an empty pids array returns 0. An unregistered counter name throws
        /// ArgumentException.
        /// </summary>
        public double CalculatePerfData(uint[] pids, string counter)
        {
            // The cache is read under the lock that guards its refresh, disposal and the query.
            lock (_syncRoot)
            {
                //Verify that counter is registered
                if (!_query.SelectedProperties.Contains(counter))
                    throw new ArgumentException(string.Format("Counter {0} is not registered at collector", counter),
                                                "counter");

                // RefreshData takes _syncRoot again, which works because Monitor locks are
                // re-entrant for the same thread.
                RefreshData();
                // The ids go into a dictionary for constant-time lookup per row. They must be
                // distinct, because Add throws on a repeat; ids taken from ProcessMonitor's map
                // keys are distinct.
                var hashedPids = GetHashedPids(pids);

                double calculated = 0;
                foreach (ManagementObject row in _cached)
                {
                    if (!IsProcessDataValid(row))
                        continue;//ignore invalid entries

                    var processId = (uint) row["IDProcess"]; 
                    if (hashedPids.ContainsKey(processId))
                    {
                        if (Log.IsDebugEnabled)
                            Log.DebugFormat("Process perfData for counter '{0}' [{1}] founded", counter, processId);
                        calculated += Convert.ToDouble(row[counter]);
                    }
                }

                return  calculated;
            }
        }

        private static bool IsProcessDataValid(ManagementObject processData)
        {
            return processData != null && processData["IDProcess"] != null;
        }

        private static Dictionary<uint, string> GetHashedPids(uint[] pids)
        {
            var hashedPids = new Dictionary<uint, string>(pids.Length);
            for (int i = 0; i < pids.Length; i++)
            {
                hashedPids.Add(pids[i], null);
            }
            return hashedPids;
        }

        private void RefreshData()
        {
            lock (_syncRoot)
            {
                // The cache is reused while it is younger than RefreshInterval. For example, rows
                // fetched at t = 0 s serve every call until t = 9.5 s.
                if (_cached != null && (DateTime.Now - _lastQuery) < RefreshInterval)
                    return;

                if (Log.IsDebugEnabled)
                    Log.Debug("Refreshing data ...");
                // The previous result is disposed before it is replaced, releasing its WMI
                // objects.
                if (_cached != null)
                    _cached.Dispose();
                _cached = _searcher.Get();
                _lastQuery = DateTime.Now;
                if (Log.IsDebugEnabled)
                    Log.Debug("Refresh complete");
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing)
                return;
            // A disposed instance is no longer handed out; the next caller gets a new one.
            _instance = null;

            Log.Info("Shutting down ...");
            try
            {
                // Disposes the searcher and the cached rows, logging any failure as a warning.
                if (_searcher != null)
                    _searcher.Dispose();
                if (_cached != null)
                    _cached.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message);
            }
            Log.Info("Shutdown complete");
        }
    }
}
