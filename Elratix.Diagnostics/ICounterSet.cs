/*
 * Contract for a named group of counters with a Step interval, an Active state, Start and Stop,
 * and an Update event carrying CounterSetUpdateEventArg.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Elratix.Diagnostics
{
    public interface ICounterSet : IComponent
    {
        string Name { get; }
        TimeSpan Step { get; }
        IList<IPerformanceCounter> Counters { get; }
        bool Active { get; }

        void Start();
        void Stop();
        event EventHandler<CounterSetUpdateEventArg> Update;
    }
}
