/*
 * Runs HealthAlarmService against a script kept under stubs/installation, with the product root
 * read from a registry value. The tests first find the value's key from the error that StartScript
 * raises while it is unset, then set it through SetRegistryValue. They count the script's
 * processes through /proc, and they capture log4net output to check what is logged when the script
 * ends by itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace Elratix.Diagnostics.Tests
{
    public class HealthAlarmServiceTests
    {
        /// <summary>
        /// Five levels up from the test binaries' folder, then into the stub installation that
        /// holds the alarm script.
        /// </summary>
        private static readonly string Installation =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/installation"));

        // Mono keeps the registry in files: the tests keep theirs in a folder of their own, where the
        // value is read from the error that StartScript raises before any test has set it.
        private static readonly Lazy<string> ProductRootValue = new Lazy<string>(() =>
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            var error = Assert.ThrowsAny<Exception>(() => new HealthAlarmService().StartScript(null));
            Assert.StartsWith(@"Registry key is empty or absent: HKLM\", error.Message);
            // Keeps the key path from "HKLM" on, so SetProductRoot can write to the same value.
            return error.Message.Substring(error.Message.IndexOf("HKLM", StringComparison.Ordinal));
        });

        /// <summary>
        /// Exposes the protected OnStart and OnStop, and signals Stopped whenever OnStop runs,
        /// including when the service stops itself.
        /// </summary>
        private class TestService : HealthAlarmService
        {
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

            public void Start()
            {
                OnStart(new string[0]);
            }

            public void StopNow()
            {
                OnStop();
            }

            protected override void OnStop()
            {
                base.OnStop();
                Stopped.Set();
            }
        }

        private static void SetProductRoot(string root)
        {
            // SetRegistryValue.Main takes the key path and the value and returns 0 on success.
            Assert.Equal(0, SetRegistryValue.Main(new[] { ProductRootValue.Value, root }));
        }

        private static int RunningScripts()
        {
            // Matches processes by the script's full path on their command line; entries that
            // vanish or cannot be read count as not matching.
            return Directory.GetDirectories("/proc").Count(folder =>
            {
                try
                {
                    return File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(Installation + "/admin/plib/Health/Alarm/Daemon/script.php");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return false;
                }
            });
        }

        [Fact]
        public void ScriptRunsUnderRegisteredRootUntilStop()
        {
            // An empty value must be refused in the same way as an absent one.
            SetProductRoot("");
            var error = Assert.ThrowsAny<Exception>(() => new HealthAlarmService().StartScript(null));
            Assert.Equal("Registry key is empty or absent: " + ProductRootValue.Value, error.Message);

            SetProductRoot(Installation);
            try
            {
                using (var service = new TestService())
                {
                    service.Start();
                    Assert.True(CounterTests.Eventually(() => RunningScripts() == 1));

                    service.StopNow();
                    Assert.True(CounterTests.Eventually(() => RunningScripts() == 0));
                }
            }
            finally
            {
                // Put back the empty root so that other tests start without a registered
                // installation.
                SetProductRoot("");
            }
        }

        [Fact]
        public void ScriptEndingStopsServiceWithItsErrorOutputLogged()
        {
            var log = new MemoryAppender();
            // Sends the service assembly's log events to an in-memory appender that the assertion
            // below can inspect.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(HealthAlarmService).Assembly), log);
            SetProductRoot(Installation);
            // More than a pipe's buffer holds: the script ends only when its error output is read.
            var message = "told to end " + new string('x', 100000);
            // The script started by the service inherits this variable, which makes it end with
            // the message on its error output.
            Environment.SetEnvironmentVariable("ALARM_SCRIPT_END", message);
            try
            {
                using (var service = new TestService())
                {
                    service.Start();

                    Assert.True(service.Stopped.Wait(10000));
                    // The logged text keeps the newline the script wrote after the message.
                    Assert.Contains(log.GetEvents(), logged => logged.RenderedMessage == "Alarm script terminated unexpectedly: " + message + "\n");
                }
            }
            finally
            {
                // Cleared so that scripts started by other tests keep running.
                Environment.SetEnvironmentVariable("ALARM_SCRIPT_END", null);
                SetProductRoot("");
            }
        }
    }
}
