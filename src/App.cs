using System.Security.Principal;
using System.Windows;

namespace PCGuard.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs on every start, so the registered command always points at the executable's current
        // path.
        RegisterProtocol();

        if (e.Args.Length > 0 &&
            e.Args[0].StartsWith(
                "pcguard://",
                StringComparison.OrdinalIgnoreCase))
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OpenMainWindow();
            }));
        }
    }

    private void RegisterProtocol()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath)) return;

            using var key =
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Classes\pcguard");

            if (key == null) return;

            key.SetValue("", "URL:PC Guard Protocol");
            key.SetValue("URL Protocol", "");

            using var icon = key.CreateSubKey("DefaultIcon");
            icon?.SetValue("", $"\"{exePath}\",0");

            using var command = key.CreateSubKey(@"shell\open\command");
            command?.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch (Exception)
        {
        }
    }

    private void OpenMainWindow()
    {
        try
        {
            if (MainWindow == null)
                MainWindow = new MainWindow();

            if (MainWindow.WindowState == WindowState.Minimized)
                MainWindow.WindowState = WindowState.Normal;

            MainWindow.Show();
            MainWindow.Activate();
            MainWindow.Topmost = true;
            MainWindow.Topmost = false;
            MainWindow.Focus();
        }
        catch (Exception)
        {
        }
    }
}
