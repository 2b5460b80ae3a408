using System.Windows;
using VeltaBex.BLL;
using VeltaBex.BLL.License;

namespace VeltaBex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The main window opens only on the drive the device was activated on. While the
            // activation dialog is the only window, its closing must not end the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Activation activation = new LicenseManager().GetSavedActivation();
            string logicalDriveID = new LogicalDiskDriveActivationProvider().GetActivationCode();
            if ((activation == null || activation.LogicalDriveID != logicalDriveID) && new ActivateWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            ShutdownMode = ShutdownMode.OnLastWindowClose;
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
