/*
 * Storage settings: a defaultProvider attribute plus providers held as the default collection.
 * Because that collection has the empty property name, provider entries sit directly inside the
 * storage element with no wrapping element. The default name is not checked against the providers.
 */
using System.Configuration;

namespace Elratix.Diagnostics.Configuration
{
    public class StorageElement : ConfigurationElement
    {
        public StorageElement()
        {
            Providers = new ProviderSettingsCollection();
        }

        [ConfigurationProperty("defaultProvider")]
        public string DefaultProvider
        {
            get { return (string)this["defaultProvider"]; }
            set { this["defaultProvider"] = value; }
        }

        [ConfigurationProperty("", IsDefaultCollection = true, IsRequired = true)]
        public ProviderSettingsCollection Providers
        {
            get { return (ProviderSettingsCollection)this[""]; }
            protected set { this[""] = value; }
        }
    }
}
