/*
 * Holds the connection state of an RFID scanner and a server for a data-bound view, and raises
 * PropertyChanged so bindings refresh. Stored values sit in private fields. Computed properties
 * such as Ready, ServerStatus, ServerLogo and ServerNotReady read those fields, so each setter
 * also raises the names of the computed properties that depend on it.
 * Scan_OnConnectionStateChanged is an event handler that turns reader connection-state changes
 * into logo, status, name, loading and button-visibility updates through these setters.
 * ServerConfigured reads the stored hostname and secret preferences each time it is evaluated.
 */
using System.ComponentModel;
using Xamarin.Essentials;
using TechnologySolutions.Rfid.AsciiProtocol.Extensions;
using System.Timers;
using TechnologySolutions.Rfid.AsciiProtocol;
using System.Net.Http.Headers;
using System;
using System.Collections.Generic;

namespace rfid2net.ViewModels
{
    public class ScanViewModel : INotifyPropertyChanged
    {
        string scanner_status;
        string scanner_logo;
        string server_status;
        /// <summary>
        /// Starts as null. Only assigning a new list through ScannedTags raises a notification;
        /// changes made inside the current list do not.
        /// </summary>
        List<string> scanned_tags;
        bool scanner_loading;
        bool server_ready;
        bool scanner_ready;
        bool scanner_select;
        bool select_scanner_visible;
        bool disconnect_scanner_visible;
        string scanner_name;
        string server_error;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Sets the disconnected starting state; scanner_loading keeps its default of false.
        /// </summary>
        public ScanViewModel()
        {
            scanner_status = "Not connected";
            server_status = "Not connected";
            scanner_logo = "no_scanner.png";
            scanner_name = "";
            scanned_tags = null;
            server_ready = false;
            server_error = "";
            scanner_ready = false;
            scanner_select = false;
            select_scanner_visible = false;
            disconnect_scanner_visible = false;
        }
        /// <summary>
        /// True only when both server and scanner are ready. The setter discards the assigned value
        /// and just raises a notification, so bindings re-read the combined flag.
        /// </summary>
        public bool Ready { get { return server_ready && scanner_ready; } set { OnPropertyChanged("Ready"); } }
        public string ScannerLogo { get { return scanner_logo; } set { scanner_logo = value; OnPropertyChanged("ScannerLogo"); } }
        public bool ScannerSelectButton { get { return scanner_select; } set { scanner_select = value; OnPropertyChanged("ScannerSelectButton"); } }
        public bool ServerReady
        {
            get { return server_ready; }
            // Raises every property computed from server_ready, so the logo, status text, Ready
            // and its inverse all refresh together.
            set
            {
                server_ready = value;
                OnPropertyChanged("ServerLogo");
                OnPropertyChanged("ServerStatus");
                OnPropertyChanged("Ready");
                OnPropertyChanged("ServerConfigured");
                OnPropertyChanged("ServerReady");
                OnPropertyChanged("ServerNotReady");
            }
        }
        public bool ServerNotReady { get { return !server_ready; } }
        /// <summary>
        /// Also raises "Ready", which depends on this field.
        /// </summary>
        public bool ScannerReady { get { return scanner_ready; } set { scanner_ready = value; OnPropertyChanged("ScannerReady"); OnPropertyChanged("Ready"); } }
        public string ServerStatus { get { if (!server_ready) return "Not connected"; return "Connected to cloud"; } }
        /// <summary>
        /// True when either preference is missing or empty, or a server error is set; for example,
        /// a hostname with an empty secret gives true. Changing the preferences raises no
        /// notification here, so bindings refresh only when ServerReady or ServerError is assigned.
        /// </summary>
        public bool ServerConfigured { get { return Preferences.Get("hostname", "") == "" || Preferences.Get("secret", "") == "" || server_error != ""; } }
        public string ServerLogo { get { if (server_ready) return "server_connected.png"; else return "server_disconnected.png"; } }
        public string ScannerStatus { get { return scanner_status; } set { scanner_status = value; OnPropertyChanged("ScannerStatus"); } }
        /// <summary>
        /// Also raises ScannerNameVisible, which becomes false when the name is set to an empty
        /// string.
        /// </summary>
        public string ScannerName { get { return scanner_name; } set { scanner_name = value; OnPropertyChanged("ScannerName"); OnPropertyChanged("ScannerNameVisible"); } }
        public bool ScannerNameVisible { get { return scanner_name != ""; } }
        /// <summary>
        /// Also raises ServerErrorVisible and ServerConfigured, which depend on this field.
        /// </summary>
        public string ServerError { get { return server_error; } set { server_error = value; OnPropertyChanged("ServerError"); OnPropertyChanged("ServerErrorVisible"); OnPropertyChanged("ServerConfigured"); } }
        public bool ServerErrorVisible { get { return server_error != ""; } }
        public List<String> ScannedTags { get { return scanned_tags; } set { scanned_tags = value; OnPropertyChanged("ScannedTags"); } }
        public bool IsLoading { get { return scanner_loading; } set { scanner_loading = value; OnPropertyChanged("IsLoading"); } }
        public bool SelectScannerVisible { get { return select_scanner_visible; } set { select_scanner_visible = value; OnPropertyChanged("SelectScannerVisible"); } }
        public bool DisconnectScannerVisible { get { return disconnect_scanner_visible; } set { disconnect_scanner_visible = value; OnPropertyChanged("DisconnectScannerVisible"); } }
        /// <summary>
        /// With no subscribers the event is null and nothing is raised.
        /// </summary>
        public void OnPropertyChanged(string propname)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propname));
        }
        /// <summary>
        /// Casts e to ConnectionStateChangedEventArgs, so any other EventArgs type throws
        /// InvalidCastException. States other than the three handled leave the view model
        /// unchanged.
        /// </summary>
        public void Scan_OnConnectionStateChanged(object sender, EventArgs e)
        {
            switch (((ConnectionStateChangedEventArgs)e).ConnectionState)
            {
                case ReaderConnectionState.Connecting:
                    ScannerLogo= "scanner_connecting.gif";
                    IsLoading = true;
                    // Shows the reader's display name while connecting, before the connection
                    // completes.
                    ScannerName = ((ConnectionStateChangedEventArgs)e).Reader.DisplayName;
                    ScannerStatus = "Connecting...";
                    // Clearing ScannerReady keeps Ready false until the Connected state arrives.
                    ScannerReady = false;
                    DisconnectScannerVisible = false;
                    SelectScannerVisible = true;
                    break;
                case ReaderConnectionState.Connected:
                    ScannerLogo= "scanner_connected.png";
                    IsLoading = false;
                    ScannerStatus = "Connected";
                    ScannerName = ((ConnectionStateChangedEventArgs)e).Reader.DisplayName;
                    // Ready becomes true here only if ServerReady is already true.
                    ScannerReady = true;
                    DisconnectScannerVisible = true;
                    SelectScannerVisible = false;
                    break;
                case ReaderConnectionState.Disconnected:
                    ScannerStatus = "Not connected";
                    ScannerLogo= "no_scanner.png";
                    IsLoading = false;
                    ScannerReady = false;
                    // An empty name hides the scanner name through ScannerNameVisible.
                    ScannerName = "";
                    DisconnectScannerVisible = false;
                    SelectScannerVisible = true;
                    break;
                
            }
        }
    }
}
