/*
 * Code-behind for a page that creates its view model as the binding context and lets outside code
 * replace its tag list. Its button handlers either navigate the Shell or ask the App to disconnect
 * the scanner.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TechnologySolutions.Rfid.AsciiProtocol;
using TechnologySolutions.Rfid.AsciiProtocol.Responses;
using rfid2net.ViewModels;

namespace rfid2net.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Scan : ContentPage
    {
        public ScanViewModel _viewmodel;

        public Scan()
        {
            InitializeComponent();
            // The same instance is kept in _viewmodel, so setTags changes the object the page
            // binds to.
            BindingContext = _viewmodel = new ScanViewModel();
        }

        protected override void OnAppearing()
        {
        }

        public void setTags(List<string> tags)
        {
            // Replaces the whole list reference rather than adding items to it.
            _viewmodel.ScannedTags = tags;
        }

        private async void Select_Clicked(object sender, EventArgs e)
        {
            // The leading "//" makes this an absolute Shell route.
            await Shell.Current.GoToAsync("//ScannersPage");
        }

        private async void Disconnect_Clicked(object sender, EventArgs e)
        {
            ((App)Application.Current).DisconnectScanner();
        }

        private async void ConfigureNet_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//NetworkPage");
        }
    }
}
