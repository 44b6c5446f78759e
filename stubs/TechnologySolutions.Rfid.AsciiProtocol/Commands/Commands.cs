// Stand-in for the reader SDK's commands (TechnologySolutions.Rfid.AsciiProtocol.Commands); each
// command is also the responder that reads its lines.
using System;
using System.Collections.Generic;
using TechnologySolutions.Rfid.AsciiProtocol.Responses;

namespace TechnologySolutions.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Reads the "EP: epc" lines of an inventory round; the round's "OK:" or "ER:" line ends it.
    /// </summary>
    public class InventoryCommand : IAsciiResponder
    {
        readonly List<string> round = new List<string>();

        public event EventHandler<TransponderDataEventArgs> TransponderReceived;
        public IAsciiResponder Responder => this;

        public bool ProcessReceivedLine(string line)
        {
            if (line.StartsWith("EP:"))
            {
                round.Add(line.Substring(3).Trim());
                return true;
            }
            if (round.Count == 0 || !AsciiCommander.IsTerminator(line))
            {
                return false;
            }
            var epcs = round.ToArray();
            round.Clear();
            for (var i = 0; i < epcs.Length; i++)
            {
                TransponderReceived?.Invoke(this, new TransponderDataEventArgs(new TransponderData(epcs[i]), i < epcs.Length - 1));
            }
            return true;
        }
    }

    /// <summary>
    /// Reads the "BC: data" lines of a barcode scan.
    /// </summary>
    public class BarcodeCommand : IAsciiResponder
    {
        public event EventHandler<BarcodeEventArgs> BarcodeReceived;
        public IAsciiResponder Responder => this;

        public bool ProcessReceivedLine(string line)
        {
            if (!line.StartsWith("BC:"))
            {
                return false;
            }
            BarcodeReceived?.Invoke(this, new BarcodeEventArgs(line.Substring(3).Trim()));
            return true;
        }
    }

    /// <summary>
    /// ".vr": the reader's version information, with its serial number on the "US:" line.
    /// </summary>
    public class VersionInformationCommand : IAsciiCommand, IAsciiResponder
    {
        public string CommandLine => ".vr";
        public IAsciiResponder Responder => this;
        public string SerialNumber { get; private set; }
        public CommandResponse Response { get; private set; }

        public bool ProcessReceivedLine(string line)
        {
            if (line.StartsWith("US:"))
            {
                SerialNumber = line.Substring(3).Trim();
            }
            else if (AsciiCommander.IsTerminator(line))
            {
                Response = new CommandResponse(line);
            }
            return true;
        }
    }
}
