// Stand-in for the Windows management service's client (System.Management), whose every call throws
// NotImplementedException under Mono. It holds only the members that Elratix.Diagnostics calls, and
// answers their queries from this machine's processes (System.Diagnostics.Process and /proc):
// "select ... from Win32_Process", Win32_PerfFormattedData_PerfProc_Process, and process creation
// and deletion events.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Only "select &lt;list&gt; from &lt;class&gt;" is parsed here, with no where clause, and a
    /// property list of "*" selects nothing, because Get keeps only the names listed; the real
    /// searcher takes any WQL query and returns every property for "*".
    /// </summary>
    public enum ManagementStatus
    {
        Failed,
        Timedout
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message, ManagementStatus errorCode = ManagementStatus.Failed) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; private set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                // An unknown property name throws ManagementException with ErrorCode Failed in
                // this stub; the real ManagementBaseObject reports ManagementStatus.NotFound.
                if (!_properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found: " + propertyName);
                return value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class SelectQuery
    {
        public SelectQuery()
        {
            SelectedProperties = new StringCollection();
        }

        public string ClassName { get; set; }

        public StringCollection SelectedProperties { get; private set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        // Each process's processor time at the previous query, for the processor time used since.
        private Dictionary<uint, ProcessTable.CpuReading> _previousCpu = new Dictionary<uint, ProcessTable.CpuReading>();

        public ManagementObjectSearcher(string queryString) : this(ParseSelect(queryString))
        {
        }

        public ManagementObjectSearcher(SelectQuery query)
        {
            Query = query;
        }

        public SelectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            var cpu = new Dictionary<uint, ProcessTable.CpuReading>();
            var objects = ProcessTable.Rows(Query.ClassName, _previousCpu, cpu)
                .Select(row => new ManagementObject(row
                    .Where(property => Query.SelectedProperties.Contains(property.Key))
                    .ToDictionary(property => property.Key, property => property.Value)))
                .ToList();
            _previousCpu = cpu;
            return new ManagementObjectCollection(objects);
        }

        private static SelectQuery ParseSelect(string queryString)
        {
            var match = Regex.Match(queryString, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ManagementException("Invalid query: " + queryString);
            var query = new SelectQuery { ClassName = match.Groups[2].Value };
            foreach (var property in match.Groups[1].Value.Split(','))
                query.SelectedProperties.Add(property.Trim());
            return query;
        }

        public void Dispose()
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ManagementClass : IDisposable
    {
        public ManagementClass(string path)
        {
            Properties = ProcessTable.Properties(path).Select(name => new PropertyData(name)).ToList();
        }

        public IEnumerable<PropertyData> Properties { get; private set; }

        public void Dispose()
        {
        }
    }

    public class EventQuery
    {
    }

    public class WqlEventQuery : EventQuery
    {
        public string EventClassName { get; set; }

        public string Condition { get; set; }

        public TimeSpan WithinInterval { get; set; }
    }

    public class EventWatcherOptions
    {
        public EventWatcherOptions()
        {
            Timeout = TimeSpan.MaxValue;
        }

        public TimeSpan Timeout { get; set; }
    }

    /// <summary>
    /// Compares the process list every WithinInterval and queues an event for each process that
    /// started (__InstanceCreationEvent) or ended (__InstanceDeletionEvent) since the previous look.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private const string CreationEvent = "__InstanceCreationEvent";
        private readonly WqlEventQuery _query;
        private readonly Queue<ManagementBaseObject> _events = new Queue<ManagementBaseObject>();
        private Dictionary<uint, Dictionary<string, object>> _processes;
        private DateTime _lastLook;

        public ManagementEventWatcher(EventQuery query)
        {
            _query = (WqlEventQuery)query;
            var target = Regex.Match(_query.Condition ?? "", @"^\s*TargetInstance\s+ISA\s+[""'](\w+)[""']\s*$", RegexOptions.IgnoreCase);
            if ((_query.EventClassName != CreationEvent && _query.EventClassName != "__InstanceDeletionEvent") ||
                target.Groups[1].Value != ProcessTable.ProcessClass)
                throw new ManagementException("Unsupported event query");
            Options = new EventWatcherOptions();
        }

        public EventWatcherOptions Options { get; private set; }

        public void Start()
        {
            _processes = LookAtProcesses();
        }

        public ManagementBaseObject WaitForNextEvent()
        {
            var waited = Stopwatch.StartNew();
            while (_events.Count == 0)
            {
                var untilLook = _lastLook + _query.WithinInterval - DateTime.UtcNow;
                var untilTimeout = Options.Timeout - waited.Elapsed;
                if (untilLook > untilTimeout)
                {
                    if (untilTimeout > TimeSpan.Zero)
                        Thread.Sleep(untilTimeout);
                    throw new ManagementException("Timed out", ManagementStatus.Timedout);
                }
                if (untilLook > TimeSpan.Zero)
                    Thread.Sleep(untilLook);

                var processes = LookAtProcesses();
                var before = _query.EventClassName == CreationEvent ? _processes : processes;
                var after = _query.EventClassName == CreationEvent ? processes : _processes;
                foreach (var process in after.Where(process => !before.ContainsKey(process.Key)))
                    _events.Enqueue(new ManagementBaseObject(new Dictionary<string, object> {
                        { "TargetInstance", new ManagementBaseObject(process.Value) } }));
                _processes = processes;
            }
            return _events.Dequeue();
        }

        private Dictionary<uint, Dictionary<string, object>> LookAtProcesses()
        {
            _lastLook = DateTime.UtcNow;
            return ProcessTable.Rows(ProcessTable.ProcessClass, null, null).ToDictionary(row => (uint)row["ProcessId"]);
        }

        /// <summary>
        /// Stop only drops the queued events and keeps the process snapshot, so a later
        /// WaitForNextEvent goes on comparing against it; the real Stop cancels the event
        /// subscription.
        /// </summary>
        public void Stop()
        {
            _events.Clear();
        }

        /// <summary>
        /// Dispose frees nothing here beyond clearing the queue, whereas the real watcher releases
        /// its subscription and the underlying management objects.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }

    internal static class ProcessTable
    {
        public const string ProcessClass = "Win32_Process";
        public const string PerfClass = "Win32_PerfFormattedData_PerfProc_Process";

        public struct CpuReading
        {
            public TimeSpan Used;
            public DateTime At;
        }

        public static string[] Properties(string className)
        {
            if (className == ProcessClass)
                return new[] { "ProcessId", "CommandLine", "Name" };
            if (className == PerfClass)
                return new[] { "IDProcess", "Name", "PercentProcessorTime", "WorkingSet" };
            throw new ManagementException("Invalid class: " + className);
        }

        /// <summary>
        /// One row a running process. For the performance class, PercentProcessorTime is the processor
        /// time used since the reading in previousCpu (since the process started when it has none), as
        /// a percentage of the time passed; the new readings go into currentCpu.
        /// </summary>
        public static IEnumerable<Dictionary<string, object>> Rows(string className,
            Dictionary<uint, CpuReading> previousCpu, Dictionary<uint, CpuReading> currentCpu)
        {
            Properties(className);
            var rows = new List<Dictionary<string, object>>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var id = (uint)process.Id;
                    if (className == ProcessClass)
                    {
                        var arguments = File.ReadAllText(string.Format("/proc/{0}/cmdline", id)).TrimEnd('\0');
                        rows.Add(new Dictionary<string, object> {
                            { "ProcessId", id }, { "CommandLine", arguments.Replace('\0', ' ') }, { "Name", process.ProcessName } });
                        continue;
                    }

                    var now = new CpuReading { Used = process.TotalProcessorTime, At = DateTime.Now };
                    CpuReading since;
                    if (!previousCpu.TryGetValue(id, out since))
                        since = new CpuReading { Used = TimeSpan.Zero, At = process.StartTime };
                    var passed = Math.Max((now.At - since.At).TotalMilliseconds, 1);
                    currentCpu[id] = now;
                    rows.Add(new Dictionary<string, object> {
                        { "IDProcess", id }, { "Name", process.ProcessName },
                        { "PercentProcessorTime", (ulong)Math.Max(0, Math.Round((now.Used - since.Used).TotalMilliseconds * 100 / passed)) },
                        { "WorkingSet", (ulong)process.WorkingSet64 } });
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is ComponentModel.Win32Exception)
                {
                    // The process ended while it was read.
                }
                finally
                {
                    process.Dispose();
                }
            }
            return rows;
        }
    }
}
