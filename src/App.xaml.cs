/*
 * Shows any unhandled UI-thread exception's message and stack trace in a dialog and marks it
 * handled, so the application keeps running.
 */
using System.Windows;

namespace AprsSimple;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += (s, e) =>
        {
            MessageBox.Show($"Startup/Runtime error:\n{e.Exception.Message}\n\n{e.Exception.StackTrace}", "BeaconEar Error", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
    }
}
