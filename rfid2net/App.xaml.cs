/*
 * Application root that builds the shell, seeds stored preferences, keeps references to the scan
 * and scanner-list pages and starts the platform scanner service. Reader listing, tag retrieval
 * and disconnect go to a ScannerService that must be assigned from outside through the
 * ScannerService property. Until then ListReaders shows an alert and returns null, getTags returns
 * null, and DisconnectScanner does nothing.
 */
using System;
using System.Collections.Generic;
using rfid2net.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TechnologySolutions.Rfid.AsciiProtocol.Extensions;
using System.Threading.Tasks;
using TechnologySolutions.Rfid.AsciiProtocol;

namespace rfid2net
{
    public partial class App : Application
    {
        public Views.Scan scan_page;
        public Views.Scanners scanners_page;

        public System.Collections.Generic.IEnumerable<INamedReader> myreaders;
        public ScannerService scanner_service;

        public App()
        {
            InitializeComponent();

            // Get-then-Set writes the default only when nothing is stored, so a saved hostname or
            // secret survives a restart.
            Preferences.Set("hostname", Preferences.Get("hostname", "scanserver.example"));
            Preferences.Set("secret", Preferences.Get("secret", ""));
            // Unlike the other keys, last_reader is cleared on every launch.
            Preferences.Set("last_reader", "");

            MainPage = new AppShell();
            // These lookups rely on the ShellContent names in AppShell; a missing name or a
            // different page type throws here.
            scanners_page = (Views.Scanners)MainPage.FindByName<ShellContent>("ScannersPage").Content;
            scan_page = (Views.Scan)MainPage.FindByName<ShellContent>("ScanPage").Content;

            // The service obtained here is not kept, so scanner_service stays null until it is
            // assigned.
            DependencyService.Get<IScannerService>().StartService();
        }

        public ScannerService ScannerService
        {
            get => scanner_service;
            set { scanner_service = value; }
        }

        public async Task<System.Collections.Generic.IEnumerable<INamedReader>> ListReaders()
        {
            if (scanner_service != null)
            {
                return await scanner_service.ListReaders();
            }
            else // the ScannerService assignment didn't happen! 
            {
                await MainPage.DisplayAlert("err", "scanner service is null", "OK");
                return null;
            }
        }

        public Array getTags()
        {
            if (scanner_service != null)
            {
                return scanner_service.transponders.ToArray();
            }
            return null;
        }

        public void DisconnectScanner()
        {
            if (scanner_service != null)
            {
                scanner_service.DisconnectScanner();
            }
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }

    }
}
