/*
 * Checks the app right after start: the scan tab is shown first, the current Shell item has four
 * items, and defaults are written to preferences. It also checks navigation from the scan tab's
 * buttons, network settings surviving a restart and the error shown for an empty address.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace rfid2net.Tests;

public class StartTests
{
    [Fact]
    public void StartShowsScanTabWithServiceRunningAndDefaultsSaved()
    {
        // The test prepares the file itself and the Phone keeps it, so the last_reader value set
        // here is what the app finds at start.
        Environment.SetEnvironmentVariable("PREFERENCES_FILE", Phone.PreferencesFile);
        File.Delete(Phone.PreferencesFile);
        Preferences.Set("last_reader", "Reader A");
        using var phone = new Phone(keepPreferences: true);

        var screen = phone.Run("show");

        Assert.StartsWith("== scan: ", screen);
        Assert.Contains("label Not connected\nbutton SelectScanner: Select scanner\n", screen);
        Assert.Contains("button ConfigureNet: Configure connection", screen);
        Assert.Equal(4, ((Shell)Phone.App.MainPage).CurrentItem.Items.Count);
        Assert.NotNull(Phone.App.ScannerService);
        Assert.Equal("scanserver.example", Preferences.Get("hostname", ""));
        // A missing key would give back the default "x", so an empty string proves that start
        // stored an empty last_reader.
        Assert.Equal("", Preferences.Get("last_reader", "x"));
    }

    [Fact]
    public void ScanTabButtonsOpenScannersAndNetworkTabs()
    {
        using var phone = new Phone();

        Assert.StartsWith("== scanners: Select device", phone.Run("tap SelectScanner"));
        phone.Run("tab scan");
        Assert.StartsWith("== network: Network settings", phone.Run("tap ConfigureNet"));
    }

    [Fact]
    public void NetworkSettingsAreKeptOverRestart()
    {
        // The values are only typed, with Connect never tapped, and the first Phone quits before
        // the second one starts with the same file.
        using (var phone = new Phone())
        {
            phone.Run("tab network");
            phone.Run("type Hostname server.example:8443");
            phone.Run("type Secret the secret");
        }
        using var restarted = new Phone(keepPreferences: true);

        var screen = restarted.Run("tab network");

        Assert.Contains("entry Hostname: server.example:8443\n", screen);
        Assert.Contains("entry Secret: the secret\n", screen);
    }

    [Fact]
    public void TestConnectionWithEmptyAddressShowsError()
    {
        using var phone = new Phone();
        phone.Run("tab network");
        // No text follows the field name, so the hostname is left empty.
        phone.Run("type Hostname");

        Assert.StartsWith("alert Error: Address of server is empty [OK]", phone.Run("tap ConnectButton"));
        Assert.False(Preferences.Get("conn_tested", true));
    }
}
