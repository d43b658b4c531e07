using PstKit.App;
using PstKit.App.ViewModels;
using PstKit.Core.Licensing;

namespace PstKit.Tests;

/// <summary>Runs the view model as the main window drives it, with its files in a temp folder.</summary>
internal static class Wizard
{
    public static MainViewModel New(string dir)
        => new(Branding.Load() with { DataDirectory = dir, LocalDataDirectory = dir }, TrialCounter.ForThisPc("ost", dir))
        {
            OutputFolder = dir,
        };

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>Chooses the task, picks the file and scans it.</summary>
    public static async Task<MainViewModel> Scanned(string dir, string file, bool repair)
    {
        MainViewModel vm = New(dir);
        (repair ? vm.ChooseRepairCommand : vm.ChooseConvertCommand).Execute(null);
        vm.SetSource(file);
        await vm.ScanCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>The preview lists a folder's items off the UI thread; this waits for the list.</summary>
    public static void WaitForItems(MainViewModel vm)
        => Assert.True(SpinWait.SpinUntil(() => !vm.ItemsHeader.EndsWith("loading…"), 10_000), "items not listed");

    public static string[] SavedItems(MainViewModel vm)
        => File.ReadAllLines(vm.Result!.OutputPath).Where(l => l.StartsWith("  ")).ToArray();
}
