using System.Windows;

namespace Localka;

/// <summary>The start: the saved theme, then the main window (`--preview` shows demo data and starts no server).</summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        Theme.Apply(AppSettings.Load().Dark);
        app.Run(new MainWindow(args.Contains("--preview")));
    }
}
