/*
 * Supplies values for counters that are computed rather than read from the Windows performance
 * counter system. Only the name "total-memory" is recognized; it returns the machine's total
 * physical memory in bytes through the Visual Basic ComputerInfo class. Any other name, and any
 * failure while reading, reaches the caller as a PerformanceCounterException that wraps the cause.
 */
using System;

namespace Elratix.Diagnostics
{
    public class CalculatedPerformanceCounter
    {
        private readonly string _name;

        public CalculatedPerformanceCounter(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }

        public double Value
        {
            get
            {
                try
                {
                    if (_name == "total-memory")
                    {
                        var computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
                        return computerInfo.TotalPhysicalMemory;
                    }
                    // The exception for an unknown name is caught just below, so callers only ever
                    // see it as the inner exception of a PerformanceCounterException.
                    throw new InvalidOperationException(String.Format("Unknown Calaculated Performance Counter: {0}",
                                                                       _name));
                }
                catch (Exception ex)
                {
                    throw new PerformanceCounterException("Can not obtain calculated counter value", ex);
                }
            }
        }
    }
}
