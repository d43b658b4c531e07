/*
 * Reads branding at startup and writes its colours into the application resources, including
 * derived shades and tints of the accent colour. It then builds the main view model and window,
 * optionally preselecting a mode and source file from the first command-line argument. A splash
 * window is shown first as the desktop main window. After a one-shot timer, the real window
 * replaces it and closing that window ends the app.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PstKit.App.ViewModels;
using PstKit.App.Views;

namespace PstKit.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>A toolbar icon geometry from the app's Icons resource dictionary, for programmatic menu buttons.</summary>
    public static Avalonia.Media.Geometry? Icon(string key)
        => Avalonia.Application.Current != null && Avalonia.Application.Current.TryGetResource("Icon" + key, null, out var g)
            ? g as Avalonia.Media.Geometry : null;

    private void ApplyBrandColors(Branding brand)
    {
        // A value that fails to parse leaves any existing resource under that key unchanged.
        void Set(string key, string hex)
        {
            if (Avalonia.Media.Color.TryParse(hex, out var c))
                Resources[key] = new Avalonia.Media.SolidColorBrush(c);
        }
        Set("AccentBrush", brand.Accent);
        Set("AccentHoverBrush", brand.AccentHover);
        Set("AccentSoftBrush", brand.AccentSoft);
        // Recolour system-accent references too (ProgressBar foreground, etc.).
        if (Avalonia.Media.Color.TryParse(brand.Accent, out var a))
        {
            // Runs only when the accent parses. The three darker and three lighter accent variants
            // are all derived from it.
            Resources["SystemAccentColor"] = a;
            Resources["SystemAccentColorDark1"] = Shade(a, 0.85);
            Resources["SystemAccentColorDark2"] = Shade(a, 0.70);
            Resources["SystemAccentColorDark3"] = Shade(a, 0.55);
            Resources["SystemAccentColorLight1"] = Tint(a, 0.20);
            Resources["SystemAccentColorLight2"] = Tint(a, 0.40);
            Resources["SystemAccentColorLight3"] = Tint(a, 0.60);
        }
    }

    /// <summary>
    /// Scales each channel toward black. With f of 0.85, a channel of 200 becomes 170. FromRgb
    /// yields an opaque colour, so any alpha in the accent is not carried over.
    /// </summary>
    private static Avalonia.Media.Color Shade(Avalonia.Media.Color c, double f)
        => Avalonia.Media.Color.FromRgb((byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));
    /// <summary>
    /// Moves each channel toward 255 by fraction f. A channel of 100 with f of 0.20 becomes 100 +
    /// 155 × 0.20 = 131.
    /// </summary>
    private static Avalonia.Media.Color Tint(Avalonia.Media.Color c, double f)
        => Avalonia.Media.Color.FromRgb(
            (byte)(c.R + (255 - c.R) * f),
            (byte)(c.G + (255 - c.G) * f),
            (byte)(c.B + (255 - c.B) * f));

    public override void OnFrameworkInitializationCompleted()
    {
        var brand = Branding.Load();
        ApplyBrandColors(brand);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Build the real main window now (binding wiring is instant) but show it
            // only after a brief branded splash - gives the app a product feel.
            var vm = new MainViewModel(brand, null);
            var window = new MainWindow { DataContext = vm };

            // Files passed by right-click -> Open with / "Open with PST Toolkit":
            // `--repair` -> Repair; otherwise Convert (commands fire once on load).
            var args = desktop.Args;
            // Only args[0] is checked as a file, but "--repair" is matched anywhere in the
            // argument list.
            if (args != null && args.Length > 0 && File.Exists(args[0]))
            {
                if (args.Contains("--repair"))
                    vm.ChooseRepairCommand.Execute(null);
                else
                    vm.ChooseConvertCommand.Execute(null);
                vm.SetSource(args[0]);
            }
            var splash = new SplashWindow(brand);

            // While the splash is the main window, explicit shutdown mode stops the app from
            // exiting when the splash closes.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.MainWindow = splash;
            splash.Show();

            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                // The main window is switched and OnMainWindowClose restored before the splash
                // closes. From then on, closing the real window ends the app.
                desktop.MainWindow = window;
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                window.Show();
                window.Activate();
                splash.Close();
            }, TimeSpan.FromMilliseconds(1600));
        }

        base.OnFrameworkInitializationCompleted();
    }
}
