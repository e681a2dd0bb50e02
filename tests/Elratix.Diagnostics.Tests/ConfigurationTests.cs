/*
 * Checks that MonitorConfiguration's Configure helpers build counter sets and counters with the
 * expected names, types and parameters. They also check that adding a counter under a name already
 * used replaces it, and that Apply writes the storage settings into the domain's configuration
 * file, where a second domain reads them back. The RRD tests load the databases and mappings
 * sections from the run's application configuration, and they check that a database with no data
 * sources is refused when its section is read.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using Elratix.Diagnostics.Configuration;
using Elratix.Diagnostics.RRD;
using Elratix.Diagnostics.RRD.Configuration;
using Xunit;

namespace Elratix.Diagnostics.Tests
{
    public class MonitorConfigurationTests
    {
        [Fact]
        public void ConfigureCpuBuildsSetOfProcessorCounters()
        {
            // The instance "0" shows up three ways: in the set name cpu-0, appended to each
            // counter name, and as the counterInstance parameter.
            var config = new MonitorConfiguration().ConfigureCPU("0");

            var set = config.CounterSets["cpu-0"];
            Assert.Equal(CounterSetCategory.CPU, set.Category);
            Assert.Equal(TimeSpan.FromSeconds(SamplingInterval.Typical), set.Step);
            // Assert.Equal compares sequences, so this also fixes the order in which ConfigureCPU
            // adds the references.
            Assert.Equal(new[] { "user-cpuTime0", "privileged-cpuTime0", "interrupt-cpuTime0", "idle-cpuTime0" },
                         set.CounterRefs.Cast<CounterRefElement>().Select(counterRef => counterRef.Name));
            var user = config.Counters["user-cpuTime0"];
            Assert.Equal("Elratix.Diagnostics.PerfCounter, Elratix.Diagnostics", user.Type);
            Assert.Equal("Processor", user.Parameters["counterCategory"]);
            Assert.Equal("% User Time", user.Parameters["counterName"]);
            Assert.Equal("0", user.Parameters["counterInstance"]);
        }

        [Fact]
        public void ConfigureServiceSamplesEveryThirtySeconds()
        {
            // "Web" names the set and its counters, and "httpd" is the pattern that the service
            // counters use to pick processes.
            var config = new MonitorConfiguration().ConfigureService("Web", "httpd");

            var set = config.CounterSets["service-Web"];
            Assert.Equal(TimeSpan.FromSeconds(30), set.Step);
            Assert.Equal(CounterSetCategory.Service, set.Category);
            Assert.Equal("WorkingSet", config.Counters["usedMemory-Web"].Parameters["counterName"]);
            Assert.Equal("httpd", config.Counters["cpuTime-Web"].Parameters["processMatch"]);
        }

        [Fact]
        public void SecondAddPerfCounterReplacesDefinitionAndKeepsOneReference()
        {
            var config = new MonitorConfiguration().ConfigureDisk("/");
            var set = config.CounterSets["disk-/"];
            var parameters = new NameValueCollection { { "counterInstance", "/tmp" } };

            // The name is the one ConfigureDisk already used, so the new type and parameters must
            // replace the definition without a second reference in the set.
            config.AddPerfCounter(set, "usedSpace-disk/", "Some.Counter, Some.Assembly", parameters);

            Assert.Equal(1, set.CounterRefs.Cast<CounterRefElement>().Count(counterRef => counterRef.Name == "usedSpace-disk/"));
            Assert.Equal("Some.Counter, Some.Assembly", config.Counters["usedSpace-disk/"].Type);
            Assert.Equal("/tmp", config.Counters["usedSpace-disk/"].Parameters["counterInstance"]);
        }

        [Fact]
        public void ApplyWritesStorageSettingsThatReadConfigBringsBack()
        {
            // The test rewrites the running domain's own configuration file, so the finally block
            // puts back this text; without that, later tests would read the applied storage
            // settings.
            var file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var original = File.ReadAllText(file);
            // Mono caches the configuration file per application domain, so a fresh domain reads it back.
            var reader = AppDomain.CreateDomain("reader", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                new MonitorConfiguration()
                    .ConfigureCPU("0")
                    .AddStorageProvider("applied", "Some.Provider, Some.Assembly")
                    .SetDefaultStorageProvider("applied")
                    .Apply();

                // The providers stand directly inside the storage element, as the default collection.
                Assert.Matches("<storage defaultProvider=\"applied\">\\s*<add name=\"applied\"", File.ReadAllText(file));
                // DoCallBack runs ReadStorage inside the reader domain, and its results come back
                // as plain strings and numbers through the domain's data slots.
                reader.DoCallBack(ReadStorage);

                Assert.Equal("applied", reader.GetData("defaultProvider"));
                Assert.Equal("Some.Provider, Some.Assembly", reader.GetData("providerType"));
                // ConfigureCPU added a set, yet the read-back configuration has none, so Apply is
                // expected to carry only the storage settings into the file.
                Assert.Equal(0, reader.GetData("counterSets"));
            }
            finally
            {
                // The reader is unloaded before the file is restored, so it can hold no cached
                // copy for later use.
                AppDomain.Unload(reader);
                File.WriteAllText(file, original);
            }
        }

        /// <summary>
        /// Static, so the cross-domain callback carries no instance of the test class into the
        /// other domain.
        /// </summary>
        private static void ReadStorage()
        {
            var config = new MonitorConfiguration().ReadConfig();
            AppDomain.CurrentDomain.SetData("defaultProvider", config.Storage.DefaultProvider);
            AppDomain.CurrentDomain.SetData("providerType", config.Storage.Providers["applied"].Type);
            AppDomain.CurrentDomain.SetData("counterSets", config.CounterSets.Count);
        }
    }

    public class RrdConfigurationTests
    {
        [Fact]
        public void SectionsLoadDatabasesAndMappings()
        {
            // Both sections come from the run's application configuration file, under the names
            // that RrdStorageProvider defines.
            var databases = (DatabasesSection)ConfigurationManager.GetSection(RrdStorageProvider.DatabasesSectionName);
            var mappings = (RrdMappingsSection)ConfigurationManager.GetSection(RrdStorageProvider.MappingsSectionName);

            var database = databases.Databases["memory"];
            Assert.Equal("rrd-test", databases.DataPath);
            Assert.Equal(TimeSpan.FromSeconds(1), database.Step);
            var total = database.DataSources["total"];
            Assert.Equal(RrdDataType.Gauge, total.DataType);
            Assert.Equal(TimeSpan.FromSeconds(10), total.Heartbeat);
            Assert.Equal(0, total.Minimum);
            Assert.Null(total.Maximum);
            // In RRD's reverse Polish notation this divides total by 1024, so a total of 2048
            // bytes reads as 2 KiB.
            Assert.Equal("total,1024,/", database.DataSources["totalKiB"].RpnExpression);
            var hour = database.Archives["hour"];
            Assert.Equal(RrdConsolidationFunction.Average, hour.ConsolidationFunction);
            Assert.Equal(0.25, hour.XFilesFactor);
            Assert.Equal(60, hour.Steps);
            Assert.Equal(24, hour.Rows);
            Assert.Equal(0.5, database.Archives["recent"].XFilesFactor);
            var mapping = mappings.CounterSets["test-memory"];
            Assert.Equal("memory", mapping.DatabaseName);
            Assert.Equal("total", mapping.Counters["total-memory"].DataSourceName);
        }

        [Fact]
        public void DatabaseWithoutDataSourcesIsRefused()
        {
            // A minimal configuration that registers only the rrdDatabases section by its
            // assembly-qualified type name, so the section class loads without the application's
            // own settings.
            var file = Path.GetTempFileName();
            File.WriteAllText(file,
                "<configuration><configSections><section name=\"rrdDatabases\" type=\"" + typeof(DatabasesSection).AssemblyQualifiedName + "\" /></configSections>" +
                "<rrdDatabases><add name=\"empty\" step=\"00:00:10\"><dataSources /><archives><add name=\"a\" consolidationFunction=\"Max\" steps=\"1\" rows=\"10\" /></archives></add></rrdDatabases></configuration>");
            var config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);

            // Opening the mapped file succeeds; the missing data sources are found only when
            // GetSection deserializes and validates the section.
            var error = Assert.Throws<ConfigurationErrorsException>(() => config.GetSection("rrdDatabases"));
            Assert.Contains("datasource", error.Message);
            File.Delete(file);
        }
    }
}
