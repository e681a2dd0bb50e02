/*
 * Builds the objects a MonitorConfiguration describes: the counter sets with their counters, and
 * the default storage provider. Counters and providers are created by reflection from configured
 * type names, with the configured name passed to a constructor taking one string. A counter
 * problem is logged, and that counter or set is left out while the rest continue. A provider
 * problem throws ConfigurationErrorsException out of PerformanceMonitor's constructor.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using log4net;
using Elratix.Diagnostics.Configuration;

namespace Elratix.Diagnostics
{
    internal class ObjectFactory
    {
        private readonly ILog Log = LogManager.GetLogger(typeof(ObjectFactory));
        private readonly MonitorConfiguration _config;

        public ObjectFactory(MonitorConfiguration config)
        {
           if (config == null)
               throw new ArgumentNullException("config");
            _config = config;
        }

        /// <summary>
        /// Skips disabled sets. A set whose counter references all failed is dropped with a warning
        /// instead of being started empty.
        /// </summary>
        public List<ICounterSet> BuildAllCounterSets()
        {
            var counterSetList = new List<ICounterSet>();
            foreach (CounterSetElement set in _config.CounterSets)
            {
                if (!set.Enabled)
                    continue;
                ICounterSet counterSet = CreateCounterSet(set);
                if (counterSet.Counters.Count > 0)
                    counterSetList.Add(counterSet);
                else
                    Log.WarnFormat("Counter set {0} has no valid counters references.", set.Name);
            }
            return counterSetList;
        }

        public ICounterSet CreateCounterSet(CounterSetElement element)
        {
            ICounterSet counterSet = new CounterSet(element.Name, element.Step);
            foreach (CounterRefElement counterRef in element.CounterRefs)
            {
                // Looks up the counter's definition by its referenced name in the counters
                // section; a name that is not defined there gives null.
                ProviderSettings providerSettings = _config.Counters[counterRef.Name];
                if (providerSettings == null)
                {
                    Log.WarnFormat("Counter {0} is not defined in counters section", counterRef.Name);
                    continue;
                }
                IPerformanceCounter counter = CreateCounter(providerSettings);
                if (counter == null)
                    continue;
                // Adding works only because the set has not been started; an active CounterSet
                // hands out a read-only list.
                counterSet.Counters.Add(counter);
            }
            return counterSet;
        }

        public IPerformanceCounter CreateCounter(ProviderSettings element)
        {
            // With throwOnError false, an unresolvable type name returns null instead of throwing.
            // A name without an assembly qualifier resolves only in the calling assembly or
            // mscorlib.
            Type counterType = Type.GetType(element.Type, false);
            if (counterType == null)
            {
                Log.WarnFormat("Can't create counter \"{0}\", type \"{1}\" not found.", element.Name, element.Type);
                return null;
            }
            if (!typeof(IPerformanceCounter).IsAssignableFrom(counterType))
            {
                Log.WarnFormat("Counter \"{0}\" does not implement required interface {1}", element.Name, typeof(IPerformanceCounter).Name);
                return null;
            }
            IPerformanceCounter counterInst = null;
            try
            {
                // Activator needs a public constructor taking one string; without one it throws
                // MissingMethodException, which is caught below.
                counterInst = (IPerformanceCounter)Activator.CreateInstance(counterType, element.Name);
                // Every failure from Intialize falls through to the general catch, whether it is
                // an ArgumentException for bad parameters, a CounterInitializationException or
                // anything else.
                counterInst.Intialize(element.Parameters);
                return counterInst;
            }
            catch (MissingMethodException)
            {
                Log.WarnFormat("Type \"{0}\" does not implement required constructor [public {0}(string name)].", counterType.Name);
                return null;
            }
            catch (Exception ex)
            {
                // A counter that failed to initialize may already hold a system counter.
                if (counterInst != null)
                    counterInst.Dispose();
                Log.WarnFormat("Can't initialize counter \"{0}\" of type: {1}. {2}", element.Name, counterType.Name, ex);
                return null;
            }
        }

        public StorageProvider CreateProvider()
        {
            // Picks the provider named by DefaultProvider from the storage providers collection.
            ProviderSettings settings = _config.Storage.Providers[_config.Storage.DefaultProvider];
            Type providerType = Type.GetType(settings.Type, false);
            if (providerType == null)
                throw new ConfigurationErrorsException(string.Format("Provider {0} could not be instantiated, type {1} not found.", settings.Name, settings.Type));
            if (!typeof (StorageProvider).IsAssignableFrom(providerType))
                throw new ConfigurationErrorsException(string.Format("Provider {0} has incompatible type {1}, it must be derived from {2}.", settings.Name, settings.Type, typeof(StorageProvider)));
            // Unlike with counters, a missing string constructor is not caught here and escapes as
            // MissingMethodException.
            var storageProvider = (StorageProvider) Activator.CreateInstance(providerType, settings.Name);
            // The settings are assigned before Initialize, so they are already available inside
            // it.
            storageProvider.MonitoringSettings = _config.ConfigSection;
            storageProvider.Initialize(settings.Parameters);
            return storageProvider;
        }
    }
}
