/*
 * Code-behind for the scanner page: it builds a ScannersViewModel as the binding context and fills
 * its reader list each time the page appears. It forwards connection-state events to the view
 * model, and it can also show the state in an alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TechnologySolutions.Rfid.AsciiProtocol.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.BluetoothClassic.Abstractions;
using rfid2net.ViewModels;

namespace rfid2net.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Scanners : ContentPage
    {
        public ScannersViewModel _viewmodel;
        public Scanners ()
        {
            InitializeComponent ();
            this.BindingContext = _viewmodel = new ScannersViewModel();
        }

        protected override async void OnAppearing()
        {
            // Runs on every appearance, so the list is reloaded each time. A null result leaves
            // the previous list in place.
            IEnumerable<INamedReader> readers = await ((App)Application.Current).ListReaders();
            if (readers != null)
            {
                _viewmodel.ReadersList = readers.ToArray();
            }
        }

        public void Scanners_OnConnectionStateChanged(object sender, EventArgs e) {
            // The event args are passed on unchanged; the view model casts them to the
            // connection-state type.
            _viewmodel.OnConnectionStateChanged(e);
        }

        public async void ShowState(Object sender,StateChangedEventArgs e) {
            await DisplayAlert("state",$"{e.ConnectionState}", "OK");
        }
    }
}
