/*
 * Describes a named counter set and its collection. A set has a required sampling step, an enabled
 * flag that defaults to true, a category that defaults to Other, and a required "counters" child
 * listing counter names. Those names point at counter definitions kept elsewhere in the monitoring
 * section. The parameterless constructor gives the set an empty reference list and the Other
 * category. The named constructor stores the name through the base class and then sets Step.
 */
using System;
using System.Configuration;

namespace Elratix.Diagnostics.Configuration
{
    public enum CounterSetCategory
    {
        CPU,
        HDD,
        RAM,
        Network,
        Service,
        Other
    }

    public class CounterSetElement : NamedConfigElement
    {
        /// <summary>
        /// This is the constructor the configuration system uses when it creates a set from a file,
        /// as CreateNewElement does.
        /// </summary>
        public CounterSetElement()
        {
            CounterRefs = new CounterRefElementCollection();
            Category = CounterSetCategory.Other;
        }

        public CounterSetElement(string name, TimeSpan step)
            : base(name)
        {
            Step = step;
        }

        [ConfigurationProperty("step", IsRequired = true)]
        public TimeSpan Step
        {
            get { return (TimeSpan)this["step"]; }
            set { this["step"] = value; }
        }

        [ConfigurationProperty("enabled", DefaultValue=true)]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
            set { this["enabled"] = value; }
        }

        [ConfigurationProperty("category", DefaultValue = CounterSetCategory.Other)]
        public CounterSetCategory Category
        {
            get { return (CounterSetCategory)this["category"]; }
            set { this["category"] = value; }
        }

        /// <summary>
        /// List of counter names
        /// </summary>
        [ConfigurationProperty("counters", IsRequired = true)]
        public CounterRefElementCollection CounterRefs
        {
            get { return (CounterRefElementCollection)this["counters"]; }
            protected set { this["counters"] = value; }
        }
    }

    /// <summary>
    /// Sets are keyed and looked up by name through the generic base.
    /// </summary>
    public class CounterSetElementCollection : ConfigElementCollection<CounterSetElement>
    {
    }
}
