/*
 * Holds the bindable state of a scanner page: the list of readers, the selected reader, and the
 * name, status text, logo image and selected flag of the current scanner. Each setter stores its
 * value and then raises PropertyChanged with the property's name, so bound views refresh.
 * OnConnectionStateChanged turns a connection state into values for those display properties. For
 * this it reads the app's ScannerService for the last scanner name and the auto-connect reader.
 * Reader selection is passed on to OnReaderSelected subscribers, both from the SelectedReader
 * setter and from the list item-selected handler.
 */
using System;
using System.ComponentModel;
using TechnologySolutions.Rfid.AsciiProtocol.Extensions;
using Xamarin.Forms;

namespace rfid2net.ViewModels
{
    public class ScannersViewModel: INotifyPropertyChanged
    {
        /// <summary>
        /// Typed as Array, so any array of readers can be bound; the page fills it from ToArray().
        /// </summary>
        private Array readers_list;
        private INamedReader selected_reader;
        private string scanner_logo;
        private string scanner_name;
        private string scanner_status;
        private bool is_scanner_selected;
        public delegate void ReaderSelected(object e);
        public event PropertyChangedEventHandler PropertyChanged;
        public event ReaderSelected OnReaderSelected;

        /// <summary>
        /// Fields are set directly here, so no PropertyChanged event is raised during construction.
        /// </summary>
        public ScannersViewModel()
        {
            scanner_logo = "scanner_connecting.gif";
            scanner_status = "connecting";
            scanner_name = "Some Scanner";
            is_scanner_selected = false;
        }
        public Array ReadersList
        {
            set
            {
                readers_list = value;
                OnPropertyChanged("ReadersList");
            }
            get { return readers_list; }

        }
        public INamedReader SelectedReader
        {
            set
            {
                selected_reader = value;
                // Subscribers are told of the new reader before bound views get the SelectedReader
                // change.
                OnReaderSelected?.Invoke(value);
                OnPropertyChanged("SelectedReader");
            }
            get { return selected_reader; }
        }

        public string ScannerLogo
        {
            set
            {
                scanner_logo = value;
                OnPropertyChanged("ScannerLogo");
            }
            get { return scanner_logo; }
        }
        public string ScannerName
        {
            set
            {
                scanner_name = value;
                OnPropertyChanged("ScannerName");
            }
            get { return scanner_name; }
        }
        public string ScannerStatus
        {
            set
            {
                scanner_status = value;
                OnPropertyChanged("ScannerStatus");
            }
            get { return scanner_status; }
        }

        public bool IsScannerSelected
        {
            set
            {
                is_scanner_selected = value;
                OnPropertyChanged("IsScannerSelected");
            }
            get
            {
                return is_scanner_selected;
            }
        }
        public void BTList_ItemSelected(Object sender, SelectedItemChangedEventArgs e) {
            // Only forwards the tapped item; it does not store it in selected_reader or raise
            // SelectedReader.
            OnReaderSelected?.Invoke(e.SelectedItem);
        }

        public void OnPropertyChanged(string propname)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propname));
        }

        public void OnConnectionStateChanged(EventArgs eargs) {
            // The argument must be a ConnectionStateChangedEventArgs, or this cast throws
            // InvalidCastException.
            ConnectionStateChangedEventArgs cargs = (ConnectionStateChangedEventArgs)eargs;
            switch (cargs.ConnectionState) {
                case (ReaderConnectionState.Disconnected): {
                    // Stays true after a disconnect only when a reader is selected and its
                    // DisplayName matches the service's last_scanner. With no reader selected it
                    // becomes false.
                    IsScannerSelected = (selected_reader != null && ((App)Xamarin.Forms.Application.Current).ScannerService.last_scanner == selected_reader.DisplayName);
                    ScannerStatus = "Disconnected";
                    ScannerName = selected_reader != null ? selected_reader.DisplayName : "";
                    // An empty logo clears the image while the scanner is disconnected.
                    ScannerLogo = "";
                    break;
                }
                case (ReaderConnectionState.Connecting): {
                    IsScannerSelected = true;
                    ScannerStatus = "Connecting ...";
                    ScannerLogo = "scanner_connecting.gif";
                    // The name comes from the selected reader if there is one, then from the
                    // service's auto-connect reader, and otherwise is empty.
                    ScannerName = selected_reader != null ? selected_reader.DisplayName : ((App)Xamarin.Forms.Application.Current).ScannerService.autoConnectReader != null ?((App)Xamarin.Forms.Application.Current).ScannerService.autoConnectReader.DisplayName : "";
                    break;
                }
                case (ReaderConnectionState.Connected): {
                    IsScannerSelected = true;
                    ScannerStatus = "Connected";
                    ScannerLogo = "scanner_connected.gif";
                    ScannerName = selected_reader != null ? selected_reader.DisplayName : ((App)Xamarin.Forms.Application.Current).ScannerService.autoConnectReader != null ? ((App)Xamarin.Forms.Application.Current).ScannerService.autoConnectReader.DisplayName : "";
                    break;
                }
                default: {
                    // Other states change only this flag; the name, status and logo keep their
                    // previous values.
                    IsScannerSelected = false;
                    break;
                }
            }

        }
    }
}
