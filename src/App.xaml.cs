using System.Windows;
using EvvoBex.Yonetim.Core;

namespace EvvoBex.Yonetim;

/// <summary>Başlangıç: kayıtlı bağlantı yoksa kurulum penceresi, varsa ana pencere açılır.</summary>
public partial class App : Application
{
    private void App_Startup(object sender, StartupEventArgs e)
    {
        Window first = ConfigStore.Load() is null ? new SetupWindow() : new MainWindow();
        MainWindow = first;
        first.Show();
    }
}
