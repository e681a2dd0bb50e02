/*
 * Turns a MonitorConfiguration into running counter sets that feed a storage provider. The
 * constructor builds the provider first, then the counter sets, and wires each set's Update both
 * into the provider and into this class's CounterSetUpdate event. Start and Stop start and stop
 * every set. Dispose shuts down the provider, disposes the sets and then disposes the shared
 * process monitor and perf-data collector.
 */
#region Using

using System;
using System.Collections.Generic;
using log4net;
using Elratix.Diagnostics.Configuration;
using Elratix.Diagnostics.Counters;

#endregion

namespace Elratix.Diagnostics
{
    public class PerformanceMonitor : System.ComponentModel.Component
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PerformanceMonitor));
        private readonly List<ICounterSet> _counterSets;
        private readonly StorageProvider _storageProvider;

        private void OnCounterSetUpdate(object sender, CounterSetUpdateEventArg args)
        {
            // Re-raises each set's update to CounterSetUpdate subscribers on the set's timer
            // thread. CounterSet.OnUpdate catches and logs anything those subscribers throw.
            EventHandler<CounterSetUpdateEventArg> handler = CounterSetUpdate;
            if (handler != null)
                handler(sender, args);
        }

        public PerformanceMonitor(MonitorConfiguration configuration)
        {
            Log.Info("Intializing configuration ...");

            var factory = new ObjectFactory(configuration);
            _storageProvider = factory.CreateProvider();
            _counterSets = factory.BuildAllCounterSets();
            // The provider subscribes before this class does, so it receives each sample first.
            _counterSets.ForEach(@set => _storageProvider.Subscribe(@set));
            _counterSets.ForEach(@set => @set.Update += OnCounterSetUpdate);

            Log.Info("Initialized.");
        }

        public void Start()
        {
            Log.Info("Starting ...");
            _counterSets.ForEach(@set => @set.Start());
            Log.Info("Started");
        }

        public void Stop()
        {
            Log.Info("Stopping ...");
            _counterSets.ForEach(@set => @set.Stop());
            Log.Info("Stopped");
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            Log.Info("Shutting down ...");
            try
            {
                if (_storageProvider != null)
                    _storageProvider.Shutdown();
                // Unsubscribing before disposal keeps late samples from reaching CounterSetUpdate.
                _counterSets.ForEach(@set => @set.Update -= OnCounterSetUpdate);
                _counterSets.ForEach(@set => @set.Dispose());
                // These are disposed after the sets, so no counter is still reading from them.
                // Disposing each one clears its shared instance.
                ProcessMonitor.Instance.Dispose();
                ProcessPerfDataCollector.Instance.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message);
            }
            Log.Info("Shutdown complete");
        }

        public event EventHandler<CounterSetUpdateEventArg> CounterSetUpdate;
    }
}
