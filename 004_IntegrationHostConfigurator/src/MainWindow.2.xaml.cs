/*
 * Configures the listening address of the host service from a WPF window, or without a visible
 * window when the program gets a command-line argument. Window_Loaded reads the stored URL, fills
 * the port box and check boxes from it, and rebuilds receivingURL through UpdateURL.
 * ChangeButton_Click hands that URL to Process, which registers it, stores it in SharedSettings,
 * widens folder permissions and, only when the panel is visible, restarts the service. In silent
 * mode, Window_Loaded then installs, starts or uninstalls the service by running its executable,
 * and closes the window.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DravaZo;
using DravaZo.Http;

namespace IntegrationHost.Configurator
{
    public partial class MainWindow : Window
    {
        ClientSettingsSection appSettingSection;
        Configuration config;
        /// <summary>
        /// Set once in Window_Loaded when any argument is present; after that, ChangeButton_Click
        /// runs Process on the UI thread instead of on a worker task.
        /// </summary>
        bool runSilently = false;
        bool boundToHost = false;
        bool boundToPortNotHost = false;
        bool notBound = false;

        /// <summary>
        /// The address that gets registered and saved, as opposed to the display text in
        /// urlTextBox; UpdateURL keeps it in step with the controls.
        /// </summary>
        string receivingURL = "";

        public MainWindow()
        {
            InitializeComponent();



        }

        private enum RunType { RunAsApplication, Install, Uninstall }


        /// <summary>
        /// Exceptions thrown inside Process reach the catch below, because the awaited task
        /// rethrows them here. In silent mode no await is reached, so the whole call finishes
        /// before Window_Loaded moves on.
        /// </summary>
        async void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Cursor = Cursors.Wait;

                changeButton.IsEnabled = false;

                if (runSilently)
                {
                    Process(receivingURL);
                    return;
                }

                await System.Threading.Tasks.Task.Run(() => Process(receivingURL));

                return;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString(), "Url Not Set", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            finally
            {
                changeButton.IsEnabled = true;

                this.Cursor = Cursors.Arrow;
            }
        }

        private void PortTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateURL();
            return;
        }

        private void UpdateURL()
        {
            try
            {
                // Guards against handler calls that arrive before the named controls are assigned
                // during InitializeComponent.
                if (urlTextBox != null)
                {
                    urlTextBox.Text = (sslCheckBox.IsChecked.Value ? "https" : "http") +
                                      "://" +
                                      (otherComputersCheckBox.IsChecked.Value == false ? "localhost" : System.Environment.MachineName) +
                                      ":" +
                                      portTextBox.Text;

                    this.receivingURL = (sslCheckBox.IsChecked.Value ? "https" : "http") +
                                      "://" +
                                      (otherComputersCheckBox.IsChecked.Value == false ? "localhost" : "+") +
                                      ":" +
                                      portTextBox.Text;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Shared by both check boxes for their Checked and Unchecked events. Turning remote access
        /// off also clears SSL and greys its label, so the URL falls back to plain http on
        /// localhost.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sslCheckBox == null)
            {
                return;
            }

            if (otherComputersCheckBox.IsChecked.Value)
            {
                sslCheckBox.IsEnabled = true;
                sslCheckBox.Foreground = new SolidColorBrush(Colors.Black);
            }
            else
            {
                sslCheckBox.IsEnabled = true;
                sslCheckBox.IsChecked = false;
                sslCheckBox.Foreground = new SolidColorBrush(Colors.LightGray);
            }

            this.UpdateURL();
        }

        private void Process(string url)
        {
            // The second argument is a fixed identifier string passed unchanged on every call.
            HttpHelpers.EnableUrlToBeOpenedWithoutElevation(url, "c5198a6b-9e11-4535-a634-2b47154dcfc5");

            SharedSettings.HostUrl = url;

            EnsureProgramDataFolderIsWritableForAllUsers();

            // The panel is collapsed only in silent mode, so installer runs skip both the restart
            // and the message boxes.
            if (Dispatcher.Invoke(() => UIPanel.Visibility) == System.Windows.Visibility.Visible)
            {
                // Waits up to 15 seconds in total for the stop and the start together; a false
                // result only changes which message the user sees.
                if (RestartService("DravaZoIntegrationHost", 15000))
                {
                    MessageBox.Show("Changed.", "Changed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show("Changed.  Please restart the DravaZo Workflow Host service for the changes to take effect.", "Changed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    
                }
            }
        }

        /// <summary>
        /// Allow all users permission to create new files and folders within the folder
        /// </summary>
        private void EnsureProgramDataFolderIsWritableForAllUsers()
        {
            try
            {
                var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

                //create folder if missing
                DirectoryInfo dInfo;
                // The folder is created when it is missing, so the permission change below always
                // has a target.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Landario\\");
                if (!Directory.Exists(path))
                {
                    dInfo = Directory.CreateDirectory(path);
                }
                else
                {
                    dInfo = new DirectoryInfo(path);
                }

                var dSecurity = dInfo.GetAccessControl();
                // InheritOnly puts the Modify right on files and subfolders created inside the
                // folder, not on the folder entry itself.
                var rule = new FileSystemAccessRule(usersSid, FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
                bool modified;
                dSecurity.ModifyAccessRule(AccessControlModification.Add, rule, out modified);
                dInfo.SetAccessControl(dSecurity);
            }
            
            catch (Exception ex)
            {
                // Failure is only logged, so Process goes on to restart the service even when the
                // permissions were not changed.
                Log.Instance.Warn(ex,"Failed to Ensure Program Data Folder Is Writable For All Users");
            }
        }

        /// <summary>
        /// Any exception, such as a service that is missing or fails to stop, turns into false
        /// rather than reaching the caller.
        /// </summary>
        public static bool RestartService(string serviceName, int timeoutMilliseconds)
        {
            var service = new ServiceController(serviceName);
            try
            {
                int start = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                int end = Environment.TickCount;
                // The start wait gets only what is left of the budget. For example, with 15000 ms
                // and a stop that took 4000 ms, the service has 11000 ms to reach Running.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (end - start));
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

            // When nothing is stored yet, the default is saved at once, so later reads of
            // SharedSettings.HostUrl return a value.
            string url = SharedSettings.HostUrl;
            if (url == null)
            {
                url = "http://localhost:22000";
                SharedSettings.HostUrl = url;
            }

            string[] args = Environment.GetCommandLineArgs();

            if (args.Count() > 1)
            {
                runSilently = true;

                ProgressPanel.Visibility = System.Windows.Visibility.Visible;

                UIPanel.Visibility = System.Windows.Visibility.Collapsed;

                WindowStyle = WindowStyle.None;

                var runAction = args[1].Trim();

                // A first argument starting with http replaces the stored URL. Any other argument
                // that is not install or uninstall still runs silently as RunAsApplication.
                if (runAction.ToLowerInvariant().StartsWith("http"))
                {
                    url = runAction;
                }

                if (runAction.ToLower() == "install")
                {
                    runType = RunType.Install;
                }

                if (runAction.ToLower() == "uninstall")
                {
                    runType = RunType.Uninstall;
                }
            }

            if (url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase))
            {
                sslCheckBox.IsChecked = true;
            }
            else
            {
                sslCheckBox.IsChecked = false;
            }
            // Any host other than a local one checks remote access, which is how a stored +
            // address comes back with the box ticked.
            otherComputersCheckBox.IsChecked = !HttpHelpers.IsLocalHostUrl(url);


            int index = url.LastIndexOf(":");
            index = url.Substring(index + 1).StartsWith("//") ? (url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase) ? 443 : 80) : Convert.ToInt32(url.Substring(index + 1, (url.Substring(index + 1).IndexOf("/") > 0 ? url.Substring(index + 1).IndexOf("/") : url.Length - (index + 1))));
            portTextBox.Text = index.ToString();

            UpdateURL();

            if (runSilently == true)
            {
                if (runType != RunType.Uninstall)
                {
                    // Runs Process with the rebuilt URL before any install or start, so the
                    // service reads the new address when it starts.
                    ChangeButton_Click(this, null);
                }
            }

            // The installed check must come first, because IntegrationHostServiceRunning calls
            // IntegrationHostServiceStatus, which throws when no matching service exists.
            if (runType == RunType.Uninstall && IsIntegrationHostInstalledLocally())
            {
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.StartsWith("DravaZoIntegrationHost"));
                if (service == null)
                {
                    return;
                }

                if (IsIntegrationHostServiceRunning())
                {
                    // Stop is requested without waiting for the Stopped state before the uninstall
                    // command runs.
                    service.Stop();
                }


                DravaZo.Helpers.ExecuteProcessAndGetTextString("DravaZoIntegrationHost.exe", "uninstall");

            }

            if (runType == RunType.Install)
            {
                if (IsIntegrationHostInstalledLocally() == false)
                {
                    DravaZo.Helpers.ExecuteProcessAndGetTextString("DravaZoIntegrationHost.exe", "install");
                }

                // Start runs on every install pass, including when the service was already
                // installed.
                DravaZo.Helpers.ExecuteProcessAndGetTextString("DravaZoIntegrationHost.exe", "start");

            }

            if (runSilently == true)
            {
                // We were run silently (likely by the installer custom action), where a service may be installed by this run, 
                // which means to run the service we need the main app (this one) to close so something else can claim that port
                Close();
            }
        }

        public static bool IsIntegrationHostInstalledLocally()
        {
            // Matches the first service whose name begins with the prefix, so a renamed instance
            // with a suffix still counts.
            var service = ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName.StartsWith("DravaZoIntegrationHost"));
            if (service == null)
            {
                return false;
            }

            return true;
        }

        public static bool IsIntegrationHostServiceRunning()
        {

            // first try the service
            if (IntegrationHostServiceStatus() == ServiceControllerStatus.Running)
            {
                return true;
            }

            // apparently the service isnt running, but if the process isnt running as a service, the check above wont work
            // so here we make sure that the process is really NOT running
            if (System.Diagnostics.Process.GetProcessesByName("DravaZoIntegrationHost").Length > 0)
            {
                return true;
            }

            return false;
        }

        public static ServiceControllerStatus IntegrationHostServiceStatus()
        {
            var service = ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName.StartsWith("DravaZoIntegrationHost"));
            if (service == null)
            {
                // Callers must check IsIntegrationHostInstalledLocally first, or handle this
                // exception.
                throw new Exception("DravaZoIntegrationHost is not installed on this computer");
            }
            return service.Status;
        }
    }
}
