/*
 * Config element that refers to a counter by name, and a collection of such references that can
 * add one from just a name.
 */
using System.Configuration;

namespace Elratix.Diagnostics.Configuration
{
    public class CounterRefElement : NamedConfigElement
    {
        public CounterRefElement()
        {
        }

        public CounterRefElement(string name)
            : base(name)
        {
        }
    }

    public class CounterRefElementCollection : ConfigElementCollection<CounterRefElement>
    {
        /// <summary>
        /// Builds the reference element from the name, so callers need not construct one.
        /// </summary>
        public void Add(string name)
        {
            Add(new CounterRefElement(name));
        }
    }
}
