/*
 * Groups performance counters under one name and samples all of them on a shared
 * System.Threading.Timer, raising Update with a CounterSetSample of name/value pairs. Counters are
 * added through the Counters list while the set is inactive. Start arms the timer with a random
 * first delay within one Step. Each tick reads every counter and logs a failing counter instead of
 * letting its exception stop the round. Syncroot guards the Active flag and the timer, while the
 * counter list's own lock keeps Dispose from disposing counters in the middle of a sample.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using log4net;

#endregion

namespace Elratix.Diagnostics
{
    public class CounterSet : System.ComponentModel.Component, ICounterSet
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(CounterSet));
        /// <summary>
        /// Guards Active and _timer across Start, Stop and the timer callback.
        /// </summary>
        protected object Syncroot = new object();
        private Timer _timer;

        /// <summary>
        /// SamplingInterval.Minimal is read as a number of seconds to form the default step.
        /// </summary>
        public CounterSet(string name) : this(name, TimeSpan.FromSeconds(SamplingInterval.Minimal))
        {
        }

        public CounterSet(string name, TimeSpan step)
        {
            _name = name;
            _step = step;
            _counters = new List<IPerformanceCounter>();
        }

        public string Name
        {
            get { return _name; }
        }

        public TimeSpan Step
        {
            get { return _step; }
        }

        public IList<IPerformanceCounter> Counters
        {
            get
            {
                // While inactive the live list is returned, so ObjectFactory can add counters to
                // it. Once the set is active, callers get a read-only wrapper, and adding through
                // it throws NotSupportedException.
                if (!Active)
                    return _counters;
                return new ReadOnlyCollection<IPerformanceCounter>(_counters);
            }
        }

        public bool Active
        {
            get { return _isActive; }
            protected set { _isActive = value; }
        }

        public void Start()
        {
            lock (Syncroot)
            {
                if (Active)
                    return;
                // The random first delay spreads the first ticks of several sets across one step
                // instead of firing them together. For example, with a 10 s step and NextDouble
                // returning 0.3, the first sample comes after 3 s and then every 10 s. Seeding
                // from a new Guid's hash keeps sets created at the same moment from drawing the
                // same delay.
                var delay = TimeSpan.FromMilliseconds(new Random(Guid.NewGuid().GetHashCode()).NextDouble() * Step.TotalMilliseconds);
                _timer = new Timer(OnTimerCallBack, null, delay, Step);
                Active = true;
            }
        }

        public void Stop()
        {
            lock (Syncroot)
            {
                if (!Active)
                    return;
                // The flag is cleared under Syncroot before the timer is disposed, so a callback
                // that is already running waits for the lock, then sees Active false and returns
                // without sampling.
                Active = false;
                _timer.Dispose();
            }
        }

        public event EventHandler<CounterSetUpdateEventArg> Update;

        protected void OnUpdate(CounterSetUpdateEventArg args)
        {
            // The delegate is copied into a local first, so a subscriber that unsubscribes between
            // the null check and the call cannot cause a NullReferenceException.
            EventHandler<CounterSetUpdateEventArg> handler = Update;
            if (handler == null)
                return;

            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                // This runs on a timer thread, where an unhandled exception would end the process,
                // so a throwing subscriber is only logged. Subscribers after the throwing one in
                // the invocation list are not called for this sample.
                Log.Error("Subscriber exception", ex);
            }
        }

        /// <summary>
        /// Only the Active check takes Syncroot; sampling runs outside it so a slow counter does
        /// not block Stop. It holds the counter list's lock instead, which Dispose takes before it
        /// disposes the counters.
        /// </summary>
        protected void OnTimerCallBack(object state)
        {
            // The sample's timestamp is taken here, before the locks, so it marks when the tick
            // began rather than when reading finished.
            var sample = new CounterSetSample();
            lock (_counters)
            {
                lock (Syncroot)
                {
                    if (!Active)
                        return;
                }

                foreach (IPerformanceCounter counter in Counters)
                {
                    try
                    {
                        sample.Add(counter.Name, counter.Value);
                    }
                    catch (InvalidOperationException)
                    {
                        // PerfCounter.Value throws InvalidOperationException when Intialize never
                        // created an inner counter.
                        Log.WarnFormat("Counter \"{0}\" in set \"{1}\" has not been initialized and thus will do not report data.", counter.Name, Name);
                    }
                    catch (PerformanceCounterException ex)
                    {
                        // Counters wrap read failures in PerformanceCounterException. The failing
                        // counter is logged, and the remaining counters are still sampled.
                        Log.ErrorFormat("Error while retriving value from Counter \"{0}\" in set \"{1}\". {2}", counter.Name, Name, ex);
                    }
                    catch (ArgumentException)
                    {
                        // The dictionary refuses a counter name that appears twice; the first value stays.
                        Log.WarnFormat("Counter \"{0}\" appears twice in set \"{1}\"; only its first value is reported.", counter.Name, Name);
                    }
                }
            }

            //if at least one counter succeeded publish sample
            if (sample.Count > 0)
                OnUpdate(new CounterSetUpdateEventArg(sample));
        }

        /// <summary>
        /// Stops the timer first, then takes the counter list's lock, which waits for any sample in
        /// progress to finish before each counter is disposed. Any exception is logged as a warning
        /// rather than thrown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposing)
                    return;
                Stop();
                lock (_counters)
                    foreach (IPerformanceCounter counter in Counters)
                    {
                        counter.Dispose();
                    }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message);
            }
        }

        #region Fields

        private readonly string _name;
        /// <summary>
        /// The interval between samples, which is also the upper bound of the random first delay.
        /// </summary>
        private readonly TimeSpan _step;
        private bool _isActive;
        private readonly IList<IPerformanceCounter> _counters;

        #endregion
    }
}
