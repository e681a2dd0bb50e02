/*
 * Runs PerformanceMonitor over configurations that RrdStorageProviderTests builds, listening to
 * CounterSetUpdate. It checks that samples flow only between Start and Stop and that Dispose, not
 * Stop, shuts the storage provider down. It also checks that counters that fail to load are
 * skipped while their set still samples, that sets left with no counters or disabled publish
 * nothing, and that an unknown storage type is refused at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using Elratix.Diagnostics.Configuration;
using Elratix.Diagnostics.RRD;
using Xunit;

namespace Elratix.Diagnostics.Tests
{
    public class PerformanceMonitorTests
    {
        /// <summary>
        /// The RRD provider, counting its shutdowns.
        /// </summary>
        public class ShutdownCountingProvider : RrdStorageProvider
        {
            /// <summary>
            /// Static because the monitor creates the provider itself from the type name; the test
            /// compares counts before and after.
            /// </summary>
            public static int Shutdowns;

            public ShutdownCountingProvider(string name) : base(name)
            {
            }

            protected override void OnShutdown()
            {
                Shutdowns++;
            }
        }

        [Fact]
        public void MonitorRelaysSamplesFromStartToStopAndShutsProviderDown()
        {
            var config = RrdStorageProviderTests.Configuration("test-memory");
            config.Storage.Providers["rrd"].Type = typeof(ShutdownCountingProvider).AssemblyQualifiedName;
            var samples = new BlockingCollection<string>();
            // Taken first, since other tests may also have shut providers of this type down.
            var shutdowns = ShutdownCountingProvider.Shutdowns;
            using (var monitor = new PerformanceMonitor(config))
            {
                monitor.CounterSetUpdate += (sender, e) => samples.Add(((ICounterSet)sender).Name);
                monitor.Start();
                Assert.True(samples.TryTake(out var setName, 5000));
                Assert.Equal("test-memory", setName);

                monitor.Stop();
                // Drops samples raised before Stop returned, so only later ones could fail the
                // next check.
                while (samples.TryTake(out setName))
                {
                }
                // 2500 ms spans more than two 1 s steps, so a set still sampling would have added
                // something.
                Assert.False(samples.TryTake(out setName, 2500));
                // Stop leaves the provider running; only Dispose below shuts it down once.
                Assert.Equal(shutdowns, ShutdownCountingProvider.Shutdowns);
            }
            Assert.Equal(shutdowns + 1, ShutdownCountingProvider.Shutdowns);
        }

        [Fact]
        public void BadCountersAreSkippedAndEmptyOrDisabledSetsPublishNothing()
        {
            var config = RrdStorageProviderTests.Configuration("test-rules");
            var rules = config.CounterSets["test-rules"];
            // A type that cannot be loaded and a category that is not registered are both skipped,
            // so the set still samples total-memory.
            config.AddPerfCounter(rules, "missing-type", "No.Such.Counter, Nowhere", new NameValueCollection());
            config.AddSystemPerfCounter(rules, "used-memory", "Memory", "Committed Bytes");
            var empty = new CounterSetElement("test-empty", TimeSpan.FromSeconds(1));
            config.CounterSets.Add(empty);
            // Its only counter is skipped, leaving the set empty, so it must publish nothing.
            config.AddSystemPerfCounter(empty, "used-memory", "Memory", "Committed Bytes");
            var disabled = new CounterSetElement("test-disabled", TimeSpan.FromSeconds(1)) { Enabled = false };
            config.CounterSets.Add(disabled);
            config.AddSystemPerfCounter(disabled, "total-memory");
            var samples = new BlockingCollection<Tuple<string, CounterSetSample>>();

            using (var monitor = new PerformanceMonitor(config))
            {
                monitor.CounterSetUpdate += (sender, e) => samples.Add(Tuple.Create(((ICounterSet)sender).Name, e.Sample));
                monitor.Start();
                // About three 1 s steps, enough for several samples from test-rules.
                System.Threading.Thread.Sleep(3000);
            }

            Assert.NotEmpty(samples);
            Assert.All(samples, sample => Assert.Equal("test-rules", sample.Item1));
            Assert.All(samples, sample => Assert.Equal(new[] { "total-memory" }, sample.Item2.Keys.ToArray()));
        }

        [Fact]
        public void StorageTypeNotFoundIsRefused()
        {
            var config = new MonitorConfiguration().AddStorageProvider("none", "No.Such.Provider, Nowhere").SetDefaultStorageProvider("none");

            Assert.Throws<ConfigurationErrorsException>(() => new PerformanceMonitor(config));
        }
    }
}
