/*
 * Typed base for configuration collections whose elements are keyed by their Name. New elements
 * come from T's parameterless constructor. Lookup by name walks the collection and returns the
 * first element whose Name equals the argument exactly (case-sensitive), or null. Contains and
 * Remove(name) are built on that lookup.
 */
using System;
using System.Configuration;

namespace Elratix.Diagnostics.Configuration
{
    public abstract class ConfigElementCollection<T> : ConfigurationElementCollection
        where T : NamedConfigElement, new()
    {
        protected override object GetElementKey(ConfigurationElement element)
        {
            // Anything that is not a T gets a null key.
            T item = element as T;
            return item != null ? item.Name : null;
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new T();
        }

        public T this[string name]
        {
            get
            {
                return GetElementByName(name);
            }
        }

        public void Add(T element)
        {
            this.BaseAdd(element);
        }

        /// <summary>
        /// Left empty so the base never marks the collection read-only, which keeps it editable
        /// after it is loaded from a file.
        /// </summary>
        protected override void SetReadOnly()
        {
        }

        public void Remove(T element)
        {
            this.BaseRemove(GetElementKey(element));
        }

        public void Remove(String name)
        {
            T item = GetElementByName(name);
            // An unknown name is ignored rather than treated as an error.
            if (item != null)
                Remove(item);
        }

        public bool Contains(string name)
        {
            return this[name] != null;
        }

        private T GetElementByName(string name)
        {
            T result = null;
            foreach(T item in this)
            {
                if (item.Name.Equals(name))
                {
                    result = item;
                    break;
                }
            }
            
            return result;
        }

        public void Clear()
        {
            this.BaseClear();
        }
    }
}
