/*
 * Settings page that saves a server hostname and secret to Preferences as the user types, and
 * clears the conn_tested flag on each edit so the connection must be tested again. The connect
 * handler pings through the app's scanner service and writes the outcome to three places: the
 * conn_tested preference, the service's server_tested field and the scan page view model's
 * ServerReady.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace rfid2net.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Network : ContentPage
    {
        public Network()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overwrites whatever the XAML preset, so an empty stored value clears the field. Setting
        /// Text here raises TextChanged, which rewrites the same preference and resets conn_tested,
        /// so the stored test result is put back afterwards.
        /// </summary>
        protected override void OnAppearing()
        {
            var tested = Preferences.Get("conn_tested", false);
            Hostname.Text = Preferences.Get("hostname", "");
            Secret.Text = Preferences.Get("secret", "");
            Preferences.Set("conn_tested", tested);
        }

        public async void ConnectClicked(object sender, EventArgs e)
        {
            // Uses the stored hostname rather than the entry field, so the check depends on
            // HostnameChanged having saved it.
            var hostname = Preferences.Get("hostname", "");
            var app = (App)Application.Current;
            bool result = false;
            if (hostname != "")
            {
                if (app.ScannerService != null)
                {
                    // Only a true result shows an alert here; a false ping produces no message
                    // from this method.
                    result = await app.ScannerService.SendPing(true);
                    if (result)
                    {
                        await app.MainPage.DisplayAlert("Success", "Server is ready", "OK");
                    }
                }
                else
                {
                    await app.MainPage.DisplayAlert("Error", "Service is not started", "OK");
                }
            }
            else
            {
                await app.MainPage.DisplayAlert("Error", "Address of server is empty", "OK");
            }
            // Every branch reaches this point, so an empty hostname, a missing service or a failed
            // ping all store false.
            Preferences.Set("conn_tested", result);
            if (app.ScannerService != null)
            {
                app.ScannerService.server_tested = result;
            }
            // Runs even when the service is null, so ServerReady is set to false in that case too.
            app.scan_page._viewmodel.ServerReady = result;
        }

        public void HostnameChanged(object sender, EventArgs o)
        {
            Preferences.Set("hostname", Hostname.Text);
            Preferences.Set("conn_tested", false);
        }

        public void SecretChanged(object sender, EventArgs o)
        {
            Preferences.Set("secret", Secret.Text);
            Preferences.Set("conn_tested", false);
        }
    }
}
