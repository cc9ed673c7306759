/*
 * Starts the WinUI app by loading its XAML in the constructor, then creating and activating the
 * main window on launch; a failure in either step is logged with a timestamp, then rethrown.
 */
namespace MangaPanelGeneratorWin;

public partial class App : global::Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// Both handlers append to this one temp-folder file, so failures from repeated runs build up
    /// in one log.
    /// </summary>
    private static readonly string StartupLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MangaPanelGeneratorWin-startup.log");

    private global::Microsoft.UI.Xaml.Window _window;

    public App()
    {
        try
        {
            InitializeComponent();
        }
        catch (System.Exception ex)
        {
            System.IO.File.AppendAllText(StartupLogPath, $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] App InitializeComponent failed{System.Environment.NewLine}{ex}{System.Environment.NewLine}{System.Environment.NewLine}");
            // A bare throw keeps the original stack trace, so startup still fails after logging.
            throw;
        }
    }

    protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        try
        {
            // The field keeps the window referenced after OnLaunched returns.
            _window = new global::MangaPanelGeneratorWin.MainWindow();
            _window.Activate();
        }
        catch (System.Exception ex)
        {
            System.IO.File.AppendAllText(StartupLogPath, $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] OnLaunched failed{System.Environment.NewLine}{ex}{System.Environment.NewLine}{System.Environment.NewLine}");
            throw;
        }
    }
}
