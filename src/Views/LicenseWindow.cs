/*
 * Builds the licence dialog in code on top of MainViewModel. The title and status text are bound
 * to the view model. Activate passes the typed key to the view model and turns the returned status
 * into one of three messages. Move to another PC shows either the view model's error or a success
 * text. After either button, the Move button's visibility is worked out again from the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using PstKit.App.ViewModels;

namespace PstKit.App.Views;

/// <summary>The licence status, a key box with Activate, Move to another PC and a buy-by-email link.</summary>
public sealed class LicenseWindow : Window
{
    public LicenseWindow(MainViewModel vm)
    {
        Title = "License";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The two Bindings below look up LicenseTitle and LicenseText by name on this view model,
        // so renaming those properties breaks them silently.
        DataContext = vm;

        var title = new TextBlock { Classes = { "h2" } };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(MainViewModel.LicenseTitle)));
        var text = new TextBlock { Classes = { "muted" } };
        text.Bind(TextBlock.TextProperty, new Binding(nameof(MainViewModel.LicenseText)));
        var key = new TextBox { PlaceholderText = "License key" };
        var message = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var activate = new Button { Content = "Activate", Classes = { "primary" } };
        var move = new Button { Content = "Move to another PC", Classes = { "secondary" } };
        // Move only shows for a key that is past the demo and uses online activation. Neither
        // state is bound, so this runs once here and again after each button.
        void ShowMove() => move.IsVisible = !vm.IsDemo && vm.OnlineActivation;
        ShowMove();

        activate.Click += async (_, _) =>
        {
            // An empty box is sent as an empty key. The status is read in order: licensed first,
            // then a valid key that still needs online activation, and anything else counts as a
            // rejected key.
            var status = await vm.ActivateAsync(key.Text ?? "");
            message.Text = status.IsLicensed ? "Thank you: the license is active."
                : status.NeedsActivation ? "The key is valid, but it could not be activated online."
                : "The key was not accepted. Check that it was copied in full.";
            ShowMove();
        };
        move.Click += async (_, _) =>
        {
            // A null answer from the view model means success and shows the fixed text; any other
            // string is shown to the user as it is.
            message.Text = await vm.MoveLicenseAsync() ?? "The license was freed on this PC. Activate it on the other PC.";
            ShowMove();
        };
        var buy = new Button { Content = "Buy a license by email", Classes = { "link" } };
        buy.Click += (_, _) => Shell.Open(vm.BuyMailTo);
        var close = new Button { Content = "Close", Classes = { "secondary" } };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 12,
            Children =
            {
                title, text, key, message,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { activate, move, buy } },
                close,
            },
        };
    }
}
