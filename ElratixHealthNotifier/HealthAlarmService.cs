/*
 * Runs a PHP alarm script as a child process for the lifetime of a Windows service, and stops the
 * service when that script exits. OnStart queues StartScript on the thread pool, which reads the
 * install root from the registry, launches php.exe with stderr redirected, and stores the process
 * under _scriptLock. A self-ended script's Exited handler calls Stop, so OnStop logs its error
 * output; otherwise OnStop detaches the handler and kills it.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Elratix.Diagnostics {
    public class HealthAlarmService : ServiceBase {
        private static readonly ILog Log = LogManager.GetLogger(typeof (HealthAlarmService));
        private Process _script;
        // Guards _script between the pool thread that starts the script and OnStop.
        private readonly object _scriptLock = new object();
        // Read while the script runs, so that it never blocks on a full error pipe.
        private Task<string> _scriptErrors;
        private IContainer components;

        public HealthAlarmService() {
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            Log.Info("Starting...");
            // Relative paths then resolve against the executable's folder instead of the service's
            // default working directory.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Running the script launch off the control thread lets OnStart return promptly; a
            // registry failure there reaches OnUnhandledException.
            ThreadPool.QueueUserWorkItem(StartScript);
            Log.Info("Started.");
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Log.Fatal(e.ExceptionObject);
        }

        protected override void OnStop() {
            lock (_scriptLock) {
                if (_script != null) {
                    // Detaching first keeps the Kill below from raising Exited and calling Stop
                    // again.
                    _script.Exited -= OnStopScript;
                    if (_script.HasExited) {
                        // The script has ended, so its stderr has reached end of stream and Result
                        // holds the whole output.
                        string errorMessage = _scriptErrors.Result;
                        if (string.IsNullOrEmpty(errorMessage)) {
                            errorMessage = "Empty error message from script";
                        }

                        Log.ErrorFormat("Alarm script terminated unexpectedly: {0}", errorMessage);
                    }

                    // Kill throws if the process already exited or cannot be ended; both are
                    // ignored while stopping.
                    try {
                        _script.Kill();
                    }
                    catch (Win32Exception) {
                    }
                    catch (InvalidOperationException) {
                    }
                }
            }

            Log.Info("Stopped.");
        }

        private void OnStopScript(object sender, EventArgs e) {
            Stop();
        }
        
        private string getProductRootLocation() {
            // The 32-bit view is forced so the lookup reads the same key whether the service runs
            // as 32- or 64-bit.
            using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
                using (var key = hk.OpenSubKey(@"SOFTWARE\Plesk\PSA Config\Config")) {
                    var product_root_path = key == null ? null : (string)key.GetValue("PRODUCT_ROOT_D");
                    if (string.IsNullOrEmpty(product_root_path))
                        throw new Exception(@"Registry key is empty or absent: HKLM\SOFTWARE\Plesk\PSA Config\Config\PRODUCT_ROOT_D");

                    return product_root_path;
                }
            }
        }
        
        public void StartScript(object state) {
            var product_root = getProductRootLocation();
			var info = new ProcessStartInfo {
				FileName = Path.Combine(product_root, @"admin\engine\php.exe"),
				Arguments = string.Format(@"""{0}""", Path.Combine(product_root, @"admin\plib\Health\Alarm\Daemon\script.php")),
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true
			};
			// Creating, starting and attaching the reader under one lock keeps OnStop from seeing
			// a half-set-up process.
			lock (_scriptLock) {
				_script = new Process {
					StartInfo = info,
					EnableRaisingEvents = true
				};
				_script.Exited += OnStopScript;
				// The process is then disposed along with components in Dispose.
				components.Add(_script);
				_script.Start();
				_scriptErrors = _script.StandardError.ReadToEndAsync();
			}
		}

		protected override void Dispose(bool disposing) {
			try {
				if (disposing && components != null) {
					components.Dispose();
				}

				base.Dispose(disposing);
			}
			catch (Exception e) {
				Log.Warn(e.Message);
			}
		}

		private void InitializeComponent() {
		    components = new Container();
		    ServiceName = "ElratixHealthNotifier";
		}
    }
}
