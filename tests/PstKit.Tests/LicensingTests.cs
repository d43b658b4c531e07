/*
 * Checks that the demo allows three free saves, and that the trial count is shared through the
 * data folder with a second counter and with new view models. A key that is not valid must leave
 * the program in the demo with its 25-item limit, both now and after a restart.
 */
using System.Text;
using PstKit.App.ViewModels;
using PstKit.Core.Licensing;

namespace PstKit.Tests;

public sealed class LicensingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pstkit").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task The_demo_spends_its_free_saves_then_start_is_refused_here_and_in_a_second_copy()
    {
        // Created before any save, so it shows that the count is cached until Refresh reads the
        // shared state again.
        TrialCounter secondCopy = TrialCounter.ForThisPc("ost", _dir);
        MainViewModel vm = await Wizard.Scanned(_dir, Wizard.Data("sample.pst"), repair: false);

        for (int save = 1; save <= 3; save++)
        {
            vm.GoToSaveCommand.Execute(null);
            vm.OutputName = "save " + save;
            // Each save needs its own output name, or the existing-file check would refuse the
            // second save.
            Assert.True(vm.StartCommand.CanExecute(null));
            await vm.StartCommand.ExecuteAsync(null);
            Assert.True(vm.IsDone, vm.SaveError);
        }
        vm.GoToSaveCommand.Execute(null);

        Assert.True(vm.DemoUsedUp);
        Assert.False(vm.StartCommand.CanExecute(null));
        Assert.Equal("Free demo used up", vm.LicenseTitle);
        Assert.Equal(3, secondCopy.Remaining);
        secondCopy.Refresh();
        Assert.True(secondCopy.IsUsedUp);
        Assert.True(Wizard.New(_dir).DemoUsedUp);
    }

    [Theory]
    [InlineData("ABCD-EFGH-IJKL-MNOP")]
    [InlineData("signed")]
    public async Task A_made_up_key_leaves_the_program_in_the_demo(string key)
    {
        if (key == "signed")
        {
            // Well formed, for this product, but not signed by the seller.
            key = Convert.ToBase64String(Encoding.UTF8.GetBytes("ost\nMe\nBusiness\n0")) + "."
                + Convert.ToBase64String(new byte[256]);
        }
        MainViewModel vm = Wizard.New(_dir);

        LicenseStatus status = await vm.ActivateAsync(key);

        Assert.False(status.IsLicensed);
        Assert.True(vm.IsDemo);
        Assert.Equal(25, vm.License.ItemLimitPerFolder);
        // A new view model over the same folder is still in the demo, so the rejected key was not
        // stored.
        Assert.True(Wizard.New(_dir).IsDemo);
    }
}
