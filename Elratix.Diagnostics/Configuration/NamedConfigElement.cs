/*
 * Base for config elements identified by a required "name" attribute that is marked as the key,
 * which ConfigElementCollection uses for lookup and removal.
 */
using System.Configuration;

namespace Elratix.Diagnostics.Configuration
{
    public abstract class NamedConfigElement : ConfigurationElement
    {
        protected NamedConfigElement()
        {}

        protected NamedConfigElement(string name)
        {
            Name = name;
        }

        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }
    }
}
