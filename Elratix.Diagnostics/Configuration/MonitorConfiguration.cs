/*
 * Builds an in-memory monitoring section that lists counter definitions, the counter sets that
 * refer to them, and storage providers, and can write it to the executable's config file. Standard
 * creates a fresh instance. It first merges storage settings from the app config, then adds sets
 * for each processor, memory, fixed disks, active network interfaces, system values and service
 * process groups. Every counter goes into one shared Counters collection keyed by name, so a
 * repeated name replaces the earlier definition. Each set gets that name in its CounterRefs at
 * most once. Apply copies the counters and sets into the config file, merges storage into it and
 * saves.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Elratix.Diagnostics.Counters;

namespace Elratix.Diagnostics.Configuration
{
    public class MonitorConfiguration
    {
        /// <summary>
        /// The same section name is used for reading in ReadConfig and for writing in Apply.
        /// </summary>
        private const string ConfigSectionName = "perfMonitor";

        /// <summary>
        /// Every Configure and Add method changes this section through the Counters, CounterSets
        /// and Storage properties.
        /// </summary>
        private readonly MonitoringSection _configSection;

        public MonitorConfiguration()
        {
            _configSection = new MonitoringSection();
        }

        public MonitoringSection ConfigSection => _configSection;

        public static MonitorConfiguration Standard
        {
            get
            {
                // Only storage settings come from the file; counters and sets are always rebuilt
                // by the calls that follow. ConfigureMemory and ConfigureMemoryV1 share four
                // counter names, so the second call replaces those definitions with identical ones
                // and both sets refer to them.
                return new MonitorConfiguration()
                    .ReadConfig()
                    .ConfigureCPU()
                    .ConfigureMemory()
                    .ConfigureMemoryV1()
                    .ConfigureDisk()
                    .ConfigureNetwork()
                    .ConfigureSystemParams()
                    .ConfigureServices();
            }
        }

        public MonitorConfiguration ReadConfig()
        {
            // Forces the section to be reread from disk, so values saved by Apply or by another
            // process are seen instead of a cached copy.
            ConfigurationManager.RefreshSection(ConfigSectionName);

            var configSection = (MonitoringSection)ConfigurationManager.GetSection(ConfigSectionName);
            if (configSection != null)
            {
                // Only storage providers and the default provider are merged. If the section is
                // missing, this instance is left unchanged.
                MergeSectionData(configSection, _configSection);
            }

            return this;
        }

        public MonitorConfiguration Apply()
        {
            // Writes to the executable's own config file, not to a per-user file.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            
            var section = (MonitoringSection)config.Sections[ConfigSectionName];
            if (section == null)
            {
                section = new MonitoringSection();
                config.Sections.Add(ConfigSectionName, section);
            }

            // Counters and sets in the file are replaced wholesale. Storage is merged afterwards,
            // so providers that exist only in the file survive.
            CopySectionData(_configSection, section);
            MergeSectionData(_configSection, section);

            config.Save();
            return this;
        }

        public MonitorConfiguration ConfigureDisk()
        {
            foreach (var driveInfo in DriveInfo.GetDrives())
            {
                // Only fixed drives are covered. The instance is the first character of the drive
                // root, for example "C:\" gives "C".
                if (driveInfo.DriveType == DriveType.Fixed)
                    ConfigureDisk(driveInfo.Name[0].ToString());
            }

            return this;
        }

        public MonitorConfiguration ConfigureDisk(string instance)
        {
            // For instance "C" this yields set "disk-C", counters "readBytes-diskC" and
            // "writeBytes-diskC" read from LogicalDisk instance "C:", and "usedSpace-diskC" whose
            // counterInstance is "C" without the colon.
            var counterSetName = string.Format("disk-{0}", instance);
            // The step is used only when the set is new, but the category below is overwritten on
            // every call.
            var counterSet = GetOrCreateCounterSet(counterSetName, TimeSpan.FromSeconds(SamplingInterval.Typical));
            counterSet.Category = CounterSetCategory.HDD;

            AddSystemPerfCounter(
                counterSet,
                string.Format("readBytes-disk{0}", instance), 
                "LogicalDisk", 
                "Disk Read Bytes/sec",
                string.Format("{0}:", instance));
            
            AddSystemPerfCounter(
                counterSet,
                string.Format("writeBytes-disk{0}", instance), 
                "LogicalDisk", 
                "Disk Write Bytes/sec",
                string.Format("{0}:", instance));

            var parameters = new System.Collections.Specialized.NameValueCollection(1);
            parameters.Add("counterInstance", instance);
            AddPerfCounter(
                counterSet, 
                string.Format("usedSpace-disk{0}", instance),
                typeof(DiskUsedSpaceCounter),
                parameters);
            
            return this;
        }

        public MonitorConfiguration ConfigureMemory()
        {
            var counterSetName = string.Format("memory");
            var counterSet = GetOrCreateCounterSet(counterSetName, TimeSpan.FromSeconds(SamplingInterval.Typical));
            counterSet.Category = CounterSetCategory.RAM;

            // The four counters read the Memory category with no instance. These names are shared
            // with the memory_v1 set.
            AddSystemPerfCounter(counterSet, "used-memory", "Memory", "Committed Bytes");
            AddSystemPerfCounter(counterSet, "free-memory", "Memory", "Available Bytes");
            AddSystemPerfCounter(counterSet, "cached-memory", "Memory", "Cache Bytes");
            AddSystemPerfCounter(counterSet, "limit-memory", "Memory", "Commit Limit");

            return this;
        }

        public MonitorConfiguration ConfigureMemoryV1()
        {
            var counterSetName = string.Format("memory_v1");
            var counterSet = GetOrCreateCounterSet(counterSetName, TimeSpan.FromSeconds(SamplingInterval.Typical));
            counterSet.Category = CounterSetCategory.RAM;

            // Uses the two-argument overload, so "total-memory" has no category or counter name of
            // its own.
            AddSystemPerfCounter(counterSet, "total-memory");
            AddSystemPerfCounter(counterSet, "used-memory", "Memory", "Committed Bytes");
            AddSystemPerfCounter(counterSet, "free-memory", "Memory", "Available Bytes");
            AddSystemPerfCounter(counterSet, "cached-memory", "Memory", "Cache Bytes");
            AddSystemPerfCounter(counterSet, "limit-memory", "Memory", "Commit Limit");

            return this;
        }

        public MonitorConfiguration ConfigureNetwork()
        {
            // Copies the adapters into a list once. Only adapters that are up and not loopback get
            // a set.
            IList<NetworkInterface> networkInterfaceList = new List<NetworkInterface>(NetworkInterface.GetAllNetworkInterfaces());
            for (int i = 0; i < networkInterfaceList.Count; ++i)
            {
                NetworkInterface networkInterface = networkInterfaceList[i];
                if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    ConfigureNetworkInterface(networkInterface);
                }
            }

            return this;
        }

        public MonitorConfiguration ConfigureNetworkInterface(NetworkInterface networkInterface)
        {
            // The set takes the adapter name unchanged, while counter names drop its spaces. For
            // example, "Local Area Connection" gives set "Local Area Connection" and counter
            // "readBytes-LocalAreaConnection". counterInstance keeps the original name with its
            // spaces.
            var counterSetName = string.Format("{0}", networkInterface.Name);
            var counterSet = GetOrCreateCounterSet(counterSetName, TimeSpan.FromSeconds(SamplingInterval.Typical));
            counterSet.Category = CounterSetCategory.Network;

            var adapterName = networkInterface.Name.Replace(" ", "");

            // Each counter gets its own parameter collection holding the instance and the counter
            // name that NetworkInterfaceCounter receives.
            var parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("counterInstance", networkInterface.Name);
            parameters.Add("counterName", "Bytes Received/sec");
            AddPerfCounter(
                counterSet,
                string.Format("readBytes-{0}", adapterName),
                typeof(NetworkInterfaceCounter),
                parameters);

            parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("counterInstance", networkInterface.Name);
            parameters.Add("counterName", "Bytes Sent/sec");
            AddPerfCounter(
                counterSet,
                string.Format("writeBytes-{0}", adapterName),
                typeof(NetworkInterfaceCounter),
                parameters);

            parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("counterInstance", networkInterface.Name);
            parameters.Add("counterName", "Current Bandwidth");
            AddPerfCounter(
                counterSet,
                string.Format("limit-{0}", adapterName),
                typeof(NetworkInterfaceCounter),
                parameters);

            return this;
        }

        public MonitorConfiguration ConfigureSystemParams()
        {
            var counterSetName = string.Format("system");
            var counterSet = GetOrCreateCounterSet(counterSetName, TimeSpan.FromSeconds(SamplingInterval.Typical));
            // Swap paging and process count share one set in the Other category.
            counterSet.Category = CounterSetCategory.Other;

            AddSystemPerfCounter(counterSet, "swapIn", "Memory", "Pages Input/sec");
            AddSystemPerfCounter(counterSet, "swapOut", "Memory", "Pages Output/sec");
            AddSystemPerfCounter(counterSet, "processCount", "System", "Processes");

            return this;
        }

        public MonitorConfiguration ConfigureCPU()
        {
            // One set per logical processor. For example, 4 processors give sets cpu-0 to cpu-3.
            for (int i=0; i<Environment.ProcessorCount; ++i)
            {
                ConfigureCPU(i.ToString());
            }
            
            return this;
        }

        public MonitorConfiguration ConfigureCPU(string cpuNumber)
        {
            // For "0" this gives set "cpu-0" and counters "user-cpuTime0", "privileged-cpuTime0",
            // "interrupt-cpuTime0" and "idle-cpuTime0", each reading Processor instance "0".
            var counterSetName = string.Format("cpu-{0}", cpuNumber);
            var counterSet = GetOrCreateCounterSet(counterSetName, TimeSpan.FromSeconds(SamplingInterval.Typical));
            counterSet.Category = CounterSetCategory.CPU;

            AddSystemPerfCounter(counterSet,
                                 string.Format("user-cpuTime{0}", cpuNumber), 
                                 "Processor", "% User Time",
                                 cpuNumber);

            AddSystemPerfCounter(counterSet,
                                 string.Format("privileged-cpuTime{0}", cpuNumber),
                                 "Processor", "% Privileged Time",
                                 cpuNumber);

            AddSystemPerfCounter(counterSet,
                                 string.Format("interrupt-cpuTime{0}", cpuNumber),
                                 "Processor", "% Interrupt Time",
                                 cpuNumber);

            AddSystemPerfCounter(counterSet,
                                 string.Format("idle-cpuTime{0}", cpuNumber),
                                 "Processor", "% Idle Time",
                                 cpuNumber);

            return this;
        }

        public MonitorConfiguration ConfigureServices()
        {
            // Each group is identified only by the regular expression passed as processMatch,
            // which ServiceResourceUsageCounter receives.
            ConfigureService("Web", @"PleskPHP.+\\php-cgi\.exe|w3wp\.exe(|[ '""].*?) -ap (?!""PleskControlPanel"")");
            ConfigureService("Mail", @"MEIMAPS\.exe|MELSC\.exe|MEMTA\.exe|MEPOC\.exe|MEPOPS\.exe|MESMTPC\.exe|MailService\.exe|cal\.exe|control\.exe|im\.exe|pop3\.exe|smtp\.exe|hMailServer\.exe|MDaemon\.exe|CGServer\.exe|CGStarter\.exe");
            ConfigureService("MySql", @"mysqld\.exe.+ (?!PleskSQLServer)");
            ConfigureService("Panel", @"admin\\engine\\php-cgi\.exe|w3wp\.exe(|[ '""].*?) -ap ""PleskControlPanel""");

            return this;
        }

        public MonitorConfiguration ConfigureService(string name, string processMatch)
        {
            var counterSetName = string.Format("service-{0}", name);
            // The set is created with the typical step, and the next line forces 30 seconds even
            // for a set that already existed.
            var counterSet = GetOrCreateCounterSet(counterSetName, TimeSpan.FromSeconds(SamplingInterval.Typical));
            counterSet.Step = TimeSpan.FromSeconds(30);
            counterSet.Category = CounterSetCategory.Service;
            

            // For "Web" this gives set "service-Web" with counters "cpuTime-Web" and
            // "usedMemory-Web", which share one process pattern.
            var counterName = string.Format("cpuTime-{0}", name);
            var parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("processMatch", processMatch);
            parameters.Add("counterName", "PercentProcessorTime");
            AddPerfCounter(
                 counterSet,
                counterName,
                typeof(ServiceResourceUsageCounter),
                parameters);

            counterName = string.Format("usedMemory-{0}", name);
            parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("processMatch", processMatch);
            parameters.Add("counterName", "WorkingSet");
            AddPerfCounter(
                counterSet,
                counterName,
                typeof(ServiceResourceUsageCounter),
                parameters);

            return this;
        }

        public MonitorConfiguration AddPerfCounter(
                CounterSetElement counterSet, string name,
                Type counterType,
                System.Collections.Specialized.NameValueCollection parameters)
        {
            // Builds "Namespace.TypeName, AssemblyName" with no version or key, which is enough to
            // reload the type by name from the same assembly.
            var typeString = string.Format("{0}.{1}, {2}", counterType.Namespace, counterType.Name, counterType.Assembly.GetName().Name);
            return AddPerfCounter(counterSet, name, typeString, parameters);
        }

        public MonitorConfiguration AddPerfCounter(
                CounterSetElement counterSet, string name,
                string type,
                System.Collections.Specialized.NameValueCollection parameters)
        {
            var counter = new ProviderSettings(name, type);
            // Parameter values are copied one by one into the provider's own collection.
            foreach (var key in parameters.AllKeys)
            {
                counter.Parameters.Add(key, parameters[key]);
            }
           
            // Removing first means a repeated name replaces the earlier definition instead of
            // adding a second entry.
            Counters.Remove(name);
            Counters.Add(counter);

            // The check keeps the set's reference list free of duplicates when a Configure method
            // runs more than once.
            if (!counterSet.CounterRefs.Contains(name))
                counterSet.CounterRefs.Add(name);

            return this;
        }

        public MonitorConfiguration AddSystemPerfCounter(
                CounterSetElement counterSet, 
                string name)
        {
            // An empty category and counter name register a calculated counter, found by this name.
            AddSystemPerfCounter(name, string.Empty, string.Empty);

            if (!counterSet.CounterRefs.Contains(name))
                counterSet.CounterRefs.Add(name);

            return this;
        }

        public MonitorConfiguration AddSystemPerfCounter(
                CounterSetElement counterSet, 
                string name,
                string counterCategory,
                string counterName)
        {
            // Registers the definition, then links it to the set once, as the other set-aware
            // overloads do.
            AddSystemPerfCounter(name, counterCategory, counterName);

            if (!counterSet.CounterRefs.Contains(name))
                counterSet.CounterRefs.Add(name);

            return this;
        }

        public MonitorConfiguration AddSystemPerfCounter(
                CounterSetElement counterSet, 
                string name,
                string counterCategory,
                string counterName,
                string counterInstance)
        {
            AddSystemPerfCounter(name, counterCategory, counterName, counterInstance);

            if (!counterSet.CounterRefs.Contains(name))
                counterSet.CounterRefs.Add(name);

            return this;
        }

        public MonitorConfiguration AddSystemPerfCounter(
                string name,
                string counterCategory,
                string counterName)
        {
            // Every system counter is stored as a PerfCounter provider. Its category, counter name
            // and optional instance travel as parameters.
            var pcType = typeof(PerfCounter);
            var pcName = string.Format("{0}.{1}, {2}", pcType.Namespace, pcType.Name, pcType.Assembly.GetName().Name);

            var counter = new ProviderSettings(name, pcName);
            counter.Parameters.Add("counterCategory", counterCategory);
            counter.Parameters.Add("counterName", counterName);

            // Replaces any counter with the same name, as AddPerfCounter does.
            Counters.Remove(name);
            Counters.Add(counter);

            return this;
        }

        public MonitorConfiguration AddSystemPerfCounter(
                string name,
                string counterCategory,
                string counterName,
                string counterInstance)
        {
            var pcType = typeof (PerfCounter);
            var pcName = string.Format("{0}.{1}, {2}", pcType.Namespace, pcType.Name, pcType.Assembly.GetName().Name);
            
            var counter = new ProviderSettings(name, pcName);
            counter.Parameters.Add("counterCategory", counterCategory);
            counter.Parameters.Add("counterName", counterName);
            // This overload differs from the three-argument one only in adding the instance
            // parameter.
            counter.Parameters.Add("counterInstance", counterInstance);

            Counters.Remove(name);
            Counters.Add(counter);

            return this;
        }

        public MonitorConfiguration AddStorageProvider(string name, string type)
        {
            // Added without removing a provider of the same name, unlike counter registration.
            Storage.Providers.Add(new ProviderSettings(name, type));
            return this;
        }

        public MonitorConfiguration SetDefaultStorageProvider(string name)
        {
            // The name is not checked against the registered providers.
            Storage.DefaultProvider = name;
            return this;
        }

        /// <summary>
        /// These properties expose the live collections of the section; changes through them change
        /// what Apply writes.
        /// </summary>
        public ProviderSettingsCollection Counters => _configSection.Counters;

        public CounterSetElementCollection CounterSets => _configSection.CounterSets;

        public StorageElement Storage => _configSection.Storage;

        private CounterSetElement GetOrCreateCounterSet(string setName, TimeSpan step )
        {
            // Lookup goes through the collection indexer, a case-sensitive linear scan. An
            // existing set is returned as it is, so its step and enabled flag are kept.
            var set = CounterSets[setName];
            
            if (set == null)
            {
                set = new CounterSetElement(setName, step);
                // New sets always start enabled, whatever a file might later hold for another set.
                set.Enabled = true;
                CounterSets.Add(set);
            }

            return set;
        }

        private static void MergeSectionData(MonitoringSection from, MonitoringSection to)
        {
            // Providers in the source replace providers of the same name in the target; providers
            // found only in the target remain.
            foreach (ProviderSettings configSettings in from.Storage.Providers)
            {
                to.Storage.Providers.Remove(configSettings.Name);
                to.Storage.Providers.Add(configSettings);
            }
            // Overwritten even when the source has no default set.
            to.Storage.DefaultProvider = from.Storage.DefaultProvider;
        }

        private static void CopySectionData(MonitoringSection src, MonitoringSection dst)
        {
            // Anything only in the target is lost: both collections are cleared before the source
            // entries are added.
            dst.Counters.Clear();
            foreach (ProviderSettings config in src.Counters)
                dst.Counters.Add(config);

            dst.CounterSets.Clear();
            foreach (CounterSetElement config in src.CounterSets)
                dst.CounterSets.Add(config);
        }
    }
}
