/*
 * Checks the settings page view model: values and profile switches persisted by SettingsService
 * and read back by a fresh view model, key profiles tested against the in-process hub, and account
 * profiles that sign in, keep only a token and sign out. StartAsync builds each view model the way
 * the page opens it, constructing it and awaiting InitializeAsync before any property is read.
 * Every test isolates the settings file with TempConfig first. The hub tests save the hub's URL as
 * ApiEndpoint before starting the view model, so profile tests and sign-ins go to that hub. The
 * last test checks CustomerProfile's credential string and customer naming rules directly.
 */
using System.Net;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class SettingsTests
{
    /// <summary>
    /// Loading happens in InitializeAsync, not in the constructor, so callers must await this
    /// before reading values or HasUnsavedChanges.
    /// </summary>
    private static async Task<SettingsViewModel> StartAsync(MultiCustomerApiClient client)
    {
        var vm = new SettingsViewModel(client, new SettingsService());
        await vm.InitializeAsync();
        return vm;
    }

    [AvaloniaFact]
    public async Task Settings_and_profile_switches_are_saved_and_found_after_a_restart()
    {
        using var config = new TempConfig();
        // Profiles are written before the view model starts, so they load as saved state and
        // HasUnsavedChanges starts false.
        await new SettingsService().SaveAsync(new AppSettings
        {
            CustomerProfiles = [new() { Name = "Contoso", ApiKey = "contoso-key" }, new() { Name = "Fabrikam", ApiKey = "fabrikam-key" }]
        });
        var vm = await StartAsync(new MultiCustomerApiClient());
        Assert.False(vm.HasUnsavedChanges);

        vm.RefreshIntervalSeconds = 30;
        vm.SelectedTheme = "Light";
        vm.MinimizeToTray = false;
        vm.EnableDesktopNotifications = false;
        Assert.True(vm.HasUnsavedChanges);
        // Choosing a theme applies it to the running application at once, before any save.
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        // The timers read the file all the time: a read in progress must not stop the save.
        using (File.OpenRead(SettingsService.SettingsPath))
            await vm.SaveCommand.ExecuteAsync(null);
        Assert.False(vm.HasUnsavedChanges);

        // A profile's switch is saved at once, without Save Settings.
        vm.CustomerProfiles[0].IsEnabled = false;
        // The switch is saved asynchronously; the loop polls up to 200 × 10 ms = 2 s for
        // EnabledProfilesCount to reach 1 before a restart reads the file.
        for (var i = 0; i < 200 && vm.EnabledProfilesCount != 1; i++) await Task.Delay(10);

        // A new view model reading the same file plays the part of a restart.
        var restarted = await StartAsync(new MultiCustomerApiClient());
        Assert.Equal((30, "Light", false, false), (restarted.RefreshIntervalSeconds, restarted.SelectedTheme, restarted.MinimizeToTray, restarted.EnableDesktopNotifications));
        // Only the first profile's switch changed, and it was never saved through SaveCommand.
        Assert.Equal([false, true], restarted.CustomerProfiles.Select(p => p.IsEnabled));

        var disconnected = false;
        restarted.OnDisconnectRequested = () => disconnected = true;
        // Disconnect raises OnDisconnectRequested, clears IsConnected and switches every profile
        // off, both in memory and in the file.
        await restarted.DisconnectCommand.ExecuteAsync(null);
        Assert.Equal((true, false, 0), (disconnected, restarted.IsConnected, restarted.EnabledProfilesCount));
        Assert.All((await new SettingsService().LoadAsync()).CustomerProfiles, p => Assert.False(p.IsEnabled));
        // Applies Dark again, since Application.Current is shared with the tests that follow and
        // the Light theme chosen above would otherwise remain.
        SettingsViewModel.ApplyTheme("Dark");
    }

    [AvaloniaFact]
    public async Task Key_profile_test_reports_success_then_the_hubs_message_for_a_wrong_key()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        // The hub URL is saved as the endpoint so the view model's client talks to this hub.
        await new SettingsService().SaveAsync(new AppSettings { ApiEndpoint = hub.Url });
        var client = new MultiCustomerApiClient();
        var vm = await StartAsync(client);

        vm.AddProfileCommand.Execute(null);
        (vm.EditProfileName, vm.EditProfileApiKey) = ("Contoso", "contoso-key");
        await vm.SaveProfileEditCommand.ExecuteAsync(null);
        var profile = Assert.Single(vm.CustomerProfiles);
        await vm.TestProfileConnectionCommand.ExecuteAsync(profile);
        Assert.Equal(("Connection successful!", true), (profile.TestResult, profile.LastTestSuccess));
        Assert.Equal("contoso-key", Assert.Single((await new SettingsService().LoadAsync()).CustomerProfiles).ApiKey);

        // Editing the same profile changes its key in place instead of adding a second profile.
        vm.EditProfileCommand.Execute(profile);
        vm.EditProfileApiKey = "wrong-key";
        await vm.SaveProfileEditCommand.ExecuteAsync(null);
        await vm.TestProfileConnectionCommand.ExecuteAsync(profile);
        Assert.False(profile.LastTestSuccess);
        Assert.StartsWith("API key invalid (401", profile.TestResult);

        // The rejected key is not sent again: with the hub gone, the hub's answer still comes back.
        await hub.DisposeAsync();
        // The exception carries Unauthorized and the exact text TestResult showed, so the
        // remembered rejection keeps both the status and the message.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetServersAsync("wrong-key"));
        Assert.Equal((HttpStatusCode.Unauthorized, profile.TestResult), (ex.StatusCode, ex.Message));
    }

    [AvaloniaFact]
    public async Task Account_profile_signs_in_keeps_only_the_token_and_signs_out_on_the_hub()
    {
        using var config = new TempConfig();
        await using var hub = await TestHub.StartAsync();
        await new SettingsService().SaveAsync(new AppSettings { ApiEndpoint = hub.Url });
        var client = new MultiCustomerApiClient();
        var vm = await StartAsync(client);

        vm.AddProfileCommand.Execute(null);
        // Account profiles are checked in order: user name, then password, then the sign-in on the
        // hub; each save stops at the first missing piece and reports it in EditProfileError.
        vm.EditProfileUsesAccount = true;
        await vm.SaveProfileEditCommand.ExecuteAsync(null);
        Assert.Equal("Enter your user name on the hub.", vm.EditProfileError);
        vm.EditProfileUsername = "admin";
        await vm.SaveProfileEditCommand.ExecuteAsync(null);
        Assert.Equal("Enter your password to sign in.", vm.EditProfileError);
        vm.EditProfilePassword = "wrong";
        await vm.SaveProfileEditCommand.ExecuteAsync(null);
        Assert.StartsWith("Sign-in failed: Invalid username or password", vm.EditProfileError);

        // The correct password signs in, and CredentialSummary lists the customers the hub gives
        // this account.
        vm.EditProfilePassword = "admin123";
        await vm.SaveProfileEditCommand.ExecuteAsync(null);
        var profile = Assert.Single(vm.CustomerProfiles);
        Assert.Null(vm.EditProfileError);
        Assert.Equal("User admin: Contoso, Fabrikam", profile.CredentialSummary);
        var saved = Assert.Single((await new SettingsService().LoadAsync()).CustomerProfiles);
        Assert.Equal((ProfileAuthType.User, profile.Token), (saved.AuthType, saved.Token));
        // Only the token is kept: the password text must not appear anywhere in the saved settings
        // file.
        Assert.DoesNotContain("admin123", await File.ReadAllTextAsync(SettingsService.SettingsPath));
        // The credential is kept before signing out so the old token can be tried afterwards.
        var credential = profile.Credential!;
        await vm.TestProfileConnectionCommand.ExecuteAsync(profile);
        Assert.Equal("Connection successful!", profile.TestResult);

        await vm.SignOutProfileCommand.ExecuteAsync(profile);
        Assert.False(profile.IsSignedIn);
        Assert.Null(Assert.Single((await new SettingsService().LoadAsync()).CustomerProfiles).Token);
        // Signing out also ends the token on the hub, so the kept credential no longer connects.
        Assert.False((await client.TestConnectionAsync(credential)).success);

        // Switched off in the edit, then another row picked while the sign-in runs: the edited profile is the one switched off.
        vm.AddProfileCommand.Execute(null);
        (vm.EditProfileName, vm.EditProfileApiKey) = ("Contoso", "contoso-key");
        await vm.SaveProfileEditCommand.ExecuteAsync(null);
        var other = vm.CustomerProfiles[1];
        vm.EditProfileCommand.Execute(profile);
        vm.EditProfilePassword = "admin123";
        vm.EditProfileIsEnabled = false;
        // The save is started without awaiting it and the selection moves during it; the
        // switch-off must still go to the profile opened for editing.
        var saving = vm.SaveProfileEditCommand.ExecuteAsync(null);
        vm.SelectedProfile = other;
        await saving;
        Assert.Equal((false, true), (profile.IsEnabled, other.IsEnabled));
        // The sign-in above gave the profile a credential again; it is read before the delete so
        // it can be tried afterwards.
        credential = profile.Credential!;
        await vm.DeleteProfileCommand.ExecuteAsync(profile);
        Assert.Equal([other], vm.CustomerProfiles);
        Assert.Equal(["Contoso"], (await new SettingsService().LoadAsync()).CustomerProfiles.Select(p => p.Name));
        // Deleting an account profile also ends its token on the hub.
        Assert.False((await client.TestConnectionAsync(credential)).success);
    }

    [Fact]
    public void Profile_credential_and_customer_name_follow_the_auth_type()
    {
        var key = new CustomerProfile { Name = "Contoso", ApiKey = "contoso-key", Token = "ignored" };
        var account = new CustomerProfile { Name = "Admin", AuthType = ProfileAuthType.User, ApiKey = "ignored", Token = "t0k" };
        var signedOut = new CustomerProfile { Name = "Admin", AuthType = ProfileAuthType.User, ApiKey = "ignored" };

        // Credential follows the auth type: the key itself, "bearer:" plus the token for an
        // account, and an empty string for a signed-out account.
        Assert.Equal(["contoso-key", "bearer:t0k", ""], new[] { key, account, signedOut }.Select(p => p.Credential));
        // A key profile is always named after itself; an account profile takes the customer name
        // it is given and falls back to its own name on null or empty.
        Assert.Equal(["Contoso", "Fabrikam", "Admin", "Admin"],
            new[] { key.CustomerNameFor("Fabrikam"), account.CustomerNameFor("Fabrikam"), account.CustomerNameFor(null), account.CustomerNameFor("") });
    }
}
