/*
 * Drives the RRD storage provider through a PerformanceMonitor whose one set samples total-memory
 * every second. Which database a set name reaches comes from the RRD mappings: test-memory is
 * stored in memory.rrd, test-unmapped is not stored, and test-broken is refused. The first sample
 * creates the database, and rrdtool's info and lastupdate output is then checked against the
 * definition and the sampled value.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Elratix.Diagnostics.Configuration;
using Elratix.Diagnostics.RRD;
using Xunit;

namespace Elratix.Diagnostics.Tests
{
    public class RrdStorageProviderTests
    {
        /// <summary>
        /// Resolved against the working folder, matching the rrd-test data path the databases
        /// section names.
        /// </summary>
        private static readonly string DataPath = Path.GetFullPath("rrd-test");

        /// <summary>
        /// A monitor storing with the RRD provider, whose set samples the calculated total-memory every second.
        /// </summary>
        internal static MonitorConfiguration Configuration(string setName)
        {
            var config = new MonitorConfiguration()
                .AddStorageProvider("rrd", "Elratix.Diagnostics.RRD.RrdStorageProvider, Elratix.Diagnostics.RRD")
                .SetDefaultStorageProvider("rrd");
            var set = new CounterSetElement(setName, TimeSpan.FromSeconds(1));
            config.CounterSets.Add(set);
            config.AddSystemPerfCounter(set, "total-memory");
            return config;
        }

        internal static CounterSetSample FirstSample(PerformanceMonitor monitor)
        {
            var samples = new BlockingCollection<CounterSetSample>();
            // Each call adds another handler, so a monitor is meant to pass through here once.
            monitor.CounterSetUpdate += (sender, e) => samples.Add(e.Sample);
            monitor.Start();
            Assert.True(samples.TryTake(out var sample, 5000));
            monitor.Stop();
            return sample;
        }

        private static string Rrdtool(string command, string file)
        {
            // Runs rrdtool from the PATH and reads all of its output before the process is
            // disposed.
            var info = new ProcessStartInfo("rrdtool", command + " " + file) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var tool = Process.Start(info))
                return tool.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void FirstSampleCreatesDatabaseAndStoresValue()
        {
            var file = Path.Combine(DataPath, "memory.rrd");
            // Removed so that storing the first sample has to create the database anew.
            File.Delete(file);
            CounterSetSample sample;
            using (var monitor = new PerformanceMonitor(Configuration("test-memory")))
                sample = FirstSample(monitor);

            var info = Rrdtool("info", file);
            Assert.Contains("step = 1\n", info);
            Assert.Contains("ds[total].type = \"GAUGE\"", info);
            Assert.Contains("ds[total].minimal_heartbeat = 10", info);
            Assert.Contains("ds[totalKiB].type = \"COMPUTE\"", info);
            Assert.Contains("rra[0].cf = \"LAST\"", info);
            Assert.Contains("rra[1].pdp_per_row = 60", info);
            Assert.Contains("rra[1].xff = 2.5", info);
            // lastupdate prints the timestamp, a colon and the value; the invariant culture gives
            // the same decimal point that rrdtool writes.
            Assert.Contains(": " + sample["total-memory"].ToString(CultureInfo.InvariantCulture) + " ", Rrdtool("lastupdate", file));
        }

        [Fact]
        public void SetWithoutMappingIsNotStored()
        {
            Directory.CreateDirectory(DataPath);
            // A snapshot of the folder, because an unmapped set must leave it exactly as it was.
            var files = Directory.GetFiles(DataPath);

            using (var monitor = new PerformanceMonitor(Configuration("test-unmapped")))
                Assert.True(FirstSample(monitor).ContainsKey("total-memory"));

            Assert.Equal(files, Directory.GetFiles(DataPath));
        }

        [Fact]
        public void RefusedDefinitionRaisesRrdExceptionWithToolMessage()
        {
            var error = Assert.Throws<RrdException>(() => new PerformanceMonitor(Configuration("test-broken")));

            // The RrdException carries rrdtool's own error text, so the reason for the refused
            // definition reaches the caller.
            Assert.Contains("ERROR: failed to parse data source", error.Message);
        }
    }
}
