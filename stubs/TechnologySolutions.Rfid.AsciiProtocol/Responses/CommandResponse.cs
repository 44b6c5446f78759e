// Stand-in for the reader SDK's command replies (TechnologySolutions.Rfid.AsciiProtocol.Responses).
namespace TechnologySolutions.Rfid.AsciiProtocol.Responses
{
    public class CommandResponse
    {
        public CommandResponse(string lastLine)
        {
            IsSuccessful = lastLine.StartsWith("OK:");
        }

        public bool IsSuccessful { get; }
    }
}
