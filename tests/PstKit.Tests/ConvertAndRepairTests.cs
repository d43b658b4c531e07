/*
 * Drives the main view model through the wizard's choose, scan, preview and save steps against
 * data files, writing into a temp folder that Dispose deletes after each test. The tests cover the
 * demo's 25-item cut per folder, the repair's "Lost and Found" folder, a file that is not a PST,
 * and a save refused because its output name already exists.
 */
using PstKit.App.ViewModels;

namespace PstKit.Tests;

public sealed class ConvertAndRepairTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pstkit").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Convert_previews_the_inbox_and_the_demo_saves_25_items_of_each_folder()
    {
        MainViewModel vm = await Wizard.Scanned(_dir, Wizard.Data("sample.pst"), repair: false);

        Assert.True(vm.IsPreview, vm.FileError);
        Assert.False(vm.ShowHealth);
        Assert.Equal("Inbox", vm.SelectedFolder!.Name);
        Wizard.WaitForItems(vm);
        // The preview lists all 30 Inbox items, because the demo limit is applied only when
        // saving.
        Assert.Equal(30, vm.Items.Count);
        vm.SelectedItem = vm.Items.Single(i => i.Subject == "Inbox mail 1");
        // The detail loads in the background, so the test polls for up to 10 seconds before
        // reading the attachment text.
        Assert.True(SpinWait.SpinUntil(() => vm.HasDetail, 10_000));
        Assert.Equal("budget.txt (380 bytes)", vm.DetailAttachments);

        vm.GoToSaveCommand.Execute(null);
        Assert.Equal("sample.pst", vm.OutputName);
        await vm.StartCommand.ExecuteAsync(null);

        Assert.True(vm.IsDone, vm.SaveError);
        // 5 is the 30 Inbox items minus the 25 that the demo saves.
        Assert.Equal(5, vm.Result!.SkippedByLimit);
        Assert.True(vm.ResultLimited);
        // Inbox 25 of 30, Projects 2, Sent Items 2, Calendar 1 (its hidden item stays out).
        Assert.Equal(30, vm.Result.Items);
        Assert.Equal(1, vm.Result.Attachments);
        string[] saved = Wizard.SavedItems(vm);
        Assert.Equal(30, saved.Length);
        // SavedItems keeps only lines indented by two spaces, which are item lines, so this counts
        // the saved Inbox items.
        Assert.Equal(25, saved.Count(l => l.Contains("  Inbox mail")));
        Assert.Contains(saved, l => l.EndsWith("Inbox mail 1  [budget.txt]"));
        // Folder lines are written as full paths without indent, so a nested folder shows as its
        // whole path.
        Assert.Contains("Top of Personal Folders/Inbox/Projects", File.ReadAllLines(vm.Result.OutputPath));
    }

    [Fact]
    public async Task Repair_reports_the_damage_and_puts_the_orphan_in_lost_and_found()
    {
        MainViewModel vm = await Wizard.Scanned(_dir, Wizard.Data("orphan.pst"), repair: true);

        Assert.True(vm.IsPreview, vm.FileError);
        Assert.True(vm.ShowHealth);
        Assert.False(vm.HealthOk);
        Assert.StartsWith("Damage found (1 problem)", vm.HealthText);
        vm.SelectedFolder = vm.Folders[0].Children.Single(f => f.Name == "Lost and Found");
        Wizard.WaitForItems(vm);
        Assert.Equal("Lost mail", Assert.Single(vm.Items).Subject);

        vm.GoToSaveCommand.Execute(null);
        // A repair proposes the source name with " (repaired)" added, where convert keeps the name
        // unchanged.
        Assert.Equal("orphan (repaired).pst", vm.OutputName);
        await vm.StartCommand.ExecuteAsync(null);

        Assert.True(vm.IsDone, vm.SaveError);
        Assert.Equal(1, vm.Result!.OrphanItems);
        Assert.Contains("1 item without a folder was put in \"Lost and Found\".", vm.ResultText);
        string listing = File.ReadAllText(vm.Result.OutputPath);
        // The orphan must appear as an indented item line directly under the "Lost and Found"
        // folder line.
        Assert.Matches(@"\nLost and Found\n  .*Lost mail\n", listing.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task A_file_that_is_not_a_pst_points_convert_to_repair_and_repair_cannot_scan_it()
    {
        string notPst = Path.Combine(_dir, "notes.pst");
        File.WriteAllText(notPst, "These are not Outlook data, just some notes.");

        MainViewModel vm = Wizard.New(_dir);
        vm.ChooseConvertCommand.Execute(null);
        vm.SetSource(notPst);
        // Convert rejects the file as soon as it is chosen, before any scan, and points to Repair.
        Assert.Equal("This file does not look like a valid PST or OST file. Try Repair instead.", vm.FileError);

        vm = await Wizard.Scanned(_dir, notPst, repair: true);
        // Repair accepts the same file and plans a deep scan, but the scan fails and the wizard
        // returns to file selection.
        Assert.EndsWith("Header is damaged; a deep scan will be used", vm.SourceInfo);
        Assert.True(vm.IsSelectFile);
        Assert.StartsWith("The file could not be scanned: ", vm.FileError);
    }

    [Fact]
    public async Task An_output_name_that_exists_is_refused_and_nothing_is_written()
    {
        MainViewModel vm = await Wizard.Scanned(_dir, Wizard.Data("sample.pst"), repair: false);
        vm.GoToSaveCommand.Execute(null);
        // The clash file is created only after GoToSave, because OutputPath is known only from
        // that step.
        File.WriteAllText(vm.OutputPath, "kept");

        await vm.StartCommand.ExecuteAsync(null);

        Assert.True(vm.IsSave);
        Assert.Equal("A file with this name already exists. Choose another name.", vm.SaveError);
        Assert.Equal("kept", File.ReadAllText(vm.OutputPath));
        // A refused save must not use up a free save, so all 3 remain.
        Assert.Equal("Free demo: 3 of 3 free saves left.", vm.DemoTitle);
    }
}
