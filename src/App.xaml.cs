using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace PelleRia;

public partial class App : Application
{
    /// <summary>
    /// Domain passed as the first command-line argument. Null when the app was started without arguments.
    /// </summary>
    public static string? StartupDomain { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        StartupDomain = e.Args.FirstOrDefault();
        base.OnStartup(e);
        // Only exceptions raised on the UI thread reach this handler; marking them handled shows a
        // warning and keeps the app running.
        DispatcherUnhandledException += static (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, AppInfo.Name,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
    }
}
