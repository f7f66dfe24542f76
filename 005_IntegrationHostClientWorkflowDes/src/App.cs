/*
 * Starts the designer by turning the command line into a workflow id, a create or clone choice, an
 * optional host address and a sign-in handoff id, and by handing a second launch for the same
 * workflow over to the window already open. It then checks that the host is installed or reachable
 * and licensed, signs the user in and checks their rights; each failure shows a message and exits
 * with its own code. Next it loads the hosted workflows and lets a WorkflowFunctionComboBox
 * create, import, clone or edit the root receiver setting, and makes the editor window it returns
 * the main window. The remaining handlers serve the window and toolbar templates in App.xaml,
 * handing each templated control or click to the SettingsEditorDialogWindow that hosts it.
 */
using DravaZo;
using DravaZo.Dialogs;
using DravaZo.Dialogs.AI;
using DravaZo.Extensions;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Transport;
using IntegrationHost.Client.Controls;
using IntegrationHost.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace IntegrationHost.Client.WorkflowDesigner
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Named mutex for the workflow being edited, kept in a static field so it stays referenced
        /// for the life of the process.
        /// </summary>
        static System.Threading.Mutex mutex;
        /// <summary>
        /// Editor window built at the end of OnStartup; ShowMe restores and activates it when
        /// another launch for the same workflow broadcasts WM_SHOWME.
        /// </summary>
        SettingsEditorDialogWindow dialogWindow;
        /// <summary>
        /// Log items taken from the AI design dialog, later handed to the editor window so they
        /// stay available there.
        /// </summary>
        private List<AICallLogItem> aICallLogItems;

        /// <summary>
        /// Runs as async void, so each await hands control back to the dispatcher while the host is
        /// contacted. Exit codes tell the failures apart: 1 bad command line, 2 host not installed,
        /// 3 unlicensed, 5 unreachable, 6 service stopped, 7 unsupported receiver, 8 sign-in error,
        /// 9 no access, 10 create or clone denied, 11 edit denied, 12 workflow not found.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Set only by the "newai" argument; it selects the AI dialog route below and requires
            // the right to create workflows.
            bool createWorkflowFromAI = false;

            // Errors reported through Log are shown as one message that joins the outer and inner
            // messages, e.g. "Timeout - Socket closed"; an exception raised while showing the box
            // is discarded, so reporting never throws back into the code that logged.
            Log.ErrorAction = (ex) =>
            {
                try
                {
                    string msg = ex.Message;
                    if (ex.InnerException != null)
                    {
                        msg += " - " + ex.InnerException.Message;
                    }

                    MessageBox.Show(msg, "Workflow Designer Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch (Exception exp)
                {
                }
            };

            // Installs the WPF environment implementation first, so every later step of startup
            // uses it.
            DravaZo.Functions.EnvironmentFunctions.SetInstance(new DravaZo.EnvironmentFunctionsForWPF());

            // Exceptions on any thread that nothing catches are logged by
            // UnhandledExceptionHandler; this handler cannot stop the process from ending.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            // Guid.Empty means a new workflow throughout the rest of startup; a real id means an
            // existing workflow, to be edited or cloned.
            Guid workflowToLoad = Guid.Empty;
            Type workflowTypeToLoad = null;
            string serverUrl = null;
            // Stays empty unless a --handoff= argument is given, and is passed to sign-in either
            // way.
            string authHandoffId = string.Empty;
            bool clone = false;
            AdminAuthState authState;
            List<Workflow> hostedWorkflows;

            try
            {
                // args[0] is the program path, so the first user argument is args[1].
                string[] args = Environment.GetCommandLineArgs();
                Log.Instance.Info("Integration Workflow Desginer loading with " + args.Length.ToString() + " arguments. - " + string.Join(" ", args));

                if (args.Count() > 1)
                {
                    // Lower-cased so the keywords match in any case; the id branch below reads the
                    // original args[1] instead, so its "CLONE" prefix must be upper case.
                    string workflowname = args[1].ToLower();
                    if (workflowname == "new")
                    {
                        workflowToLoad = Guid.Empty;
                    }
                    else if (workflowname == "newai")
                    {
                        workflowToLoad = Guid.Empty;
                        createWorkflowFromAI = true;
                    }
                    else if (workflowname == "newdatabase")
                    {
                        workflowToLoad = Guid.Empty;
                        workflowTypeToLoad = typeof(EditDatabaseReceiverSetting);
                    }
                    else if (workflowname == "newdirectoryscan")
                    {
                        workflowToLoad = Guid.Empty;
                        workflowTypeToLoad = typeof(EditDirectoryScanReceiverSetting);
                    }
                    else if (workflowname == "newhttp")
                    {
                        workflowToLoad = Guid.Empty;
                        workflowTypeToLoad = typeof(EditHttpReceiverConnectionSetting);
                    }
                    else if (workflowname == "newwebservice")
                    {
                        MessageBox.Show(UnsupportedWcfReceiverGuard.BuildMessage(), "Unsupported WCF Receiver", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                        // Exits before any contact with the host.
                        Environment.Exit(7);
                        return;
                    }
                    else if (workflowname == "install")
                    {
                        // Install mode records the program path in shared settings and exits with
                        // 0 without opening a window. When the assembly is a .dll next to its
                        // launcher, the last three characters are swapped, e.g. "Designer.dll"
                        // becomes "Designer.exe".
                        string pathofexe = Assembly.GetExecutingAssembly().Location;
                        if (pathofexe.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
                        {
                            pathofexe = pathofexe.Substring(0, pathofexe.Length - 3) + "exe";
                        }
                        SharedSettings.IntegrationWorkflowDesignerPath = pathofexe;
                        Environment.Exit(0);
                    }
                    else
                    {
                        // "CLONE" followed by an id, e.g. "CLONE3f2a…", sets clone and parses the
                        // rest; Guid.Parse throws on anything that is not a GUID, which the catch
                        // below turns into exit code 1.
                        string guidstring = args[1].Trim();
                        if (guidstring.StartsWith("CLONE"))
                        {
                            clone = true;
                            guidstring = guidstring.Substring(5);
                        }
                        workflowToLoad = Guid.Parse(guidstring);
                    }

                    // A third argument counts as the host address only if it does not start with
                    // "--"; with "{id} --handoff=abc" serverUrl stays null and the local host is
                    // used.
                    if (args.Count() > 2 && !args[2].StartsWith("--", StringComparison.OrdinalIgnoreCase))
                    {
                        serverUrl = args[2];
                    }

                    // Scans from index 2, so --handoff= may come second or later; if it appears
                    // more than once, the last value wins.
                    for (int i = 2; i < args.Length; i++)
                    {
                        string arg = args[i];
                        if (arg.StartsWith("--handoff=", StringComparison.OrdinalIgnoreCase))
                        {
                            authHandoffId = arg.Substring("--handoff=".Length);
                        }
                    }
                }
                else
                {
                    // With no arguments the designer behaves as for "new".
                    workflowToLoad = Guid.Empty;
                }
            }
            catch (Exception startupException)
            {
                // Shows the message, the full command line and the stack trace, then ends with
                // code 1.
                MessageBox.Show(
                    $"An unexpected error occurred while loading the Integration Workflow Designer.\n\n" +
                    $"Message: {startupException.Message}\n\n" +
                    $"Command line: {string.Join(" ", Environment.GetCommandLineArgs())}\n\n" +
                    $"Stack Trace:\n{startupException.StackTrace}",
                    "Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    MessageBoxResult.OK,
                    MessageBoxOptions.ServiceNotification);

                Environment.Exit(1);
            }


            Log.Instance.Info("Integration Workflow Desginer loading for workflow " + workflowToLoad.ToString());

            // Only an existing workflow opened for editing gets the single-window check; new and
            // cloned workflows may open any number of windows.
            if (workflowToLoad != Guid.Empty && !clone)
            {
                // The same id-based name feeds both the mutex and the registered window message,
                // so only a designer for this workflow answers the broadcast.
                string unique = "DravaZoWorkflowDesigner" + workflowToLoad.ToString();
                mutex = new System.Threading.Mutex(true, unique);
                NativeMethods.WM_SHOWME = NativeMethods.RegisterWindowMessage("WM_SHOWME" + unique);
                // A zero timeout tests the mutex without blocking. Success means no other designer
                // holds this workflow and startup goes on; otherwise WM_SHOWME is broadcast to all
                // top-level windows, the running designer's WndProc brings its window forward, and
                // this process exits with 0.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    mutex.ReleaseMutex();
                }
                else
                {
                    NativeMethods.PostMessage(
                        (IntPtr)NativeMethods.HWND_BROADCAST,
                        NativeMethods.WM_SHOWME,
                        IntPtr.Zero,
                        IntPtr.Zero);
                    Environment.Exit(0);
                }
            }

            SystemSettings.Instance.FunctionSettings = FunctionSettings.Load("DravaZoIntegrationWorkflowDesigner");

            // The combo box does the creating, importing or editing of the root receiver setting,
            // and at the end builds the editor window.
            WorkflowFunctionComboBox comboBox = new WorkflowFunctionComboBox
            {
                ConnectionSettingType = SettingTypes.Receiver,
                AlwaysEditsInNewDialog = false,
                AddSource = AddSources.LocalHostOnly
            };
            comboBox.SelectionChanged += WorkflowFunctionComboBox_SelectionChanged;

            // The shared-settings host address is the default; an address given on the command
            // line replaces it and skips the local install and service checks.
            string serverUrlSetting = WorkflowHost.Client.SharedSettings.HostUrl;

            if (serverUrl != null)
            {
                serverUrlSetting = serverUrl;
            }
            else
            {
                if (!WorkflowHost.Client.SharedSettings.IsIntegrationHostInstalledLocally())
                {
                    Log.Instance.Error("You need to install the Integration Host on this computer.");
                    MessageBox.Show("You need to install the Integration Host on this computer.", "Integration Host not installed", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    Environment.Exit(2);
                }

                if (!WorkflowHost.Client.SharedSettings.IsIntegrationHostServiceRunning())
                {
                    Log.Instance.Error("You need to start the DravaZo Integration Host service on this computer.");
                    MessageBox.Show("You need to start the DravaZo Integration Host service on this computer.  This will now close.", "Integration Host not running", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    Environment.Exit(6);
                }
            }

            // Started before the first request to the host, the Ping below.
            CertificatePinning.Start();
            Log.Instance.Info("Creating WorkflowDesginer directed to the host at '" + serverUrlSetting + "'");
            // Stored on the WorkflowManager singleton, so later workflow loading uses this same
            // client.
            WorkflowManager.Instance.WorkflowHostClient = new WorkflowHost.Client.WorkflowHostClient(serverUrlSetting);
            var workflowHostClient = WorkflowManager.Instance.WorkflowHostClient;

            try
            {
                // Ping is the first network call: an invalid licence exits with 3, and any
                // exception, HTTP or other, exits with 5.
                WorkflowHost.Client.PingDetail pingDetail = await workflowHostClient.Ping();
                if (pingDetail.IsLicenseValid == false)
                {
                    MessageBox.Show("You need a valid Integration Host license to run this designer as all workflows that you edit here belong to your it.  Please license the Host. This will now close.", "Workflow Host needs license", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                    Environment.Exit(3);
                }
            }
            catch (HttpRequestException httpException)
            {
                Log.Instance.Error(httpException);
                MessageBox.Show("Cannot Ping the Integration Host at '" + serverUrlSetting + "'.  Try restarting the service. This will now close.", "Workflow Host needs license", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                Environment.Exit(5);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                MessageBox.Show("Cannot connect to the Integration Host at '" + serverUrlSetting + "'.  Try restarting the service. This will now close.", "Workflow Host needs license", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                Environment.Exit(5);
            }

            try
            {
                // Passes the --handoff= id, which is empty when none was given; an exception exits
                // with 8, while a null or unauthenticated result shuts down quietly with no
                // message.
                authState = await IntegrationHostDesktopAuthenticator.EnsureAuthenticatedAsync(workflowHostClient, null, true, authHandoffId);
            }
            catch (Exception authenticationException)
            {
                Log.Instance.Error(authenticationException);
                MessageBox.Show("Sign-in to Integration Host could not be completed. This designer will now close.", "Integration Host sign-in required", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                Environment.Exit(8);
                return;
            }
            if (authState?.IsAuthenticated != true)
            {
                Shutdown();
                return;
            }
            // The checks run in order: any workflow access (9), then the right to create for new,
            // AI or clone runs (10), then the right to edit for plain edits (11). For example,
            // "CLONE{id}" run by a user without create rights ends with 10.
            if (!IntegrationHostDesktopAuthenticator.CanUseIntegrationHost(authState))
            {
                MessageBox.Show((string.IsNullOrWhiteSpace(authState?.DisplayName) ? "This user" : authState.DisplayName) + " is signed in, but no workflows have been granted to this user or one of their groups.", "No workflow access", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                Environment.Exit(9);
                return;
            }
            if ((workflowToLoad == Guid.Empty || createWorkflowFromAI || clone) && !IntegrationHostDesktopAuthenticator.CanCreateOrDeleteWorkflows(authState))
            {
                MessageBox.Show("Only administrators can create or clone workflows.", "Workflow permission required", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                Environment.Exit(10);
                return;
            }
            if (workflowToLoad != Guid.Empty && !clone && !IntegrationHostDesktopAuthenticator.CanEditGrantedWorkflow(authState))
            {
                MessageBox.Show("You do not have permission to edit this workflow.", "Workflow edit denied", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                Environment.Exit(11);
                return;
            }

            // Refreshes WorkflowManager's hosted list, which the id is looked up in next.
            hostedWorkflows = await workflowHostClient.GetWorkflows();
            WorkflowManager.Instance.UpdateHostedWorkflows(hostedWorkflows);

            WorkflowDetail workflowDetails = null;
            IReceiverSetting setting = null;
            if (workflowToLoad != Guid.Empty)
            {
                // A linear scan with no break, so if two entries share the id, the last one wins;
                // the combo box is awaited before the setting is cast, and the cast throws if the
                // setting is not an IReceiverSetting.
                foreach (var wd in WorkflowManager.Instance.Workflows)
                {
                    if (wd.Id == workflowToLoad)
                    {
                        workflowDetails = wd;
                        await comboBox.GetSettingFromWorkflowHostIfRequired(workflowDetails);
                        setting = (IReceiverSetting)workflowDetails.Setting;
                    }
                }
            }
            // An id that is not in the list, whether missing or not granted, exits with 12.
            if (workflowToLoad != Guid.Empty && workflowDetails == null)
            {
                MessageBox.Show("The workflow could not be loaded. It may not exist, or this account may not have access to it.", "Workflow unavailable", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                Environment.Exit(12);
                return;
            }

            if (createWorkflowFromAI)
            {
                // The modal AI dialog is the only window while it is open, so the shutdown mode is
                // switched to keep the app alive when it closes; the normal mode is restored
                // afterwards.
                Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                CreateWorkflowAI wf = new CreateWorkflowAI();
                wf.ShowDialog();

                // Set by Close_Click, which has already called Shutdown; startup stops instead of
                // building the editor.
                if (isClosing)
                {
                    return;
                }

                Current.ShutdownMode = ShutdownMode.OnLastWindowClose;

                // The dialog closed without producing a setting, so no editor window is created.
                if (wf.RecieverSetting == null)
                {
                    Shutdown();
                    return;
                }

                aICallLogItems = wf.GetAllLogItems();

                comboBox.Setting = wf.RecieverSetting;
                await comboBox.ImportSetting(wf.WorkflowPattern, false, true, true);
            }

            else if (setting == null)
            {
                // Here setting is null, which means a new workflow; workflowTypeToLoad comes from
                // "newdatabase", "newdirectoryscan" or "newhttp", and is null for plain "new".
                await comboBox.CreateNewSetting(workflowTypeToLoad, true);
            }
            else
            {
                if (clone)
                {
                    // A clone gathers the root and every nested setting instance and imports them
                    // as a set, while a plain edit passes the loaded setting to EditSetting.
                    List<ISetting> settings = new List<ISetting>();
                    settings.AddRange(Setting.GetAllSettingInstances(setting));
                    comboBox.Setting = setting;
                    await comboBox.ImportSetting(settings, false, true, true);
                }
                else
                {
                    await comboBox.EditSetting(setting);
                }
            }

            // setting is still null on the new and AI routes, and is passed as it is.
            dialogWindow = comboBox.GetSettingEditorDialogWindow(comboBox, setting);

            // Becomes MainWindow, which the Application-level minimize, maximize, restore and
            // close handlers act on.
            MainWindow = dialogWindow;

            dialogWindow.Title = "Integration Workflow Designer";

            if (aICallLogItems != null)
            {
                dialogWindow.SetAllLogItems(aICallLogItems);
            }

            // Hooks the window's messages, so WM_SHOWME broadcasts from later launches for this
            // workflow bring this window forward.
            if (workflowToLoad != Guid.Empty)
            {
                HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(dialogWindow).Handle);
                source.AddHook(WndProc);
            }
        }

        /// <summary>
        /// Always returns zero without setting handled, so every message, WM_SHOWME included, still
        /// reaches default processing.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NativeMethods.WM_SHOWME)
            {
                ShowMe();
            }

            return IntPtr.Zero;
        }
        void ShowMe()
        {
            // A minimized window is restored first, so it is visible when it is activated.
            if (dialogWindow.WindowState == WindowState.Minimized)
            {
                dialogWindow.WindowState = WindowState.Normal;
            }
            dialogWindow.Activate();
        }

        private void WorkflowFunctionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Window.GetWindow finds the window that holds the clicked button, so one handler serves
        /// every window using the template.
        /// </summary>
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow((DependencyObject)sender).WindowState = WindowState.Minimized;
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow((DependencyObject)sender).WindowState = WindowState.Maximized;
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow((DependencyObject)sender).WindowState = WindowState.Normal;
        }

        private bool isClosing;

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Set before closing, so an OnStartup still waiting on the AI dialog sees it and
            // stops; Shutdown then ends the app whatever the shutdown mode is.
            isClosing = true;
            Window.GetWindow((DependencyObject)sender).Close();
            App.Current.Shutdown();
        }

        private void MinimizeApplication_Click(object sender, RoutedEventArgs e)
        {
            // These Application variants act on MainWindow whatever the sender is.
            System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        private void MaximizeApplication_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.MainWindow.WindowState = WindowState.Maximized;
        }

        private void RestoreApplication_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;
        }

        private void CloseApplication_Click(object sender, RoutedEventArgs e)
        {
            // Closing MainWindow ends the app under OnLastWindowClose once no other window is
            // open.
            System.Windows.Application.Current.MainWindow.Close();
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var comException = e.Exception as System.Runtime.InteropServices.COMException;
            // Only a COMException with this exact error code is marked handled and swallowed;
            // every other exception is left to WPF's default handling.
            if (comException != null && comException.ErrorCode == -2147221040)
            {
                e.Handled = true;
            }
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Logs the full text of the exception, stack trace included; the cast expects the
            // thrown object to be an Exception.
            Exception e = (Exception)args.ExceptionObject;
            Log.Instance.Error(e, e.ToString());
        }

        private void ActivityHostNavigateBackButton_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar forwarders need the template to sit inside a SettingsEditorDialogWindow;
            // in any other window the as-cast gives null and the call throws.
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.navigateBackButton_Click(sender, e);
        }

        private void ActivityHostNavigateForwardButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.navigateForwardButton_Click(sender, e);
        }

        private void ActivityHostSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.SaveButton_Click(sender, e);
        }

        private void ActivityHostExport_Click(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.ExportButton_Click(sender, e);
        }

        private void ActivityHostSaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.SaveAndCloseButton_Click(sender, e);
        }

        private void ActivityHostClose_Click(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.CancelButton_Click(sender, e);
        }

        private void SaveButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Templated controls have no fields in the window, so each Loaded handler hands its
            // control to the window's matching property when the control appears.
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.SaveButton = (Button)sender;
        }

        private void CancelButton_Loaded(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.CloseButton = (Button)sender;
        }

        private void ExportButton_Loaded(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.ExportButton = (Button)sender;
            // Called from both the export button and the help text Loaded handlers, so it runs
            // again once each control has been handed over, whichever loads last.
            window.MainSetExportButtonVisibility();
        }

        private void HelpWithWorkflowHyperlink_Loaded(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.HelpTextBlock = (TextBlock)sender;
            window.MainSetExportButtonVisibility();
        }

        private void navigateBackButton_Loaded(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.navigateBackButton = (Button)sender;
        }

        private void navigateForwardButton_Loaded(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.navigateForwardButton = (Button)sender;
        }

        private void SaveAndCloseButton_Loaded(object sender, RoutedEventArgs e)
        {
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.SaveAndCloseButton = (Button)sender;
            // Assigns SaveRequired to itself so its setter runs again now that SaveAndCloseButton
            // has been handed over.
            window.SaveRequired = window.SaveRequired;
        }

        private void HelpWithWorkflowHyperlink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ProcessStartInfo sInfo = new ProcessStartInfo("https://help.workflowdesigner.example/inapptutorials/workflowdesignerhelp.html");
            // Needed to open a web address in the default browser, because Process.Start does not
            // use the shell by default on .NET.
            sInfo.UseShellExecute = true;
            Process.Start(sInfo);
        }

        private void WorkflowNameTextbox_Loaded(object sender, RoutedEventArgs e)
        {
            Xceed.Wpf.Toolkit.WatermarkTextBox textBox = (Xceed.Wpf.Toolkit.WatermarkTextBox)sender;
            SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            window.WorkflowPatternNameTextBox = textBox;
            // The watermark shows the window's pattern name. The box is hidden when the root
            // setting is not an IWorkflowPattern, and Text is set only when the pattern name
            // differs from the root setting's Name; e.g. "Orders" against "Receiver A" fills the
            // box, while equal names leave it empty so the watermark shows.
            textBox.Watermark = window.WorkflowPatternName;

            IWorkflowPattern workflowPattern = window.RootSetting as IWorkflowPattern;
            if (workflowPattern == null)
            {
                textBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (window.RootSetting.Name != workflowPattern.WorkflowPatternName)
                {
                    textBox.Text = workflowPattern.WorkflowPatternName;
                }
            }
        }

        private void WorkflowNameTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Only edits made while the box has keyboard focus mark the workflow as needing a
            // save; the Text set in WorkflowNameTextbox_Loaded does not.
            if (textBox.IsKeyboardFocusWithin)
            {
                SettingsEditorDialogWindow window = System.Windows.Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
                window.SaveRequired = true;
            }
        }

    }
}
