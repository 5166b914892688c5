/*
 * Shows the About dialog, whose buttons open two web pages in the default browser through the
 * shell or close the window.
 */
using System.Windows;

namespace AprsSimple;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void WebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute set to true hands the address to the shell, which opens it in the
        // registered browser instead of trying to run it as a program.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://author-site.example") { UseShellExecute = true });
    }

    private void AprsFiButton_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://aprs.fi") { UseShellExecute = true });
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
