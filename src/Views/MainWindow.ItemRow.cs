/*
 * Builds one two-line list row in code, as a grid whose cells bind by property name to whatever
 * object becomes the row's data context. Each call returns a new control tree and keeps no state,
 * so every row owns its own controls. Brushes come from resource lookups on each control rather
 * than fixed colors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PstKit.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Two-line item row: icon, title and date on top; secondary line and size (with optional badge icon) below.</summary>
    private static Control BuildItemRow()
    {
        // The Auto outer columns size to the icon and to the date or size text, and the star
        // middle column takes the rest, so long subjects and senders are trimmed with an ellipsis
        // instead of pushing the right column out.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(2, 3, 2, 3)
        };

        var icon = new PathIcon
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 2, 12, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Spanning both rows keeps the icon in column 0 beside both lines of text.
        Grid.SetRowSpan(icon, 2);
        icon.Bind(PathIcon.DataProperty, new Binding("IconData"));
        // A resource observable, unlike a one-time lookup, updates the brush if AccentBrush
        // changes later.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("AccentBrush"));
        grid.Children.Add(icon);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Subject"));
        grid.Children.Add(title);

        var date = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(date, 2);
        date.Bind(TextBlock.TextProperty, new Binding("DateText"));
        date.Classes.Add("muted");
        grid.Children.Add(date);

        var detail = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(detail, 1);
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("From"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("MutedBrush"));
        grid.Children.Add(detail);

        var badge = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 6
        };
        // Row 1, column 2 sits under the date, so that column is as wide as the wider of the two.
        Grid.SetRow(badge, 1);
        Grid.SetColumn(badge, 2);

        var badgeIcon = new PathIcon { Width = 13, Height = 13 };
        badgeIcon.Bind(PathIcon.DataProperty, new Binding("AttachIcon"));
        // Only the attachment icon hides when HasAttachments is false; the size text beside it
        // stays visible.
        badgeIcon.Bind(Visual.IsVisibleProperty, new Binding("HasAttachments"));
        badgeIcon.Bind(TemplatedControl.ForegroundProperty, badgeIcon.GetResourceObservable("MutedBrush"));
        badge.Children.Add(badgeIcon);

        var size = new TextBlock { FontSize = 12 };
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        size.Classes.Add("muted");
        badge.Children.Add(size);

        grid.Children.Add(badge);
        return grid;
    }
}
