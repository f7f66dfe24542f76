using System;
using System.Windows;
using System.Windows.Threading;
using DravaZo.Functions;

namespace DravaZo
{
    /// <summary>
    /// The environment of a WPF program: message boxes are WPF's, shown on the application's UI thread, and
    /// Invoke runs the callback through the application's dispatcher. Paths and certificates are as without UI.
    /// </summary>
    public class EnvironmentFunctionsForWPF : EnvironmentFunctionsWithoutUI
    {
        public override MyMessageBoxResult MessageBoxShow(string messageBoxText, string caption, MyMessageBoxButton button, MyMessageBoxImage image)
        {
            MessageBoxResult result = MessageBoxResult.None;
            Invoke(() => result = MessageBox.Show(messageBoxText, caption, (MessageBoxButton)button, (MessageBoxImage)image));
            return (MyMessageBoxResult)result;
        }

        public override void Invoke(Action callback)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                callback();
            }
            else
            {
                dispatcher.Invoke(callback);
            }
        }

        public override bool IsRunningInWPF()
        {
            return Application.Current != null;
        }
    }
}
