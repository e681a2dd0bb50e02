using System;
using System.Threading;
using Elratix.Diagnostics.Configuration;

namespace Elratix.Diagnostics.Example
{
    /// <summary>
    /// Runs the performance monitor on the standard configuration, storing as App.config says, and prints
    /// every sample: for the number of seconds given as the argument, or until Enter.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            using (var monitor = new PerformanceMonitor(MonitorConfiguration.Standard))
            {
                monitor.CounterSetUpdate += (sender, e) =>
                {
                    foreach (var value in e.Sample)
                        Console.WriteLine("{0:HH:mm:ss} {1} {2} {3}", e.Sample.Time, ((ICounterSet)sender).Name, value.Key, value.Value);
                };
                monitor.Start();
                if (args.Length > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(int.Parse(args[0])));
                else
                    Console.ReadLine();
                monitor.Stop();
            }
        }
    }
}
