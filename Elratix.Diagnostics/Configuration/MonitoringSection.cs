/*
 * Root configuration section with three children: counter definitions as provider settings,
 * counter sets that refer to those definitions by name, and storage settings. The constructor
 * assigns empty instances, so a section built in code, as MonitorConfiguration does, has non-null
 * collections before any file is read.
 */
using System.Configuration;

namespace Elratix.Diagnostics.Configuration
{
    public class MonitoringSection : ConfigurationSection
    {
        public MonitoringSection()
        {
            Counters = new ProviderSettingsCollection();
            CounterSets = new CounterSetElementCollection();
            Storage = new StorageElement();
        }

        [ConfigurationProperty("counters")]
        public ProviderSettingsCollection Counters
        {
            get { return (ProviderSettingsCollection)this["counters"]; }
            protected set { this["counters"] = value; }
        }

        [ConfigurationProperty("counterSets")]
        public CounterSetElementCollection CounterSets
        {
            get { return (CounterSetElementCollection)this["counterSets"]; }
            protected set { this["counterSets"] = value; }
        }

        /// <summary>
        /// Storage providers
        /// </summary>
        [ConfigurationProperty("storage")]
        public StorageElement Storage
        {
            get { return (StorageElement)this["storage"]; }
            protected set { this["storage"] = value; }
        }
    }
}
