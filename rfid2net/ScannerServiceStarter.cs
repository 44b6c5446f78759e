using Xamarin.Forms;

[assembly: Dependency(typeof(rfid2net.ScannerServiceStarter))]
namespace rfid2net
{
    /// <summary>
    /// The platform service behind IScannerService: runs the app's ScannerService.
    /// </summary>
    public class ScannerServiceStarter : IScannerService
    {
        private ScannerService service;

        public void StartService()
        {
            service = new ScannerService();
        }

        public void StopService()
        {
            service.stopService();
        }
    }
}
