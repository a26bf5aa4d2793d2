using System.Windows;

namespace Brarivo.App;

public partial class App : Application
{
    void OnStartup(object sender, StartupEventArgs e)
    {
        // The Density.* resources must exist before MainWindow's first Refresh reads them.
        UiDensityService.Apply(UiDensityService.LoadSavedDensity());
        new MainWindow(e.Args).Show();
    }
}
