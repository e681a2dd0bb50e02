/*
 * Carries one WMI event object to handlers; WmiEventWatcher disposes that object as soon as the
 * handlers return.
 */
using System;
using System.Management;

namespace Elratix.Diagnostics.Counters
{
    public class WmiEventArgs : EventArgs
    {
        private readonly ManagementBaseObject _eventObject;

        public WmiEventArgs(ManagementBaseObject eventObject)
        {
            _eventObject = eventObject;
        }

        public ManagementBaseObject EventObject => _eventObject;
    }
}
