using Avalonia;

namespace PstKit.App;

internal static class Program
{
    /// <summary>The arguments reach App as desktop.Args: a file to open, and --repair.</summary>
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
