/*
 * Reports the number of bytes in use on the drive named by the counterInstance parameter, computed
 * as total size minus total free space. Intialize must run first to create the DriveInfo. Value
 * returns 0 for a drive that is not ready and wraps system errors in PerformanceCounterException.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace Elratix.Diagnostics.Counters
{
    public class DiskUsedSpaceCounter : System.ComponentModel.Component, IPerformanceCounter
    {
        private DriveInfo _driveInfo;
        private readonly string _name;

        public DiskUsedSpaceCounter(string name)
        {
            _name = name;
        }

        public void Intialize(NameValueCollection parameters)
        {
            string drive = parameters["counterInstance"];

            //verify that drive is exists
            try
            {
                _driveInfo = new DriveInfo(drive);
            }
            catch (ArgumentException ex)
            {
                // The error is rethrown against the parameter name "parameters", pointing at the
                // configuration. A missing counterInstance makes DriveInfo throw
                // ArgumentNullException, which derives from ArgumentException and is also caught
                // here.
                throw new ArgumentException(ex.Message, "parameters");
            }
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
                    // For example, a drive of 500 GB with 120 GB free reports 380 GB, expressed in
                    // bytes.
                    return _driveInfo.IsReady ? _driveInfo.TotalSize - _driveInfo.TotalFreeSpace : 0;
                }
                catch (SystemException ex)
                {
                    throw new PerformanceCounterException("Can not obtain counter value", ex);
                }
            }
        }
    }
}
