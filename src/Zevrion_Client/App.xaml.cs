/*
 * Starts the client in one of three modes chosen from the command-line arguments: apply a
 * downloaded update and exit, run a self-test that only builds and closes the main window and
 * exits with 0 or 1, or open the main window normally. A normal start given exactly --updated and
 * one path also deletes that directory in the background.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace QuareNo
{
    public partial class App : System.Windows.Application
    {
        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args.Length >= 1 && e.Args[0].Equals("--apply-update", StringComparison.OrdinalIgnoreCase))
            {
                // No window is open while the update is applied, so OnExplicitShutdown keeps the
                // app running until Shutdown is called in either branch below.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                try
                {
                    await UpdateApplier.ApplyAndRestartAsync(e.Args);
                    Shutdown();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(
                        "Zevrion Client could not install the update. Your existing client was kept.\n\n" + exception.Message,
                        "Zevrion Client Updater",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown(1);
                }
                return;
            }

            ShutdownMode = ShutdownMode.OnLastWindowClose;

            // --self-test is matched at any position among the arguments, while --apply-update and
            // --updated count only as the first argument.
            if (Array.Exists(e.Args, argument =>
                argument.Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var window = new MainWindow();
                    window.Close();
                    Shutdown(0);
                }
                catch
                {
                    Shutdown(1);
                }
                return;
            }

            var cleanupDirectory = e.Args.Length == 2 && e.Args[0].Equals("--updated", StringComparison.OrdinalIgnoreCase)
                ? e.Args[1]
                : null;

            MainWindow = new MainWindow();
            MainWindow.Show();
            if (cleanupDirectory != null)
            {
                _ = Task.Run(async () =>
                {
                    // The task is not awaited, so startup goes on at once and the deletion runs
                    // about two seconds after the main window opens.
                    await Task.Delay(2000);
                    UpdateService.TryDeleteDirectory(cleanupDirectory);
                });
            }
        }
    }
}
