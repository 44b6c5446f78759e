// Stand-in for a Bluetooth RFID reader: its serial link is a TCP connection to 127.0.0.1:PORT.
// It answers ".vr" with version lines that carry its serial number ("US:"), then "OK:", and any
// other command with "ER: 001". Each line on standard input is one trigger pull: its EPCs go out
// as one "EP:" line each, then "OK:". "off" closes the link as switching the reader off would.
// Usage: Reader PORT SERIAL
using System.Net;
using System.Net.Sockets;
using System.Text;

public class Reader
{
    readonly TcpListener listener;
    readonly string serial;
    TcpClient? link;

    public Reader(int port, string serial)
    {
        this.serial = serial;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = AcceptLinksAsync();
    }

    public static void Main(string[] args)
    {
        var reader = new Reader(int.Parse(args[0]), args[1]);
        Console.WriteLine($"reader {args[1]} listening on 127.0.0.1:{args[0]}");
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "off")
            {
                reader.Off();
            }
            else
            {
                reader.Trigger(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }

    public void Trigger(params string[] epcs) => Send(epcs.Select(epc => "EP: " + epc).Append("OK:"));

    public void Off() => Interlocked.Exchange(ref link, null)?.Dispose();

    async Task AcceptLinksAsync()
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            Off();
            link = client;
            Console.WriteLine("link opened");
            _ = AnswerAsync(client);
        }
    }

    async Task AnswerAsync(TcpClient client)
    {
        try
        {
            var commands = new StreamReader(client.GetStream(), Encoding.ASCII);
            string? command;
            while ((command = await commands.ReadLineAsync()) != null)
            {
                Send(command.Trim() == ".vr"
                    ? new[] { "CS: .vr", "MF: rfid2net reader stand-in", "US: " + serial, "OK:" }
                    : new[] { "CS: " + command, "ER: 001" });
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
        }
        Interlocked.CompareExchange(ref link, null, client);
        Console.WriteLine("link closed");
    }

    void Send(IEnumerable<string> lines)
    {
        var current = link;
        if (current == null)
        {
            Console.WriteLine("no link");
            return;
        }
        var bytes = Encoding.ASCII.GetBytes(string.Concat(lines.Select(line => line + "\r\n")));
        lock (current)
        {
            current.GetStream().Write(bytes);
        }
    }
}
