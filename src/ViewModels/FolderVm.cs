using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PstKit.Core.Preview;

namespace PstKit.App.ViewModels;

/// <summary>A folder node in the tree.</summary>
public sealed class FolderVm : ObservableObject
{
    public uint Nid { get; init; }
    public string Name { get; init; } = "";
    public ObservableCollection<FolderVm> Children { get; } = new();

    /// <summary>Icon key (Folder / Inbox / Sent / Deleted / Drafts / Calendar / Contact / Task / Note / …).</summary>
    public string Icon { get; init; } = "Folder";

    /// <summary>Live item count shown next to the name (may be 0 for virtual/empty folders).</summary>
    public int ItemCount { get; init; }

    public Geometry? IconData => App.Icon(Icon);          // vector icon, not an emoji
    /// <summary>
    /// Zero yields an empty string so empty folders show no count; other values get group
    /// separators, for example 12345 as 12,345 in an English culture.
    /// </summary>
    public string CountText => ItemCount > 0 ? ItemCount.ToString("N0") : "";

    /// <summary>Build from backend data, recursively.</summary>
    public static FolderVm From(PreviewFolder f)
    {
        var vm = new FolderVm { Nid = f.Nid, Name = f.Name, ItemCount = f.ItemCount, Icon = IconFor(f.ContainerClass, f.Name) };
        // Recursion depth equals the depth of the folder tree.
        foreach (var c in f.Children) vm.Children.Add(From(c));
        return vm;
    }

    /// <summary>This folder and every subfolder beneath it.</summary>
    public IEnumerable<FolderVm> SelfAndDescendants()
        => Children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);

    /// <summary>Pick an icon by container class and/or folder name.</summary>
    private static string IconFor(string? cls, string name)
    {
        // Container class is checked before the name, so a task folder named Inbox still gets
        // Task; among names the first match wins, so Sent Archive gets Sent.
        bool Has(string word) => name.Contains(word, StringComparison.OrdinalIgnoreCase);
        // A missing class matches no prefix and falls through to the name checks.
        cls ??= "";
        if (cls.StartsWith("IPF.Appointment")) return "Calendar";
        if (cls.StartsWith("IPF.Contact")) return "Contact";
        if (cls.StartsWith("IPF.Task")) return "Task";
        if (cls.StartsWith("IPF.StickyNote")) return "Note";
        if (cls.StartsWith("IPF.Journal")) return "Journal";
        if (Has("Inbox")) return "Inbox";
        if (Has("Outbox")) return "Outbox";
        if (Has("Sent")) return "Sent";
        if (Has("Draft")) return "Drafts";
        if (Has("Junk") || Has("Spam")) return "Junk";
        if (Has("Deleted") || Has("Trash")) return "Deleted";
        if (Has("Archive")) return "Store";
        return "Folder";
    }
}
