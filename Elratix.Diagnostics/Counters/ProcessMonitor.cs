/*
 * Keeps a map from process id to command line for the running processes, so that processes can be
 * found by matching their command line against a regular expression. The constructor fills the map
 * from a WMI query of Win32_Process. It then starts two WMI event watchers, one that adds an entry
 * for each created process and one that removes the entry for each ended process, with WMI polling
 * every 10 seconds. Map updates and the match scan both take _syncRoot, so event handling and
 * lookups can run concurrently. Instance hands out one shared object, created on first use.
 */
using System.Collections.Generic;
using System.Management;
using System;
using log4net;

namespace Elratix.Diagnostics.Counters
{
    internal class ProcessMonitor : System.ComponentModel.Component
    {
        private static ProcessMonitor _instance;
        private static readonly object InstanceLock = new object();
        private static ILog Log = LogManager.GetLogger(typeof(ProcessMonitor));

        private readonly object _syncRoot = new object();
        /// <summary>
        /// Maps process id to command line. Process id 0 and processes with an empty or null
        /// command line are never added.
        /// </summary>
        private readonly Dictionary<uint, string> _processCommanLineMap = new Dictionary<uint, string>();

        private readonly WmiEventWatcher _newProcessWatcher;
        private readonly WmiEventWatcher _stopedProcessWatcher;

        public static ProcessMonitor Instance
        {
            get
            {
                // Double-checked creation: the unlocked test skips the lock once the instance
                // exists, and the locked test keeps two threads from both constructing one.
                if (_instance == null)
                    lock (InstanceLock)
                        if (_instance == null)
                            _instance = new ProcessMonitor();
                return _instance;
            }
        }

        public ProcessMonitor()
        {
            Log.Info("Initializing ...");
            //Call process enumeration
            using (var listSearcher = new ManagementObjectSearcher("select ProcessId, CommandLine from Win32_Process"))
            using (var processes = listSearcher.Get())
                foreach (ManagementObject processInfo in processes)
                    using (processInfo)
                        MapProcessCommandLine((uint)processInfo["ProcessId"], (string)processInfo["CommandLine"]);
            
            //Subscribe for process creation
            var creationQuery = new WqlEventQuery()
                                    {
                                        EventClassName = "__InstanceCreationEvent",  
                                        Condition = "TargetInstance ISA \"Win32_Process\"",
                                        WithinInterval = TimeSpan.FromSeconds(10)
                                    };
            // WithinInterval sets WMI's polling period for the creation events. A new process can
            // therefore be mapped up to 10 s after it starts, and a process that lives for less
            // than that may be missed.
            _newProcessWatcher = new WmiEventWatcher(creationQuery);
            _newProcessWatcher.NewEvent += OnNewProcessCreated;
            _newProcessWatcher.Start();


            var deletionQuery = new WqlEventQuery()
                {
                    EventClassName = "__InstanceDeletionEvent",
                    Condition = "TargetInstance ISA \"Win32_Process\"",
                    WithinInterval = TimeSpan.FromSeconds(10)
                };
            _stopedProcessWatcher = new WmiEventWatcher(deletionQuery);
            _stopedProcessWatcher.NewEvent += OnProcessStoped;
            _stopedProcessWatcher.Start();
            Log.Info("Initialized");
        }

        private void OnNewProcessCreated(object sender, WmiEventArgs e)
        {
            using (var processObj = (ManagementBaseObject) e.EventObject["TargetInstance"])
            {
                // The (uint) unboxing depends on ProcessId arriving as a UInt32, which is its type
                // in the Win32_Process class.
                var processId = (uint) processObj["ProcessId"];
                // CommandLine can be null, in which case MapProcessCommandLine skips the process.
                var commandLine = (string) processObj["CommandLine"];
                if (Log.IsDebugEnabled)
                    Log.DebugFormat("Process {0} [{1}] started", commandLine, processId);
                MapProcessCommandLine(processId, commandLine);
            }
        }

        private void OnProcessStoped(object sender, WmiEventArgs e)
        {
            using (var processObj = (ManagementBaseObject) e.EventObject["TargetInstance"])
            {
                var processId = (uint) processObj["ProcessId"];
                var processName = (string) processObj["Name"];
                if (Log.IsDebugEnabled)
                    Log.DebugFormat("Process {0}[{1}] stopped", processName, processId);
                lock (_syncRoot)
                {
                    // Removing an id that was never mapped, such as one whose command line was
                    // empty, does nothing.
                    _processCommanLineMap.Remove(processId);
                }
            }
        }

        /// <summary>
        /// Adds or overwrites the entry. Overwriting covers an id that a new process reuses before
        /// the removal event for the old process arrives.
        /// </summary>
        private void MapProcessCommandLine(uint processId, string commandLine)
        {
            //NOTE: process 0 (idle) has no name
            if (processId == 0 || String.IsNullOrEmpty(commandLine))
                return;

            lock (_syncRoot)
            {
                _processCommanLineMap[processId] = commandLine;
            }
            if (Log.IsDebugEnabled)
                Log.DebugFormat("Process {0} [{1}] registered", commandLine, processId);
        }

        /// <summary>
        /// Returns the ids of mapped processes whose command line matches processMatch as a
        /// case-insensitive regular expression found anywhere in the string. For example,
        /// "myservice\.exe" matches "C:\svc\MyService.exe -run". An invalid pattern throws
        /// ArgumentException from Regex.
        /// </summary>
        public uint[] GetProcessListByProcessMatch(string processMatch)
        {
            if (processMatch == null)
                throw new ArgumentNullException("processMatch");

            // The list is sized to the whole map, which is the largest number of ids that could
            // match.
            var accum = new List<uint>(_processCommanLineMap.Count);
            lock (_syncRoot)
                foreach (uint processId in _processCommanLineMap.Keys)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(_processCommanLineMap[processId], processMatch, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        accum.Add(processId);
                }
            // When nothing matches, the result is an empty array, and the perf-data sum for it
            // comes out as 0.
            return accum.ToArray();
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
                // Each handler is removed before its watcher is disposed, so later events are not
                // delivered to this instance. Failures are logged as warnings, and the map keeps
                // its entries.
                _newProcessWatcher.NewEvent -= OnNewProcessCreated;
                _newProcessWatcher.Dispose();
                _stopedProcessWatcher.NewEvent -= OnProcessStoped;
                _stopedProcessWatcher.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message);
            }
            Log.Info("Shuttdown complete");
        }
    }
}
