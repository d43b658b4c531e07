/*
 * Code-behind for the main window that connects its controls to the MainViewModel held in
 * DataContext. It sets up the list item templates, sends drag-and-drop and picker results into the
 * view model, and highlights one of five step controls to match StepIndex. It subscribes to the
 * view model when DataContext changes, and every handler reads the view model through Vm.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PstKit.App.ViewModels;

namespace PstKit.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Listed before FilePickerFileTypes.All in OnBrowseClick, so ost and pst files are the first
    /// filter offered.
    /// </summary>
    private static readonly FilePickerFileType OutlookFiles = new("Outlook data files")
    {
        Patterns = new[] { "*.ost", "*.pst" },
    };

    /// <summary>
    /// This is an unchecked cast, so any handler using it fails if DataContext is null or not a
    /// MainViewModel.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext!;

    public MainWindow()
    {
        InitializeComponent();
        ItemList.ItemTemplate = new FuncDataTemplate<ItemVm>((_, _) => BuildItemRow());
        FoundList.ItemTemplate = RecentItemTemplate;

        // Direct plus Bubble lets drags over the zone itself or over any of its children reach
        // these handlers.
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DropZone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropZone.Classes.Remove("dragover"),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DropZone.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // belt and braces: catch a file dropped anywhere on the window, as well
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DragDrop.SetAllowDrop(this, true);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainViewModel vm)
        {
            Title = vm.Brand.AppTitle;
            vm.PropertyChanged += OnVmChanged;
            // This sets the highlights for the current StepIndex, because only later changes raise
            // PropertyChanged.
            UpdateSteps();
        }
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.StepIndex))
        {
            UpdateSteps();
        }
    }

    private void UpdateSteps()
    {
        var steps = new[] { Step0, Step1, Step2, Step3, Step4 };
        for (var i = 0; i < steps.Length; i++)
        {
            // Only the step whose position equals StepIndex gets "active". For example, StepIndex
            // 2 marks Step2 alone, and an out-of-range index marks none.
            steps[i].Classes.Set("active", i == Vm.StepIndex);
        }
    }

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Vm.SelectTitle,
            AllowMultiple = false,
            FileTypeFilter = new[] { OutlookFiles, FilePickerFileTypes.All },
        });
        // A picked item with no local path yields null and is ignored.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is not null)
        {
            Vm.SetSource(path);
        }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.Copy;
        DropZone.Classes.Add("dragover");
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        DropZone.Classes.Remove("dragover");
        // Drops are ignored unless the view model is on the file-selection step, and they are left
        // unhandled.
        if (!Vm.IsSelectFile)
        {
            return;
        }

        var dropped = e.DataTransfer.TryGetFiles();
        // The first dropped item that has a local path is used and the rest are dropped. The
        // result is null when no files came in.
        var path = dropped?
            .Select(f => f.TryGetLocalPath())
            .FirstOrDefault(p => p is not null);
        if (path is not null)
        {
            Vm.SetSource(path);
        }

        // Marking the event handled stops it bubbling on to the window-level handler, so one drop
        // calls SetSource only once.
        e.Handled = true;
    }

    private async void OnChooseFolderClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Save the new PST in",
            AllowMultiple = false,
        });
        var path = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (path is not null)
        {
            Vm.OutputFolder = path;
        }
    }

    private async void OnSaveReportClick(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save report",
            SuggestedFileName = Path.GetFileNameWithoutExtension(Vm.Result?.OutputPath ?? "report") + " report.txt",
            DefaultExtension = "txt",
        });
        var path = file?.TryGetLocalPath();
        if (path is not null)
        {
            await File.WriteAllTextAsync(path, Vm.BuildReport());
        }
    }

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        await new LicenseWindow(Vm).ShowDialog(this);
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        await new AboutWindow(Vm.Brand).ShowDialog(this);
    }
}
