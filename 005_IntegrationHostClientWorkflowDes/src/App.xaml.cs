/*
 * Starts the workflow designer and then serves as the event sink for controls in its editor
 * windows. OnStartup turns the command line into a mode: a blank new workflow, an AI-drafted one,
 * a new one of a given receiver type, an install step, or editing or cloning a workflow by its
 * GUID. It then allows one editor per workflow through a named mutex and a registered window
 * message, and checks that the host is reachable and licensed. Next it loads the hosted workflows,
 * builds or imports the setting, and opens the editor window. The remaining handlers find their
 * owning window with Window.GetWindow and forward the click or attach the control to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DravaZo;
using DravaZo.Dialogs;
using DravaZo.Dialogs.AI;
using DravaZo.Functions;
using IntegrationHost.Types;
using System.Windows.Interop;
using DravaZo.Dialogs.SettingsEditors;
using WorkflowHost.Client;

namespace IntegrationHost.Client.WorkflowDesigner
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App: Application
    {
        /// <summary>
        /// Static so it stays reachable for the whole process. The first instance keeps ownership
        /// of it, and that ownership is what makes a later launch for the same workflow see it as
        /// taken.
        /// </summary>
        static Mutex mutex;
        /// <summary>
        /// The editor window built at the end of OnStartup. ShowMe needs it to bring the window
        /// forward when another launch signals.
        /// </summary>
        SettingsEditorDialogWindow dialogWindow;
        /// <summary>
        /// Log of the AI calls made while drafting a workflow. It is only set on the new-AI path
        /// and is handed to the editor window so the calls stay visible there.
        /// </summary>
        List<AICallLogItem> aICallLogItems;
        /// <summary>
        /// Set by Close_Click. OnStartup checks it after the AI dialog returns and stops there
        /// instead of going on to build the editor.
        /// </summary>
        bool isClosing = false;

        /// <summary>
        /// Declared async void because it overrides a void hook. Each await resumes on the UI
        /// thread, and every fatal startup condition ends the process with its own exit code: 1 bad
        /// arguments, 2 host not installed, 6 service stopped, 3 unlicensed, 5 ping failed.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Only the "newai" argument sets this, and the AI branch below is checked before any
            // other load choice.
            bool createWorkflowFromAI = false;

            // Any error logged from here on is shown in a message box. The try/catch around the
            // box means reporting an error can never throw a second exception back into the
            // caller.
            DravaZo.Log.ErrorAction = (ex) =>
            {
                try
                {
                    var errorString = ex.Message;
                    if (ex.InnerException != null) errorString += $" - {ex.InnerException.Message}";
                    System.Windows.MessageBox.Show(errorString, "Workflow Designer Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);
                }
                catch (Exception)
                {
                }
            };
            DravaZo.Functions.EnvironmentFunctions.SetInstance(new DravaZo.EnvironmentFunctionsForWPF());
            // Only logs the exception. The runtime still ends the process after an unhandled
            // exception on a non-UI thread.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            // Guid.Empty means "create new" everywhere below. A non-empty value means an existing
            // hosted workflow is being edited or cloned.
            Guid workflowToLoad = Guid.Empty;
            Type workflowTypeToLoad = null;
            string serverUrl = null;
            bool clone = false;
            try
            {
                var args = Environment.GetCommandLineArgs();

                // Just to have a record of this
                Log.Instance.Info("Integration Workflow Desginer loading with " + args.Length.ToString() + " arguments. - " + string.Join(" ", args));

                // args[0] is the program path, so args[1] holds the mode and args[2] the optional
                // host URL. The mode keywords are matched after lower-casing, so "NewHttp" works
                // the same as "newhttp".
                if (args.Count() > 1)
                {
                    var arg1 = args[1].ToLower();
                    if (arg1 == "new")
                        workflowToLoad = Guid.Empty;
                    else if (arg1 == "newai")
                    {
                        workflowToLoad = Guid.Empty;
                        createWorkflowFromAI = true;
                    }
                    else if (arg1 == "newdatabase")
                    {
                        workflowToLoad = Guid.Empty;
                        // Each typed "new" mode passes a setting type to CreateNewSetting. The
                        // plain "new" mode and a missing argument pass null.
                        workflowTypeToLoad = typeof(EditDatabaseReceiverSetting);
                    }
                    else if (arg1 == "newdirectoryscan")
                    {
                        workflowToLoad = Guid.Empty;
                        workflowTypeToLoad = typeof(EditDirectoryScanReceiverSetting);
                    }
                    else if (arg1 == "newhttp")
                    {
                        workflowToLoad = Guid.Empty;
                        workflowTypeToLoad = typeof(EditHttpReceiverConnectionSetting);
                    }
                    else if (arg1 == "newwebservice")
                    {
                        workflowToLoad = Guid.Empty;
                        workflowTypeToLoad = typeof(EditWebServiceReceiverConnectionSetting);
                    }
                    else if (arg1 == "install")
                    {
                        // Records where the designer executable lives in a shared setting and
                        // exits without showing any window. When the entry assembly is a .dll,
                        // only the extension is swapped, keeping the dot: "C:\App\Designer.dll"
                        // becomes "C:\App\Designer.exe".
                        string executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        if (executablePath.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
                            executablePath = executablePath.Substring(0, executablePath.Length - 3) + "exe";
                        DravaZo.SharedSettings.IntegrationWorkflowDesignerPath = executablePath;
                        Environment.Exit(0);
                    }
                    else
                    {
                        // Any other argument must be a GUID, optionally prefixed with CLONE. This
                        // prefix test is case-sensitive because it uses the trimmed, not the
                        // lower-cased, text. "CLONE1b4e28ba-2fa1-11d2-883f-0016d3cca427" sets
                        // clone and parses the 36 characters after the first five. A malformed
                        // value makes Guid.Parse throw, which lands in the catch below and exits
                        // with code 1.
                        var s = args[1].Trim();
                        if (s.StartsWith("CLONE"))
                        {
                            clone = true;
                            s = s.Substring(5);
                        }
                        workflowToLoad = Guid.Parse(s);
                    }
                }
                else
                {
                    // New file
                    workflowToLoad = Guid.Empty;
                }
                // Giving a URL here also skips the local install and service checks further down.
                if (args.Count() > 2)
                {
                    // If servername is specified then connect to the specified url, not the local one.
                    serverUrl = args[2];
                }
            }
            catch (Exception ex)
            {
                // DefaultDesktopOnly puts the box on the active desktop even though no window of
                // this app exists yet.
                System.Windows.MessageBox.Show("An unexpected error occurred while loading the Integration Workflow Designer.\n\nMessage: " + ex.Message + "\n\nCommand line: " + string.Join(" ", Environment.GetCommandLineArgs()) + "\n\nStack Trace:\n" + ex.StackTrace, "Startup Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);

                Environment.Exit(1); // Error
            }

            // Just to have a record of this
            Log.Instance.Info("Integration Workflow Desginer loading for workflow " + workflowToLoad.ToString());

            // The single-instance rule applies only when editing an existing workflow. New
            // workflows and clones may open many times, because each one produces a different
            // workflow.
            if (workflowToLoad != Guid.Empty && !clone)
            {
                // The mutex name and the window message name both include the workflow id, so a
                // second launch only collides with an editor for the same workflow.
                string uniq = "DravaZoWorkflowDesigner" + workflowToLoad.ToString();
                mutex = new System.Threading.Mutex(true, uniq);
                NativeMethods.WM_SHOWME = NativeMethods.RegisterWindowMessage("WM_SHOWME" + uniq);

                // The constructor already took ownership if it created the mutex, so this
                // zero-timeout wait succeeds recursively, and the single release still leaves one
                // ownership held. If another process owns the mutex, the wait fails straight away,
                // the message is broadcast to all top-level windows, and this launch exits so the
                // existing editor comes forward instead.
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

            // Load the settings that have been loaded into SystemSettings so the user doesn't need to tell you the function server again
            DravaZo.SystemSettings.Instance.FunctionSettings = DravaZo.Functions.FunctionSettings.Load("DravaZoIntegrationWorkflowDesigner");
            // The combo box is never placed in a window. It serves as the engine that loads,
            // creates and imports receiver settings and builds the editor window at the end.
            WorkflowFunctionComboBox workflowFunctionComboBox = new WorkflowFunctionComboBox() { ConnectionSettingType = DravaZo.Extensions.SettingTypes.ReceiverSetting, AlwaysEditsInNewDialog = false, AddSource = DravaZo.Dialogs.AddSources.WorkflowPatterns };
            workflowFunctionComboBox.SelectionChanged += WorkflowFunctionComboBox_SelectionChanged;

            // The stored host URL is the default. A URL from the command line replaces it and
            // skips the local checks.
            string serverUrlSetting = WorkflowHost.Client.SharedSettings.HostUrl;
            if (serverUrl != null)
            {
                serverUrlSetting = serverUrl;
            }
            else
            {
                // Check Integration Host installed and running
                if (!WorkflowHost.Client.SharedSettings.IsIntegrationHostInstalledLocally())
                {
                    Log.Instance.Error("You need to install the Integration Host on this computer.");
                    System.Windows.MessageBox.Show("You need to install the Integration Host on this computer.", "Integration Host not installed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                    Environment.Exit(2); // Workaround for the above call sometimes hangs
                }
                if (!WorkflowHost.Client.SharedSettings.IsIntegrationHostServiceRunning())
                {
                    Log.Instance.Error("You need to start the DravaZo Integration Host service on this computer.");
                    System.Windows.MessageBox.Show("You need to start the DravaZo Integration Host service on this computer.  This will now close.", "Integration Host not running", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                    Environment.Exit(6); // Workaround for the above call sometimes hangs
                }
            }

            // Started before the host client makes its first request below.
            CertificatePinning.Start();

            Log.Instance.Info($"Creating WorkflowDesginer directed to the host at '{serverUrlSetting}'");
            // Ping host to check it's running otherwise exit
            DravaZo.WorkflowManager.Instance.WorkflowHostClient = new WorkflowHostClient(serverUrlSetting);
            try
            {
                // Ping is the first call to the host. It confirms the host is reachable and that
                // its license is valid before any workflow data is loaded.
                var ping = await DravaZo.WorkflowManager.Instance.WorkflowHostClient.Ping();
                if (!ping.IsLicenseValid)
                {
                    System.Windows.MessageBox.Show("You need a valid Integration Host license to run this designer as all workflows that you edit here belong to your it.  Please license the Host. This will now close.", "Workflow Host needs license", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                    Environment.Exit(3); // Workaround for the above call sometimes hangs
                }
            }
            catch (HttpRequestException  httpEx)
            {
                Log.Instance.Error(httpEx);
                System.Windows.MessageBox.Show($"Cannot Ping the Integration Host at '{serverUrlSetting}'.  Try restarting the service. This will now close.", "Workflow Host needs license", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                Environment.Exit(5); // Workaround for the above call sometimes hangs

            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                System.Windows.MessageBox.Show($"Cannot connect to the Integration Host at '{serverUrlSetting}'.  Try restarting the service. This will now close.", "Workflow Host needs license", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                Environment.Exit(5); // Workaround for the above call sometimes hangs

            }

            // Refreshes the manager's hosted workflow list before the id lookup below.
            List<IntegrationHost.Types.Workflow> workflows = await DravaZo.WorkflowManager.Instance.WorkflowHostClient.GetWorkflows();
            DravaZo.WorkflowManager.Instance.UpdateHostedWorkflows(workflows);

            DravaZo.Functions.Settings.IReceiverSetting setting = null;

            // Load the existing workflow or create a new one
            if (workflowToLoad != Guid.Empty)
            {
                // If no hosted workflow has the requested id, setting stays null. In that case the
                // branch chain below falls through to creating a new setting instead of editing or
                // cloning.
                foreach (WorkflowDetail workflowDetails in DravaZo.WorkflowManager.Instance.Workflows)
                    if (workflowDetails.Id == workflowToLoad)
                    {
                        // Fetches the full setting from the host where needed, so Setting is
                        // filled before it is cast.
                        await workflowFunctionComboBox.GetSettingFromWorkflowHostIfRequired(workflowDetails);
                        setting = (DravaZo.Functions.Settings.IReceiverSetting)workflowDetails.Setting;
                    }
            }
            // Create from AI
            if (createWorkflowFromAI)
            {
                // Keep the application alive while the AI window is the only window.
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // Get AI help
                var createWorkflowAI = new CreateWorkflowAI();
                // Runs as a modal dialog. The user may close the whole application from it, which
                // is why isClosing is checked straight after it returns.
                createWorkflowAI.ShowDialog();

                if (isClosing) return;

                // Allow windows to close again now.
                Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;

                // A null result means the user closed the AI dialog without producing a workflow,
                // so the application shuts down explicitly. With the shutdown mode reset, no
                // window is left open to keep it running.
                if (createWorkflowAI.RecieverSetting == null)
                {
                    Application.Current.Shutdown();
                    return;
                }

                aICallLogItems = createWorkflowAI.GetAllLogItems();
                workflowFunctionComboBox.Setting = createWorkflowAI.RecieverSetting;
                // Imports the AI-generated pattern over the setting just assigned, which is why
                // Setting is set first.
                await workflowFunctionComboBox.ImportSetting(createWorkflowAI.WorkflowPattern, false, true, true);
            }
            // Create New workflow or new soup
            else if (setting == null)
                await workflowFunctionComboBox.CreateNewSetting(workflowTypeToLoad, true);
            // Clone
            else if (clone)
            {
                // The clone is built by importing every setting instance reachable from the
                // original. Because of that, the copy is a separate set of settings rather than an
                // edit of the one on the host.
                var allsettings = new List<DravaZo.Functions.Settings.ISetting>();
                allsettings.AddRange(DravaZo.Functions.Settings.Setting.GetAllSettingInstances(setting));
                workflowFunctionComboBox.Setting = setting;
                await workflowFunctionComboBox.ImportSetting(allsettings, false, true, true);
            }
            // Edit
            else
            {
                await workflowFunctionComboBox.EditSetting(setting);
            }

            // Also receives the loaded setting. For the AI and new paths that value is still null,
            // because those paths go through the combo box instead.
            dialogWindow = workflowFunctionComboBox.GetSettingEditorDialogWindow(workflowFunctionComboBox, setting);
            dialogWindow.Title = "Integration Workflow Designer";

            if (aICallLogItems != null)
            {
                dialogWindow.SetAllLogItems(aICallLogItems);
            }

            // If workflow is from existing pattern then bring it to foreground when relaunched.
            if (workflowToLoad != Guid.Empty)
            {
                // Hooks the window procedure so the WM_SHOWME broadcast from a second launch
                // reaches WndProc. This only happens for existing workflows, matching the mutex
                // case above.
                HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(dialogWindow).Handle);
                source.AddHook(new HwndSourceHook(WndProc));
            }
        }

        /// <summary>
        /// The handled flag is left untouched, so the message still passes to the other handlers.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NativeMethods.WM_SHOWME)
            {
                ShowMe();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Show the dialogWindow in the foreground.  Because THat's the whole point.
        /// </summary>
        private void ShowMe()
        {
            // Restores a minimized window before activating it, so the user sees it instead of
            // only a flashing taskbar entry.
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
        /// Minimizes the app form based on the sender button object
        /// </summary>

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            // Acts on whichever window holds the clicked button, while the *Application_Click
            // handlers below always act on MainWindow.
            Window.GetWindow(sender as DependencyObject).WindowState = System.Windows.WindowState.Minimized;
        }
        /// <summary>
        /// Maximizes the app form based on the sender button object
        /// </summary>
        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(sender as DependencyObject).WindowState = System.Windows.WindowState.Maximized;
        }
        /// <summary>
        /// Brings the app form to normal from maximized mode based on the sender button object
        /// </summary>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(sender as DependencyObject).WindowState = System.Windows.WindowState.Normal;
        }
        /// <summary>
        /// Closes the app form  based on the sender button object
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Must be set before Shutdown. If this close happens while OnStartup is waiting on the
            // AI dialog, startup then returns instead of opening the editor.
            isClosing = true;
            Window.GetWindow(sender as DependencyObject).Close();
            Application.Current.Shutdown();
        }

        private void MinimizeApplication_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
        }
        private void MaximizeApplication_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = System.Windows.WindowState.Maximized;
        }
        private void RestoreApplication_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = System.Windows.WindowState.Normal;
        }
        private void CloseApplication_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }

        /// <summary>
        /// Only the clipboard COM failure with that error code is marked handled, so the app keeps
        /// running. Every other exception falls through to WPF's default handling.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception is System.Runtime.InteropServices.COMException comException)
            {
                // The COM exception was handled and will continue to work -  "Requested Clipboard operation did not succeed." : 0x800401D0
                if (comException != null && comException.ErrorCode == -2147221040)
                    e.Handled = true;
            }
        }

        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            // Writes the full ToString text, which includes inner exceptions and the stack trace.
            Log.Instance.Error(e, e.ToString());
        }

        /// <summary>
        /// These forwarding handlers live on the App, so each one finds its
        /// SettingsEditorDialogWindow by walking up from the clicked control. The sender must sit
        /// inside such a window.
        /// </summary>
        private void ActivityHostNavigateBackButton_Click(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.navigateBackButton_Click(sender, e);
        }

        private void ActivityHostNavigateForwardButton_Click(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.navigateForwardButton_Click(sender, e);
        }

        private void ActivityHostSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.SaveButton_Click(sender, e);
        }

        private void ActivityHostExport_Click(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.ExportButton_Click(sender, e);
        }

        private void ActivityHostSaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.SaveAndCloseButton_Click(sender, e);
        }

        private void ActivityHostClose_Click(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.CancelButton_Click(sender, e);
        }

        /// <summary>
        /// The Loaded handlers attach each control to its owning window as the control comes into
        /// view, so the window can later enable it, hide it or show it.
        /// </summary>
        private void SaveButton_Loaded(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.SaveButton = sender as Button;
        }


        private void CancelButton_Loaded(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.CloseButton = sender as Button;

        }

        private void ExportButton_Loaded(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.ExportButton = sender as Button;
            // Called from both Export and help-link Loaded. Whichever control loads last triggers
            // a visibility pass that can see both.
            settingsEditorDialogWindow.MainSetExportButtonVisibility();
        }

        private void HelpWithWorkflowHyperlink_Loaded(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.HelpTextBlock = sender as TextBlock;
            settingsEditorDialogWindow.MainSetExportButtonVisibility();
        }

        private void navigateBackButton_Loaded(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.navigateBackButton = sender as Button;
        }

        private void navigateForwardButton_Loaded(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.navigateForwardButton = sender as Button;
        }


        private void SaveAndCloseButton_Loaded(object sender, RoutedEventArgs e)
        {
            var settingsEditorDialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            settingsEditorDialogWindow.SaveAndCloseButton = sender as Button;
            // Reassigns the current value so the property's setter runs again, now that
            // SaveAndCloseButton is attached.
            settingsEditorDialogWindow.SaveRequired = settingsEditorDialogWindow.SaveRequired;
        }

        private void HelpWithWorkflowHyperlink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Starting the URL through the shell opens it in the user's default browser. Without
            // UseShellExecute, Process.Start would treat the URL as an executable path.
            var ps = new ProcessStartInfo("https://docs.workflowhelp.example/inapptutorials/workflowdesignerhelp.html")
            {
                UseShellExecute = true
            };
            Process.Start(ps);
        }

        /// <summary>
        /// This local dialogWindow hides the field of the same name and refers to the window that
        /// holds this textbox.
        /// </summary>
        private void WorkflowNameTextbox_Loaded(object sender, RoutedEventArgs e)
        {
            Xceed.Wpf.Toolkit.WatermarkTextBox textBox = (Xceed.Wpf.Toolkit.WatermarkTextBox)sender;
            SettingsEditorDialogWindow dialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            dialogWindow.WorkflowPatternNameTextBox = textBox;
            // The watermark shows the window's pattern name when the box is empty. The box is
            // hidden when the root setting is not a workflow pattern. Real text is filled in only
            // when the pattern name differs from the root setting's own name.
            textBox.Watermark = dialogWindow.WorkflowPatternName;

            var workflowPatternRoot = dialogWindow.RootSetting as DravaZo.Functions.Settings.IWorkflowPattern;
            if (workflowPatternRoot == null)
                textBox.Visibility = Visibility.Collapsed;
            else if (dialogWindow.RootSetting.Name != workflowPatternRoot.WorkflowPatternName)
                textBox.Text = workflowPatternRoot.WorkflowPatternName;
        }

        private void WorkflowNameTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only store this change if the user actually did it
            TextBox textBox = (TextBox)sender;
            SettingsEditorDialogWindow dialogWindow = Window.GetWindow(sender as DependencyObject) as SettingsEditorDialogWindow;
            // The text assigned in Loaded is set while the box has no keyboard focus, so it does
            // not mark the workflow as needing a save. Only typing does.
            if (textBox.IsKeyboardFocusWithin)
                dialogWindow.SaveRequired = true;
        }
    }
}
