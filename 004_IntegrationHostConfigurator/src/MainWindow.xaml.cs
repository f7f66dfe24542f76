/*
 * Sets the address and port the integration host service listens on, saves that URL to shared
 * settings and restarts the service; when given a command-line argument it runs with no visible
 * inputs instead. Window_Loaded reads the saved URL (or a URL passed as the argument), fills the
 * controls, and then branches on the argument. A URL or "install" applies the URL through Process.
 * "install" also moves off any legacy-named service, then installs and starts the current one,
 * "uninstall" stops and removes it, and "recovery-code" prints a one-time code to the calling
 * console. Port and checkbox edits rebuild receivingURL through UpdateURL, and ChangeButton_Click
 * later hands that value to Process.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;

using DravaZo;
using DravaZo.Functions;
using IntegrationHost.Server;

namespace IntegrationHost.Configurator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Service names searched for, in this order: the current name first, then this legacy
        /// name, then any name starting with the legacy prefix.
        /// </summary>
        private const string LegacyServiceName = "DravaZoIntegrationHostServer";
        private const string CurrentServiceName = "IntegrationSoupHostService";

        // Only set to something other than RunAsApplication when we are run silently,
        // to install and start the service, uninstall it, or produce a recovery code.
        private enum RunType
        {
            /// <summary>
            /// Chosen from args[1] in Window_Loaded; it stays RunAsApplication when there is no
            /// argument, or when the argument is a URL or an unknown word.
            /// </summary>
            RunAsApplication, Install, Uninstall, RecoveryCode
        }

        ClientSettingsSection appSettingSection = null;
        Configuration config;

        private const int AttachParentProcess = -1;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        /// <summary>
        /// Set by Window_Loaded whenever any command-line argument is present. It makes
        /// ChangeButton_Click run Process on the UI thread, and it makes the recovery-code and
        /// install paths close the window when they finish.
        /// </summary>
        private bool runSilently = false;
        private bool boundToHost = false;
        private bool boundToPortNotHost = false;
        private bool notBound = false;
        /// <summary>
        /// Built by UpdateURL with "+" instead of the machine name when other computers may
        /// connect, and read by ChangeButton_Click as the URL to apply.
        /// </summary>
        private string receivingURL = "";

        public MainWindow()
        {
            InitializeComponent();
            // wpf needs to know how to show dialogs
            DravaZo.Functions.EnvironmentFunctions.SetInstance(new EnvironmentFunctionsForWPF());
        }

        /// <summary>
        /// When runSilently is set, nothing here awaits, so Process has finished before this call
        /// returns to Window_Loaded. Window_Loaded relies on that to apply the URL before it
        /// installs the service and closes. An exception thrown inside Task.Run comes back at the
        /// await and reaches the catch below.
        /// </summary>
        private async void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                changeButton.IsEnabled = false;
                if (runSilently)
                {
                    Process(receivingURL);
                }
                else
                {
                    // Do this in a thread so that 
                    // it has its own thread instance monitoring our service status...
                    await Task.Run(() =>
                    {
                        Process(receivingURL);
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Url Not Set", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Runs on the UI thread after the await, so the button is re-enabled and the
                // cursor reset whether Process succeeded or threw.
                changeButton.IsEnabled = true;
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Errors from the recovery code call and from Clipboard.SetText both land in the one catch
        /// below. So if the clipboard fails, the message says the code failed even though it is
        /// already shown in the text box.
        /// </summary>
        private void GenerateRecoveryCodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string recoveryCode = AdminSecurityService.GenerateRecoveryCodeFromLocalTool();
                recoveryCodeTextBox.Text = recoveryCode;
                Clipboard.SetText(recoveryCode);
                System.Windows.MessageBox.Show(
                    "A one-time recovery code was generated and copied to the clipboard. Use it once, then discard it.",
                    "Recovery Code Generated",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    ex.ToString(),
                    "Recovery Code Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void PortTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateURL();
        }

        private void UpdateURL()
        {
            try
            {
                // Skips the work while urlTextBox is still unassigned, before InitializeComponent
                // has wired the named elements.
                if (urlTextBox != null)
                {
                    urlTextBox.Text =
                        (sslCheckBox.IsChecked.Value ? "https" : "http") + "://"
                        + (!otherComputersCheckBox.IsChecked.Value ? "localhost" : Environment.MachineName)
                        + ":" + portTextBox.Text;

                    receivingURL =
                        (sslCheckBox.IsChecked.Value ? "https" : "http") + "://"
                        + (!otherComputersCheckBox.IsChecked.Value ? "localhost" : "+")
                        + ":" + portTextBox.Text;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Handles both Checked and Unchecked for both checkboxes. Clearing "other computers" also
        /// clears SSL and greys it out, so a localhost URL is built as http. Setting SSL here
        /// raises this handler again before UpdateURL runs.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sslCheckBox == null) return;
            if (otherComputersCheckBox.IsChecked.Value)
            {
                sslCheckBox.IsEnabled = true;
                sslCheckBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            }
            else
            {
                sslCheckBox.IsEnabled = true;
                sslCheckBox.IsChecked = false;
                sslCheckBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
            }
            UpdateURL();
        }
        
        /// <summary>
        /// Passes the URL and a fixed identifier string to the helper so the URL can be opened
        /// without elevation, then saves it as the shared host URL. When the main inputs are hidden
        /// (a silent run), it skips the restart and the messages.
        /// </summary>
        private void Process(string url)
        {
            DravaZo.Http.HttpHelpers.EnableUrlToBeOpenedWithoutElevation(url, "c5198a6b-9e11-4535-a634-2b47154dcfc5");

            DravaZo.SharedSettings.HostUrl = url;

            EnsureSharedSettingsDirectory();

            // Process may be running on a thread-pool thread from Task.Run, so the visibility is
            // read through the Dispatcher. Reading the element directly from that thread would
            // throw.
            if (Dispatcher.Invoke(() => UIPanel.Visibility) == System.Windows.Visibility.Visible)
            {
                // Allows 15 seconds in total for the stop and the start. A false result means no
                // matching service was found or the restart failed, so the user is told to restart
                // the service by hand.
                if (RestartIntegrationHostService(15000))
                {
                    System.Windows.MessageBox.Show("Changed.", "Changed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show("Changed.  Please restart the DravaZo Workflow Host service for the changes to take effect.", "Changed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void EnsureSharedSettingsDirectory()
        {
            string commonApplicationFolder =
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // Creates the SharedSettings folder under the common application data folder.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.Combine(commonApplicationFolder, "Landario", "SharedSettings"));
        }

        private static string GetIntegrationHostExecutablePath()
        {
            var executablePath = DravaZo.InstalledExecutableLocator.FindIntegrationHostServicePath();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                throw new FileNotFoundException("Could not locate DravaZoIntegrationHost.exe near the Integration Host install.");
            }

            return executablePath;
        }

        /// <summary>
        /// Returns null when no service matches any of the three rules. Because the legacy name
        /// itself starts with the prefix, the third rule only adds services with other names that
        /// share the prefix.
        /// </summary>
        private static ServiceController FindInstalledIntegrationHostService()
        {
            var installedServices = ServiceController.GetServices();

            return installedServices.FirstOrDefault(s => string.Equals(s.ServiceName, CurrentServiceName, StringComparison.OrdinalIgnoreCase))
                ?? installedServices.FirstOrDefault(s => string.Equals(s.ServiceName, LegacyServiceName, StringComparison.OrdinalIgnoreCase))
                ?? installedServices.FirstOrDefault(s => s.ServiceName.StartsWith("DravaZoIntegrationHost", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsCurrentServiceInstalled()
        {
            return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, CurrentServiceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Legacy here means the exact legacy name or any service name with the legacy prefix. The
        /// second query on its own would already match the exact name.
        /// </summary>
        private static bool IsLegacyServiceInstalled()
        {
            if (ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, LegacyServiceName, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return ServiceController.GetServices().Any(s => s.ServiceName.StartsWith("DravaZoIntegrationHost", StringComparison.OrdinalIgnoreCase));
        }

        public static bool RestartIntegrationHostService(int timeoutMilliseconds)
        {
            var service = FindInstalledIntegrationHostService();
            if (service == null)
            {
                return false;
            }

            return RestartService(service.ServiceName, timeoutMilliseconds);
        }

        /// <summary>
        /// The timeout covers the whole restart. For example, with 15000 ms, if stopping takes 4000
        /// ms (by Environment.TickCount), the start gets the remaining 11000 ms. Any exception
        /// makes the result false, for example Stop on a service that is not running or
        /// WaitForStatus throwing when its wait times out.
        /// </summary>
        public static bool RestartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                int millisec1 = Environment.TickCount;
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
                return false;
            }
            finally
            {
                service.Dispose();
            }

            return true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RunType runType = RunType.RunAsApplication;

            // Default to http://localhost:22000
            string url = DravaZo.SharedSettings.HostUrl;
            // With no stored URL, the default is saved straight away, so later runs read it back.
            if (url == null)
            {
                url = "http://localhost:22000";
                DravaZo.SharedSettings.HostUrl = url;
            }

            string[] args = System.Environment.GetCommandLineArgs();

            // args[0] is the executable path, so only an extra argument switches to a silent run.
            if (args.Count() > 1)
            {
                // We are running silently (from some automatic process)
                runSilently = true;
                ProgressPanel.Visibility = Visibility.Visible;
                // Hiding UIPanel is also what tells Process to skip the service restart and its
                // message boxes.
                UIPanel.Visibility = Visibility.Collapsed;
                this.WindowStyle = WindowStyle.None;

                // The argument is either a url or one of our
                // "run types": install, uninstall, recovery-code
                var runTypeString = args[1].Trim();

                // A URL argument replaces the stored URL, and runType stays RunAsApplication, so
                // the URL is only applied through ChangeButton_Click further down.
                if (runTypeString.ToLowerInvariant().StartsWith("http"))
                {
                    url = runTypeString;
                }

                // "install" and "uninstall" are matched case-insensitively by lowering the text.
                // The recovery code argument is accepted with or without a leading slash.
                if (runTypeString.ToLower() == "install")
                {
                    runType = RunType.Install;
                }
                if (runTypeString.ToLower() == "uninstall")
                {
                    runType = RunType.Uninstall;
                }
                if (runTypeString.Equals("/recovery-code", StringComparison.OrdinalIgnoreCase)
                    || runTypeString.Equals("recovery-code", StringComparison.OrdinalIgnoreCase))
                {
                    runType = RunType.RecoveryCode;
                }
            }

            // Setting these checkboxes raises CheckBox_Checked, which rebuilds the URL fields.
            // UpdateURL below then rebuilds them once more with the parsed port.
            if (url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase))
            {
                // Not needed for silent run, but...
                sslCheckBox.IsChecked = true;
            }
            else
            {
                sslCheckBox.IsChecked = false;
            }

            // Not needed for silent run, but...
            otherComputersCheckBox.IsChecked = !DravaZo.Http.HttpHelpers.IsLocalHostUrl(url);

            // Get the port from the end of the URL
            int index = url.LastIndexOf(":");

            string portText = url.Substring(index + 1,
                url.Substring(index + 1).IndexOf("/") > 0
                    ? url.Substring(index + 1).IndexOf("/")
                    : (url.Length - (index + 1)));
            if (!int.TryParse(portText, out index))
            {
                index = new Uri(url).Port;
            }

            // Not needed for silent run, but...
            portTextBox.Text = index.ToString();
            UpdateURL();

            // In a silent install, or a silent run with a URL or an unknown argument, this applies
            // the URL before anything else. Because the run is silent, the call finishes before
            // the next line runs.
            if(runSilently && runType != RunType.Uninstall && runType != RunType.RecoveryCode) ChangeButton_Click(this, null);

            if (runType == RunType.RecoveryCode)
            {
                try
                {
                    string recoveryCode = AdminSecurityService.GenerateRecoveryCodeFromLocalTool();
                    recoveryCodeTextBox.Text = recoveryCode;

                    try
                    {
                        // In a silent run a clipboard failure is ignored here, so the code still
                        // reaches the console.
                        Clipboard.SetText(recoveryCode);
                    }
                    catch
                    {
                    }

                    if (runSilently)
                    {
                        // stdout on Windows when running as WinExe doesn't flush to the ssh client until the process exits.
                        // And, if we AllocConsole() *after* stdout was already created, our new console window just steals focus
                        // until we exit. (Funny ol' world...)
                        // So order of events:
                        // 1) AttachConsole to the invoking cmd's window (parent process, which ssh created)
                        // 2) Write the recovery code
                        // 3) Close()  — app exits, window goes away
                        WriteRecoveryCodeToConsole(recoveryCode);
                        Close();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            "A one-time recovery code was generated and copied to the clipboard. Use it once, then discard it.",
                            "Recovery Code Generated",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    if (runSilently)
                    {
                        WriteRecoveryCodeToConsole("ERROR: " + ex.Message);
                        Close();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            ex.ToString(),
                            "Recovery Code Failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }

                return;
            }

            // Runs only when a matching service exists. Stop errors are ignored, as are failures
            // of the host's own uninstall command, and any legacy-named service is then removed
            // with sc.
            if (runType == RunType.Uninstall)
            {
                // We check our uninstall by making sure we're installed locally
                if (IsIntegrationHostInstalledLocally())
                {
                    try
                    {
                        var service = FindInstalledIntegrationHostService();
                        if (service == null)
                        {
                            return;
                        }

                        // Then we check if we're running (checking two ways)...
                        if(IsIntegrationHostServiceRunning())
                        {
                            service.Stop();
                        }
                    }
                    catch { }

                    try
                    {
                        DravaZo.Helpers.ExecuteProcessAndGetTextString(GetIntegrationHostExecutablePath(), "uninstall");
                    }
                    catch { }

                    CleanupLegacyServiceIfPresent();
                }

                if (runSilently) Close();
                return;
            }

            if (runType == RunType.Install)
            {
                // Migration: when only the legacy service exists, it is stopped and uninstalled
                // through the host executable. If it is still registered after that, it is deleted
                // with sc.
                if (!IsCurrentServiceInstalled() && IsLegacyServiceInstalled())
                {
                    TryStopService(LegacyServiceName, 15000);
                    try
                    {
                        DravaZo.Helpers.ExecuteProcessAndGetTextString(GetIntegrationHostExecutablePath(), "uninstall");
                    }
                    catch { }

                    CleanupLegacyServiceIfPresent();
                }

                if (!IsCurrentServiceInstalled())
                {
                    DravaZo.Helpers.ExecuteProcessAndGetTextString(GetIntegrationHostExecutablePath(), "install");
                }

                // Start is requested on every install run, including when the service was already
                // installed.
                DravaZo.Helpers.ExecuteProcessAndGetTextString(GetIntegrationHostExecutablePath(), "start");
            }

            if(runSilently) Close();
            return;
        }

        public static bool IsIntegrationHostInstalledLocally()
        {
            return FindInstalledIntegrationHostService() != null;
        }

        /// <summary>
        /// Throws, through IntegrationHostServiceStatus, when no matching service is installed.
        /// </summary>
        public static bool IsIntegrationHostServiceRunning()
        {
            if(IntegrationHostServiceStatus() == ServiceControllerStatus.Running)
            {
                return true;
            }

            // OR it's dev/debug, because it's not a service,
            // but perhaps just running as a console app?
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName("DravaZoIntegrationHost");
            if (processes.Length > 0)
            {
                return true;
            }

            return false;
        }

        public static ServiceControllerStatus IntegrationHostServiceStatus()
        {
            var service = FindInstalledIntegrationHostService();
            if (service == null)
            {
                throw new Exception("IntegrationSoupHostService is not installed on this computer");
            }

            return service.Status;
        }

        /// <summary>
        /// Returns true at once when the service is already stopped. Any exception, such as an
        /// unknown service name or a timeout, gives false.
        /// </summary>
        private static bool TryStopService(string serviceName, int timeoutMilliseconds)
        {
            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    if (serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        return true;
                    }

                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeoutMilliseconds));
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only means the helper call returned without throwing. The text it returns is not
        /// checked.
        /// </summary>
        private static bool TryDeleteServiceUsingSc(string serviceName)
        {
            try
            {
                DravaZo.Helpers.ExecuteProcessAndGetTextString("sc.exe", "delete \"" + serviceName + "\"");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the exact legacy name is checked here, not other names that start with the legacy
        /// prefix.
        /// </summary>
        private static void CleanupLegacyServiceIfPresent()
        {
            var legacyServicePresent = ServiceController.GetServices()
                .Any(s => string.Equals(s.ServiceName, LegacyServiceName, StringComparison.OrdinalIgnoreCase));
            if (!legacyServicePresent)
            {
                return;
            }

            TryStopService(LegacyServiceName, 15000);
            TryDeleteServiceUsingSc(LegacyServiceName);
        }

        // Attach to the invoking cmd's window (so WriteLine's go to that console),
        // or create a new console if there is none.
        private static void WriteRecoveryCodeToConsole(string recoveryCode)
        {
            // AttachParentProcess (-1) attaches to the console of the process that started this
            // one. If there is no such console, a new console is created so the output still has
            // somewhere to go.
            if (!AttachConsole(AttachParentProcess))
            {
                AllocConsole();
            }

            Console.OutputEncoding = System.Text.Encoding.UTF8;
            // A null code is written as an empty line, and the flush pushes the text out before
            // Close ends the process.
            Console.WriteLine(recoveryCode ?? string.Empty);
            Console.Out.Flush();
        }
    }
}
