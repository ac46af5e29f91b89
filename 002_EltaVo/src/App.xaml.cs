using System.Windows;

namespace EltaVo
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new DashboardWindow().Show();
        }
    }
}
