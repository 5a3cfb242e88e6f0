using System.ComponentModel;
using Evtavan.Licensing;
using Evtavan.Licensing.Wpf;
using RenvaLinManager.Tests.Licensing;
using Xunit;

namespace Evtavan.Tests.Controls;

/// <summary>The licence window's and About panel's view models over a LicenseService that talks to the refusing
/// licence-server stand-in and keeps its licence in a fresh temporary folder (no stored licence).</summary>
public sealed class LicenceViewModelTests : IClassFixture<LicenseStandIn>, IDisposable
{
    /// <summary>
    /// A fresh folder per test means LicenseService finds no stored licence.
    /// </summary>
    private readonly string _profile = Directory.CreateTempSubdirectory("evtavan-licence-").FullName;
    private readonly LicenseService _license;

    public LicenceViewModelTests(LicenseStandIn server)
    {
        _license = new LicenseService(new LicenseOptions
        {
            ProductSlug = "evtavan-plans",
            ProductName = "Evtavan Plans",
            AppFolder = _profile,          // absolute: license.dat goes here, not in the user's profile
            ApiBaseUrl = server.Url,
        });
    }

    public void Dispose() => Directory.Delete(_profile, true);

    /// <summary>Runs the command as its button does and waits for the property its last step sets.</summary>
    private static async Task RunAsync(INotifyPropertyChanged vm, System.Windows.Input.ICommand command, string lastProperty)
    {
        var done = new TaskCompletionSource();
        // The handler is attached before Execute, so a command that finishes at once cannot raise
        // the change unseen.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == lastProperty) done.TrySetResult(); };
        // This fails straight away if the command is disabled, instead of waiting out the timeout.
        Assert.True(command.CanExecute(null));
        command.Execute(null);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Theory]
    [InlineData("abcd-1234", "License key ABCD-1234 is not recognised by the license server.")]
    [InlineData("   ", "Please enter your license key.")]
    public async Task Activate_refused_shows_the_message_and_keeps_the_window_open(string key, string message)
    {
        var vm = new ActivationViewModel(_license) { Key = key };

        await RunAsync(vm, vm.ActivateCommand, nameof(vm.StatusIsError));

        Assert.Equal(message, vm.StatusMessage);
        Assert.True(vm.StatusIsError);
        Assert.True(vm.IsNotBusy);
        Assert.False(vm.ActivationSucceeded);
        Assert.False(_license.IsActivated);
    }

    [Fact]
    public async Task About_panel_without_a_stored_licence_says_so_and_refresh_reports_it()
    {
        var vm = new AboutLicenseViewModel(_license);
        var invalidated = false;
        vm.LicenseInvalidated += () => invalidated = true;

        Assert.Equal("Not activated", vm.StatusLine);
        Assert.Equal("-", vm.LicenseKey);
        // With no stored licence, neither command is enabled.
        Assert.False(vm.RefreshCommand.CanExecute(null));
        Assert.False(vm.DeactivateCommand.CanExecute(null));

        // Run anyway (e.g. from code): the service answers that there is nothing to refresh.
        var done = new TaskCompletionSource();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.ActionIsError)) done.TrySetResult(); };
        vm.RefreshCommand.Execute(null);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal("No license to refresh.", vm.ActionStatus);
        Assert.True(vm.ActionIsError);
        // A refresh that fails raises LicenseInvalidated, even when there was nothing to refresh.
        Assert.True(invalidated);
    }
}
