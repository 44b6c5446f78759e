/*
 * Each test starts a fresh Phone, types an address and secret on the network tab and taps Test
 * Connection against a CloudServer on a free port, or against no server. It then checks the
 * printed alert, the stored conn_tested flag, the server's packets and the scan tab.
 */
using Xamarin.Essentials;
using Xunit;

namespace rfid2net.Tests;

public class CloudTests
{
    public const string Secret = "s3cret";

    // Network tab: the server's address and secret, then Test Connection.
    internal static string TestConnection(Phone phone, int port, string secret)
    {
        phone.Run("tab network");
        phone.Run($"type Hostname localhost:{port}");
        phone.Run("type Secret " + secret);
        return phone.Run("tap ConnectButton");
    }

    [Fact]
    public void TestConnectionWithRightSecretMarksServerReady()
    {
        var port = Phone.FreePort();
        using var server = CloudServer.Start(port, Secret);
        // Packets is static and outlives each server, so it is cleared before the phone starts.
        // The OFFLINE report with an empty serial then comes from this test, with no reader
        // picked.
        CloudServer.Packets.Clear();
        using var phone = new Phone();

        Assert.StartsWith("alert Success: Server is ready [OK]", TestConnection(phone, port, Secret));
        Assert.True(Preferences.Get("conn_tested", false));
        Assert.Contains("scanner '' OFFLINE", CloudServer.Packets);
        var scan = phone.Run("tab scan");
        Assert.Contains("label Cloud connected", scan);
        Assert.DoesNotContain("ConfigureNet", scan);
    }

    [Fact]
    public void TestConnectionWithWrongSecretShowsUnauthorized()
    {
        var port = Phone.FreePort();
        using var server = CloudServer.Start(port, Secret);
        using var phone = new Phone();

        Assert.StartsWith("alert Error: Unauthorized. Check secret [OK]", TestConnection(phone, port, "wrong"));
        // With a default of true, this passes only if conn_tested was stored as false, not merely
        // left missing.
        Assert.False(Preferences.Get("conn_tested", true));
        var scan = phone.Run("tab scan");
        Assert.Contains("label Unauthorized\nbutton ConfigureNet: Configure connection", scan);
        Assert.DoesNotContain("Cloud connected", scan);
    }

    [Fact]
    public void TestConnectionWithoutServerShowsTheFailure()
    {
        using var phone = new Phone();

        Assert.StartsWith("alert Error: Connection refused", TestConnection(phone, Phone.FreePort(), Secret));
        Assert.False(Preferences.Get("conn_tested", true));
        Assert.False(Phone.App.scan_page._viewmodel.ServerReady);
    }

    [Fact]
    public async Task HeartbeatKeepsServerReadyUntilServerStops()
    {
        var port = Phone.FreePort();
        // This server is not disposed by using, since the test stops it itself with StopAsync.
        var server = CloudServer.Start(port, Secret);
        using var phone = new Phone();
        TestConnection(phone, port, Secret);
        // Cleared after the connection test, so the wait below needs a packet sent later without
        // any further command.
        CloudServer.Packets.Clear();

        Assert.True(Phone.Until(() => CloudServer.Packets.Count >= 1, 12));
        Assert.True(Phone.App.scan_page._viewmodel.ServerReady);
        await server.StopAsync();
        Assert.True(Phone.Until(() => !Phone.App.scan_page._viewmodel.ServerReady, 12));
    }
}
