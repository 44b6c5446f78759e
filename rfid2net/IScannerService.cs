/*
 * Declares a service contract with start and stop operations.
 */
namespace rfid2net
{
    public interface IScannerService
    {
        void StartService();
        void StopService();
    }
}
