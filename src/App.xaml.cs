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
        }
    }
}
