// Stand-in for the reader SDK's connection manager (TechnologySolutions.Rfid.AsciiProtocol.Extensions).
// The paired readers come from PAIRED_READERS ("name=host:port;..."), as Android's bonded Bluetooth
// devices would, and a reader's Bluetooth serial link is a TCP connection to host:port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TechnologySolutions.Rfid.AsciiProtocol.Extensions
{
    public interface INamedReader
    {
        string DisplayName { get; }
        string DisplayInfoLine { get; }
    }

    public enum ReaderConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ReaderConnectionState connectionState, INamedReader reader)
        {
            ConnectionState = connectionState;
            Reader = reader;
        }

        public ReaderConnectionState ConnectionState { get; }
        public INamedReader Reader { get; }
    }

    public interface IReaderConnectionManager
    {
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        ReaderConnectionState ConnectionState { get; }
        bool IsConnected { get; }
        INamedReader ConnectedReader { get; }
        AsciiTransport ConnectionTransport { get; }
        Task<IEnumerable<INamedReader>> ListAvailableReadersAsync();
        Task ConnectAsync(INamedReader reader);
        void Disconnect();
    }

    public class ReaderConnectionManager : IReaderConnectionManager, IDisposable
    {
        TcpClient link;

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        public ReaderConnectionState ConnectionState { get; private set; }
        public bool IsConnected => ConnectionState == ReaderConnectionState.Connected;
        public INamedReader ConnectedReader { get; private set; }
        public AsciiTransport ConnectionTransport { get; private set; }

        public Task<IEnumerable<INamedReader>> ListAvailableReadersAsync()
        {
            var paired = (Environment.GetEnvironmentVariable("PAIRED_READERS") ?? "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split(new[] { '=' }, 2))
                .Select(parts => new NamedReader(parts[0].Trim(), parts[1].Trim()));
            return Task.FromResult<IEnumerable<INamedReader>>(paired.ToArray());
        }

        public async Task ConnectAsync(INamedReader reader)
        {
            if (link != null)
            {
                Disconnect();
            }
            SetState(ReaderConnectionState.Connecting, reader);
            var address = reader.DisplayInfoLine.Split(':');
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(address[0], int.Parse(address[1]));
            }
            catch
            {
                client.Dispose();
                SetState(ReaderConnectionState.Disconnected, reader);
                throw;
            }
            link = client;
            ConnectionTransport = new AsciiTransport(client.GetStream());
            ConnectedReader = reader;
            SetState(ReaderConnectionState.Connected, reader);
            _ = WatchLinkAsync(client, ConnectionTransport, reader);
        }

        public void Disconnect()
        {
            var reader = ConnectedReader;
            SetState(ReaderConnectionState.Disconnecting, reader);
            Close(Interlocked.Exchange(ref link, null), reader);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref link, null)?.Dispose();
        }

        // The reader closing the link ends the connection as a Disconnect would.
        async Task WatchLinkAsync(TcpClient client, AsciiTransport transport, INamedReader reader)
        {
            await transport.ReadLinesAsync().ConfigureAwait(false);
            if (Interlocked.CompareExchange(ref link, null, client) == client)
            {
                Close(client, reader);
            }
        }

        void Close(TcpClient client, INamedReader reader)
        {
            client?.Dispose();
            ConnectedReader = null;
            ConnectionTransport = null;
            SetState(ReaderConnectionState.Disconnected, reader);
        }

        void SetState(ReaderConnectionState state, INamedReader reader)
        {
            ConnectionState = state;
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(state, reader));
        }

        class NamedReader : INamedReader
        {
            public NamedReader(string displayName, string displayInfoLine)
            {
                DisplayName = displayName;
                DisplayInfoLine = displayInfoLine;
            }

            public string DisplayName { get; }
            public string DisplayInfoLine { get; }
        }
    }
}
