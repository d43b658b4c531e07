using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace PstKit.App.Views;

/// <summary>
/// Startup splash: label-free "PSTTOOLS | subheader" logo on a white panel with a brand-colored strip,
/// the version + "Starting…" note beneath an indeterminate progress bar, and a subtle border.
/// The logo is the SVG so it scales crisply.
/// </summary>
public sealed class SplashWindow : Window
{
    public SplashWindow(Branding brand)
    {
        Width = 560;
        Height = 330;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SystemDecorations = WindowDecorations.None;
        ShowInTaskbar = true;
        Title = brand.AppTitle;
        Icon = new WindowIcon(AssetLoader.Open(new Uri($"avares://{typeof(SplashWindow).Assembly.GetName().Name}/Assets/Brand/app.ico")));
        // With the window transparent and undecorated, only the card's rounded outline is visible.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        var version = typeof(SplashWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        // AccentBrush must exist in the application's resources and be a brush, or this cast
        // throws while the splash is built.
        var accent = (IBrush)Application.Current!.Resources["AccentBrush"]!;

        // ClipToBounds trims the accent strip to the 16-pixel corners.
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            BorderBrush = new SolidColorBrush(Color.Parse("#E4E8EE")),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };

        var root = new DockPanel();
        // brand-colored strip along the top edge
        root.Children.Add(new Border { Height = 5, Background = accent, [DockPanel.DockProperty] = Dock.Top });

        // indeterminate progress bar with the version + loading note beneath, pinned to the bottom
        var loading = new StackPanel { [DockPanel.DockProperty] = Dock.Bottom, Margin = new Thickness(40, 0, 40, 26), Spacing = 10 };
        // Height and MinHeight are both 4 so a larger theme minimum cannot make the bar taller.
        loading.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Height = 4,
            MinHeight = 4,
            Foreground = accent,
            Background = new SolidColorBrush(Color.Parse("#EEF1F5"))
        });
        loading.Children.Add(new TextBlock
        {
            Text = $"Version {version}  ·  Starting…",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#667085")),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });
        root.Children.Add(loading);

        // the logo (PSTTOOLS | subheader) in the remaining space
        var logo = new StackPanel
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 18
        };
        // The base URI is the assembly's resource root and Path resolves against it; Uniform keeps
        // the logo's proportions inside 340 by 80.
        logo.Children.Add(new Avalonia.Svg.Skia.Svg(new Uri($"avares://{typeof(SplashWindow).Assembly.GetName().Name}/"))
        {
            Path = "/Assets/Brand/logo.svg",
            Width = 340,
            Height = 80,
            Stretch = Stretch.Uniform
        });
        logo.Children.Add(new TextBlock
        {
            Text = brand.Tagline,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#101828")),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });
        // The logo goes in last because a DockPanel gives its final child the space left between
        // the strip and the loading panel.
        root.Children.Add(logo);

        card.Child = root;
        Content = card;
    }
}
