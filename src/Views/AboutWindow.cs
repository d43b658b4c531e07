/*
 * Builds the About dialog in code from a Branding record, with no markup file: a fixed-width panel
 * with the product name, the assembly version, the tagline and the description, a website button
 * that goes through Shell.Open, and a Close button.
 */
using Avalonia;
using Avalonia.Controls;

namespace PstKit.App.Views;

/// <summary>Product name, version, tagline, description and website.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow(Branding brand)
    {
        Title = "About " + brand.ProductName;
        Width = 440;
        // The height follows the content, so a long description makes the window taller instead of
        // being cut off, while the width stays at 440.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var website = new Button { Content = brand.Website, Classes = { "link" } };
        website.Click += (_, _) => Shell.Open(brand.Website);
        var close = new Button { Content = "Close", Classes = { "secondary" } };
        close.Click += (_, _) => Close();
        var version = typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = brand.ProductName, Classes = { "h2" } },
                new TextBlock { Text = "Version " + version, Classes = { "muted" } },
                new TextBlock { Text = brand.Tagline },
                new TextBlock { Text = brand.Description, Classes = { "muted" } },
                website,
                close,
            },
        };
    }
}
