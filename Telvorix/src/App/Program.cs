using System.Windows;

namespace Telvorix.App;

/// <summary>Start der Oberfläche: ohne App.xaml, ein Fenster.</summary>
public static class Program
{
    [STAThread]
    public static void Main() => new Application().Run(new MainWindow());
}
