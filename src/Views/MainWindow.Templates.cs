/*
 * Builds two code-defined item templates for the main window. The first renders each recent entry
 * as a link-styled button: its command comes from the window's data context, and its parameter is
 * the item itself. The second lays out an icon, a name and details in a three-column grid. Both
 * create fresh controls for each item and bind by property name, so bound items must expose the
 * named properties.
 */
namespace PstKit.App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class MainWindow : Window
{
    private static readonly FuncDataTemplate<object> RecentItemTemplate = new((_, _) =>
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Classes.Add("link");
        // The binding climbs to the enclosing Window because the button's own DataContext is the
        // item, which does not hold the command.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PickFoundCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // An empty-path binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding());
        // A resource observable keeps the brush current if the AccentBrush resource changes.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("AccentBrush"));
        button.Content = text;

        return button;
    });

    private static readonly FuncDataTemplate<object> ItemRowTemplate = new((_, _) =>
    {
        // With "Auto,*,Auto", the icon and details take only their own width, and the name fills
        // the rest, trimmed with an ellipsis when it overflows.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var icon = new PathIcon
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 8, 0)
        };
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("MutedBrush"));
        grid.Children.Add(icon);

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var details = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 2);
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Classes.Add("muted");
        grid.Children.Add(details);

        return grid;
    });
}
