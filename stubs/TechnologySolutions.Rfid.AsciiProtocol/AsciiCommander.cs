// Stand-in for the reader SDK's ASCII protocol core (TechnologySolutions.Rfid.AsciiProtocol): lines
// ending in CR LF; a reply ends with "OK:" or "ER: <code>". A line goes to the responders in the
// order they were added, until one takes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace TechnologySolutions.Rfid.AsciiProtocol
{
    public interface IAsciiResponder
    {
        // True when the line is this responder's.
        bool ProcessReceivedLine(string line);
    }

    public interface IAsciiCommand
    {
        string CommandLine { get; }
    }

    /// <summary>
    /// The serial link to a reader.
    /// </summary>
    public class AsciiTransport
    {
        readonly Stream stream;
        internal Action<string> LineReceived;

        public AsciiTransport(Stream stream)
        {
            this.stream = stream;
        }

        public void WriteLine(string line)
        {
            var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        // Passes on each line, on the receiving thread, until the link is closed.
        internal async Task ReadLinesAsync()
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            try
            {
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    LineReceived?.Invoke(line);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }
    }

    public class AsciiCommander
    {
        static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);
        readonly List<IAsciiResponder> responders = new List<IAsciiResponder>();
        AsciiTransport transport;
        IAsciiResponder executing;
        TaskCompletionSource<bool> executed;

        internal static bool IsTerminator(string line) => line.StartsWith("OK:") || line.StartsWith("ER:");

        // Lets the reply to ExecuteCommandAsync reach that command's responder.
        public void AddSynchronousResponder()
        {
            responders.Add(new SynchronousResponder(this));
        }

        public void AddResponder(IAsciiResponder responder)
        {
            responders.Add(responder);
        }

        public void Connect(AsciiTransport transport)
        {
            this.transport = transport;
            transport.LineReceived = line => responders.Find(responder => responder.ProcessReceivedLine(line));
        }

        public async Task ExecuteCommandAsync(IAsciiCommand command, IAsciiResponder responder)
        {
            executed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            executing = responder;
            transport.WriteLine(command.CommandLine);
            if (await Task.WhenAny(executed.Task, Task.Delay(ReplyTimeout)) != executed.Task)
            {
                executing = null;
                throw new TimeoutException("No reply from the reader to " + command.CommandLine);
            }
        }

        class SynchronousResponder : IAsciiResponder
        {
            readonly AsciiCommander commander;

            public SynchronousResponder(AsciiCommander commander)
            {
                this.commander = commander;
            }

            public bool ProcessReceivedLine(string line)
            {
                var responder = commander.executing;
                if (responder == null)
                {
                    return false;
                }
                responder.ProcessReceivedLine(line);
                if (IsTerminator(line))
                {
                    commander.executing = null;
                    commander.executed.TrySetResult(true);
                }
                return true;
            }
        }
    }

    public class TransponderData
    {
        public TransponderData(string epc)
        {
            Epc = epc;
        }

        public string Epc { get; }
    }

    public class TransponderDataEventArgs : EventArgs
    {
        public TransponderDataEventArgs(TransponderData transponder, bool moreAvailable)
        {
            Transponder = transponder;
            MoreAvailable = moreAvailable;
        }

        public TransponderData Transponder { get; }
        public bool MoreAvailable { get; }
    }

    public class BarcodeEventArgs : EventArgs
    {
        public BarcodeEventArgs(string barcode)
        {
            Barcode = barcode;
        }

        public string Barcode { get; }
    }

    public class SwitchStateEventArgs : EventArgs
    {
        public SwitchStateEventArgs(string state)
        {
            State = state;
        }

        public string State { get; }
    }

    /// <summary>
    /// Takes the unasked "SW: state" lines that a switch change sends.
    /// </summary>
    public class SwitchAsynchronousResponder : IAsciiResponder
    {
        public event EventHandler<SwitchStateEventArgs> SwitchStateChanged;

        public bool ProcessReceivedLine(string line)
        {
            if (!line.StartsWith("SW:"))
            {
                return false;
            }
            SwitchStateChanged?.Invoke(this, new SwitchStateEventArgs(line.Substring(3).Trim()));
            return true;
        }
    }
}
