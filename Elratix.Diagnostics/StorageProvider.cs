/*
 * Serves as the base class for destinations of counter samples. Subscribe hooks a counter set's
 * Update to OnCounterSetUpdate and records the set, and OnSubscribe lets subclasses prepare for
 * each set. Shutdown unhooks every recorded set and then calls OnShutdown, and the explicit
 * Dispose does the same. Subclasses override the protected virtual hooks, which do nothing here,
 * and must offer a constructor taking one string, which ObjectFactory calls by reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using log4net;
using Elratix.Diagnostics.Configuration;

namespace Elratix.Diagnostics
{
    public abstract class StorageProvider : IDisposable
    {
        protected readonly ILog Log;
        private readonly List<ICounterSet> _setList = new List<ICounterSet>();
        private readonly string _name;
        private MonitoringSection _monitoringSettings;

        protected StorageProvider(string name)
        {
            _name = name;
            // The logger is named after the runtime subclass, so each provider logs under its own
            // type.
            Log = LogManager.GetLogger(GetType());
        }

        #region Initialization

        public virtual void Initialize(NameValueCollection parameters)
        {
        }

        #endregion

        public MonitoringSection MonitoringSettings
        {
            get { return _monitoringSettings; }
            set { _monitoringSettings = value; }
        }

        public string Name
        {
            get { return _name; }
        }

        public List<ICounterSet> SetList
        {
            get { return _setList; }
        }


        #region Subscription

        public void Subscribe(ICounterSet set)
        {
            // Sets are not checked for duplicates. Subscribing one twice delivers each sample
            // twice, and Shutdown then removes both handlers.
            set.Update += OnCounterSetUpdate;
            _setList.Add(set);
            OnSubscribe(set);
        }

        #endregion

        protected virtual void OnSubscribe(ICounterSet set)
        {
        }

        /// <summary>
        /// Called on the set's timer thread for each sample; CounterSet.OnUpdate catches and logs
        /// any exception thrown here.
        /// </summary>
        protected virtual void OnCounterSetUpdate(object sender, CounterSetUpdateEventArg e)
        {
        }

        #region Shutdown

        public void Shutdown()
        {
            _setList.ForEach(set => set.Update -= OnCounterSetUpdate);
            OnShutdown();
        }

        protected virtual void OnShutdown()
        {
        }

        #endregion

        /// <summary>
        /// As an explicit implementation, Dispose is reachable only through an IDisposable
        /// reference, and it only calls Shutdown.
        /// </summary>
        void IDisposable.Dispose()
        {
            Shutdown();
        }
    }
}
