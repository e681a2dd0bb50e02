/*
 * Exercises counters on their own and a CounterSet that samples them. Each counter gets its
 * parameters through Intialize, then its Value is read. Some failures surface at initialization
 * (an unregistered category, an unknown interface or property) and others only when Value is read
 * (an unknown calculated name). The service counters learn of processes through periodic polling,
 * so their checks retry through Eventually.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading;
using Elratix.Diagnostics.Counters;
using Xunit;

namespace Elratix.Diagnostics.Tests
{
    public class CounterSetTests
    {
        [Fact]
        public void UpdateCarriesOnlyCountersThatProducedValue()
        {
            // A PerfCounter with no parameters is a calculated counter chosen by name;
            // total-memory is one, while unknown-memory yields no value.
            var memory = new PerfCounter("total-memory");
            memory.Intialize(new NameValueCollection());
            var unknown = new PerfCounter("unknown-memory");
            unknown.Intialize(new NameValueCollection());
            // Update is raised on the set's own sampling thread, and the blocking collection lets
            // the test thread wait for it.
            var samples = new BlockingCollection<CounterSetSample>();
            using (var set = new CounterSet("test", TimeSpan.FromMilliseconds(200)))
            {
                set.Counters.Add(memory);
                set.Counters.Add(unknown);
                // A name that appears twice keeps its first value, and sampling goes on.
                set.Counters.Add(memory);
                set.Update += (sender, e) => samples.Add(e.Sample);

                set.Start();

                // The first sample is due after one 200 ms step; 5000 ms leaves ample margin.
                Assert.True(samples.TryTake(out var sample, 5000));
                Assert.True(sample["total-memory"] > 0);
                Assert.False(sample.ContainsKey("unknown-memory"));
            }
        }
    }

    public class CounterTests
    {
        /// <summary>
        /// The parameters come as alternating names and values, so ("counterInstance", "/") adds
        /// one entry; an odd count would index past the end.
        /// </summary>
        private static T Initialized<T>(T counter, params string[] parameters) where T : IPerformanceCounter
        {
            var collection = new NameValueCollection();
            for (int i = 0; i < parameters.Length; i += 2)
                collection.Add(parameters[i], parameters[i + 1]);
            counter.Intialize(collection);
            return counter;
        }

        [Fact]
        public void PerfCounterReadsSystemAndCalculatedCounters()
        {
            var user = Initialized(new PerfCounter("user"),
                "counterCategory", "Processor", "counterName", "% User Time", "counterInstance", "0");
            var memory = Initialized(new PerfCounter("total-memory"));

            // A percentage is measured over the time since the previous read; a set reads on its step.
            Thread.Sleep(1000);
            Assert.InRange(user.Value, 0, 100);
            // The calculated total-memory counter reports the same byte count as the Visual Basic
            // ComputerInfo class.
            Assert.Equal(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory, memory.Value);
        }

        [Fact]
        public void PerfCounterRefusesUnknownCalculatedNameAndUnregisteredCategory()
        {
            var unknown = Initialized(new PerfCounter("unknown-memory"));

            Assert.Throws<PerformanceCounterException>(() => unknown.Value);
            // An unknown calculated name fails only when Value is read, while a category that is
            // not registered already fails in Intialize.
            Assert.Throws<ArgumentException>(() => Initialized(new PerfCounter("used-memory"),
                "counterCategory", "Memory", "counterName", "Committed Bytes"));
        }

        [Fact]
        public void DiskUsedSpaceCounterReadsUsedBytes()
        {
            // counterInstance is the mount point whose used bytes are read.
            var counter = Initialized(new DiskUsedSpaceCounter("usedSpace-disk/"), "counterInstance", "/");

            Assert.True(counter.Value > 0);
        }

        [Fact]
        public void NetworkInterfaceCounterFindsInterfaceByName()
        {
            // lo is the loopback interface, present on Linux machines, so the lookup by name has
            // something to find.
            var counter = Initialized(new NetworkInterfaceCounter("readBytes-lo"),
                "counterName", "Bytes Received/sec", "counterInstance", "lo");

            Assert.True(counter.Value >= 0);
            Assert.Throws<ArgumentException>(() => Initialized(new NetworkInterfaceCounter("readBytes-none"),
                "counterName", "Bytes Received/sec", "counterInstance", "no-such-interface"));
        }
    
        [Fact]
        public void ServiceResourceUsageCounterSumsMatchingProcessesFromStartToEnd()
        {
            // A monitor's Dispose disposes the shared process monitors; counters made after it get new ones.
            new PerformanceMonitor(RrdStorageProviderTests.Configuration("test-unmapped")).Dispose();
            // The random fraction makes the command line unique, for example "sleep 3600
            // 0.123456789", so only this process matches; the dot is escaped because processMatch
            // is a regular expression.
            var argument = "3600 0." + new Random().Next(100000000, 999999999);
            var pattern = "sleep " + argument.Replace(".", @"\.");
            var memory = Initialized(new ServiceResourceUsageCounter("usedMemory-test"),
                "processMatch", pattern, "counterName", "WorkingSet");
            var cpu = Initialized(new ServiceResourceUsageCounter("cpuTime-test"),
                "processMatch", pattern, "counterName", "PercentProcessorTime");
            using (var sleep = Process.Start("sleep", argument))
            {
                // The counter sees the new process only after the next process event or data
                // query, so the check is retried rather than made once.
                Assert.True(Eventually(() => memory.Value > 0));
                Assert.True(cpu.Value >= 0);

                sleep.Kill();
                sleep.WaitForExit();
                // Once the deletion is noticed, no matching process remains and the working set
                // sum falls to 0.
                Assert.True(Eventually(() => memory.Value == 0));
            }
        }

        [Fact]
        public void ServiceResourceUsageCounterRefusesUnknownProperty()
        {
            Assert.Throws<CounterInitializationException>(() => Initialized(new ServiceResourceUsageCounter("bad"),
                "processMatch", "sleep", "counterName", "NoSuchProperty"));
        }

        // Process events come in every 10 s and process data is queried again every 9.5 s.
        internal static bool Eventually(Func<bool> condition)
        {
            // Polls every 500 ms for up to 40 s (80 tries), longer than the 10 s event and 9.5 s
            // query periods together.
            for (var waited = 0; waited < 40000; waited += 500)
            {
                if (condition())
                    return true;
                Thread.Sleep(500);
            }
            return false;
        }
    }
}
