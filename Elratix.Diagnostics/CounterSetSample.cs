/*
 * Holds one sampling round's results as a dictionary from counter name to value, stamped with the
 * time the sample was created. The same file defines the event argument that CounterSet raises on
 * Update to carry a sample. Keys are unique, so when a counter name appears twice in a set only
 * its first value is kept.
 */
using System;
using System.Collections.Generic;

namespace Elratix.Diagnostics
{
    public class CounterSetSample : Dictionary<string, double>
    {
        public CounterSetSample()
        {
            // DateTime.Now is local time, so timestamps follow the machine's time zone and
            // daylight-saving changes.
            _time = DateTime.Now;
        }

        public CounterSetSample(DateTime time)
        {
            _time = time;
        }

        public CounterSetSample(int capacity) : base(capacity)
        {
            _time = DateTime.Now;
        }

        public DateTime Time
        {
            get { return _time; }
        }

        private readonly DateTime _time;
    }

    public class CounterSetUpdateEventArg : EventArgs
    {
        public CounterSetUpdateEventArg(CounterSetSample sample)
        {
            _sample = sample;
        }

        public CounterSetSample Sample
        {
            get { return _sample; }
        }

        private readonly CounterSetSample _sample;
    }
}
