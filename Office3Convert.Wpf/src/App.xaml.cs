using System;
using System.Windows;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// Starts the desktop program in the order the CLI starts: the portable data directory, the
/// interface language, the button layout, the program log, then the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set before MainWindow is built, because its field initializers read it.
    /// </summary>
    public static AppJsonlLogger ProgramLog { get; private set; } = null!;

    /// <summary>
    /// The entry point: App.xaml sits beside the other views in src, so the build compiles it as a
    /// page and generates no Main of its own.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            PortableDataDirectory.ConfigureStartup(e.Args);
            UiText.Configure();
        }
        catch (Exception ex)
        {
            // Startup failures happen before any window exists, so they are shown in a plain box.
            MessageBox.Show(ex.Message, "Office3Convert", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        LocalizedLayout.Install();
        ProgramLog = new AppJsonlLogger(
            null,
            "desktop",
            5242880L,
            30,
            100,
            2000);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ProgramLog?.Dispose();
        base.OnExit(e);
    }
}
