/*
 * xUnit builds a new instance for each test, so each test gets its own simulated reader, server
 * and Phone. The constructor lists two paired readers, of which only A listens, tests the server
 * connection and clears the packets. Dispose quits the app, stops the server and switches the
 * reader off. The tests pick a reader on the scanners tab and check the alerts, the labels and the
 * packets the server received.
 */
using Xunit;

namespace rfid2net.Tests;

public class ReaderTests : IDisposable
{
    readonly int readerPort = Phone.FreePort();
    readonly Reader reader;
    readonly IDisposable server;
    readonly Phone phone;

    // A reader and the server, and the app tested against the server.
    public ReaderTests()
    {
        reader = new Reader(readerPort, "SN100");
        // Reader B gets a free port with no listener, which is why picking row 1 is refused.
        Environment.SetEnvironmentVariable("PAIRED_READERS", $"Reader A=127.0.0.1:{readerPort};Reader B=127.0.0.1:{Phone.FreePort()}");
        var serverPort = Phone.FreePort();
        server = CloudServer.Start(serverPort, CloudTests.Secret);
        phone = new Phone();
        CloudTests.TestConnection(phone, serverPort, CloudTests.Secret);
        CloudServer.Packets.Clear();
    }

    public void Dispose()
    {
        phone.Dispose();
        server.Dispose();
        reader.Off();
    }

    string ConnectReaderA()
    {
        phone.Run("tab scanners");
        // Row 0 is Reader A, the first entry of PAIRED_READERS.
        return phone.Run("pick 0");
    }

    [Fact]
    public void PickingReaderConnectsItAndReportsItOnline()
    {
        var scanners = phone.Run("tab scanners");
        Assert.Contains($"row 0: Reader A | 127.0.0.1:{readerPort}\nrow 1: Reader B | ", scanners);

        var picked = phone.Run("pick 0");

        Assert.StartsWith("alert Success!: Scanner connected\nSerial: SN100 [OK]", picked);
        Assert.Contains("label Reader A\nlabel Connected", picked);
        Assert.Contains("scanner 'SN100' ONLINE", CloudServer.Packets);
        var scan = phone.Run("tab scan");
        Assert.Contains("label Connected\nlabel Reader A\n", scan);
        Assert.Contains("label READY TO SCAN", scan);
    }

    [Fact]
    public void PickingReaderThatDoesNotAnswerShowsError()
    {
        phone.Run("tab scanners");

        Assert.StartsWith("alert error: Connection refused [OK]", phone.Run("pick 1"));
        Assert.Contains("label Not connected\nbutton SelectScanner", phone.Run("tab scan"));
    }

    [Fact]
    public void TriggerRoundReachesServerAsOnePacket()
    {
        ConnectReaderA();

        reader.Trigger("E200001", "E200002");

        // Polled, since no phone command waits for the trigger round to reach the server.
        // Afterwards the service's transponder list must be empty.
        Assert.True(Phone.Until(() => CloudServer.Packets.Contains("scanner 'SN100' transponders E200001 E200002")));
        Assert.Empty(Phone.App.scanner_service.transponders);
    }

    [Fact]
    public void DisconnectReportsTheReaderOffline()
    {
        ConnectReaderA();
        phone.Run("tab scan");

        phone.Run("tap DisconnectScanner");

        // Checked without waiting, so the OFFLINE report must already be stored when the tap's Run
        // returns.
        Assert.Contains("scanner 'SN100' OFFLINE", CloudServer.Packets);
    }

    [Fact]
    public void ReaderSwitchedOffAndOnIsConnectedAgain()
    {
        ConnectReaderA();
        // Cleared so that the OFFLINE report awaited below can only come from switching the reader
        // off.
        CloudServer.Packets.Clear();

        reader.Off();

        Assert.True(Phone.Until(() => CloudServer.Packets.Contains("scanner 'SN100' OFFLINE")));
        Assert.True(Phone.Until(() => Phone.App.scan_page._viewmodel.ScannerReady));
    }
}
