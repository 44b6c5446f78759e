/*
 * Connects the app to an RFID reader and reports the reader's state and scanned tags to a server
 * over HTTPS. The constructor registers this instance on the App, wires connection-state events to
 * two pages and to this class, and then starts two background loops. One loop posts a status ping
 * every five seconds and passes the result to the scan page. The other keeps trying to connect to
 * the reader whose display name was last saved. SetReader connects, builds one AsciiCommander with
 * inventory, barcode and switch responders, reads the serial number and posts an ONLINE packet,
 * while inventory callbacks gather tag EPCs into the shared transponders list and post them per
 * batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TechnologySolutions.Rfid.AsciiProtocol;
using TechnologySolutions.Rfid.AsciiProtocol.Commands;
using TechnologySolutions.Rfid.AsciiProtocol.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace rfid2net
{
    /// <summary>
    /// Class used to connect to and drive device
    /// </summary>
    public class ScannerService
    {
        // Manage scanner connection
        public IReaderConnectionManager readerConnectionManager;
        // Serial of current scanner
        private string currentReaderSerial;
        // Current connected scanner
        public INamedReader currentReader;
        // Scanner from settings that must be used on start
        public INamedReader autoConnectReader;
        // String for scanner that was connected recently
        public string last_scanner;
        // Ascii commander
        private AsciiCommander commander;
        // Inventory command handler
        private InventoryCommand inventory;
        // Barcode command handler
        private BarcodeCommand barcode;
        // Switch command handler
        private SwitchAsynchronousResponder switchResponder;
        // Http client
        private System.Net.Http.HttpClient httpClient;

        // Main app link
        private App mainApp;
        // Transponders that added during current inventory
        // Added in receiving thread
        public List<string> transponders;
        // Connection state for server
        private bool server_state;
        // Is server connection being tested?
        public bool server_tested;
        // status of sending thread
        private bool stopping;

        /// <summary>
        /// constructor
        /// </summary>
        public ScannerService()
        {
            // Casts the running application to App and registers this instance on it; scan_page,
            // scanners_page and their view models must already exist, because their handlers are
            // subscribed a few lines below.
            mainApp = (App) Application.Current;
            mainApp.scanner_service = this;
            readerConnectionManager = new ReaderConnectionManager();
            httpClient = new System.Net.Http.HttpClient();
            InitHttpClient();
            transponders = new List<string>();
            server_state = false;
            // conn_tested gates the ping loop: while it is false, PingServer reports the server as
            // not ready without sending anything.
            server_tested = Xamarin.Essentials.Preferences.Get("conn_tested", false);
            // last_reader is written by SetReader after a successful serial read, so this is the
            // display name ConnectLastReader looks for.
            last_scanner = Xamarin.Essentials.Preferences.Get("last_reader", "");
            // Register state events
            readerConnectionManager.ConnectionStateChanged += mainApp.scan_page._viewmodel.Scan_OnConnectionStateChanged;
            readerConnectionManager.ConnectionStateChanged +=
                mainApp.scanners_page.Scanners_OnConnectionStateChanged;
            // Subscribed after the two page handlers, so on each state change the pages are
            // notified before this class clears its reader fields and posts OFFLINE.
            readerConnectionManager.ConnectionStateChanged += ScanService_ConnectionStateChangedAsync;
            // A reader picked in the scanners list goes through ScanService_OnReaderSelected,
            // which also pauses auto-connect.
            mainApp.scanners_page._viewmodel.OnReaderSelected += ScanService_OnReaderSelected;
            // Both loops run on the thread pool and keep going until stopService sets stopping.
            Task.Run(() =>
            {
                PingServer();
            });
            Task.Run(() =>
            {
                ConnectLastReader();
            });
        }

        public void DisconnectScanner()
        {
            // Only a manager in the Connected state is told to disconnect; in any other state the
            // call does nothing.
            if (readerConnectionManager != null &&
                readerConnectionManager.ConnectionState == ReaderConnectionState.Connected)
            {
                readerConnectionManager.Disconnect();
            }
        }

        /// <summary>
        /// Sets stopping first so the ping and auto-connect loops leave on their next pass, then
        /// disconnects. The ping loop checks stopping again before it reads mainApp.
        /// </summary>
        public void stopService()
        {
            stopping = true;
            DisconnectScanner();
            // The manager is disposed only when its runtime type implements IDisposable; the field
            // still refers to it afterwards.
            mainApp = null;
            (readerConnectionManager as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Init http client
        /// </summary>
        private void InitHttpClient()
        {
            // Replaces the client made in the constructor; if creation throws, the assignment
            // never happens, the earlier client stays, and the message is shown in an alert posted
            // to the main thread.
            try
            {
                httpClient = new System.Net.Http.HttpClient();
            }
            catch (Exception e)
            {
                MainThread.InvokeOnMainThreadAsync(() =>
                {
                    mainApp.MainPage.DisplayAlert("http client", e.Message, "OK");
                });
            }
        }
        
        /// <summary>
        /// Ping server
        /// </summary>
        /// <returns></returns>
        private async Task PingServer()
        {
            // Each pass pings if the connection was tested, publishes the result to ServerReady on
            // the scan page, then waits five seconds, so one pass takes 5 s plus the time the ping
            // needs.
            while (stopping == false)
            {
                if (server_tested)
                {
                    // Called with ui false, so failures here never open dialogs or set ServerError
                    // for HTTP errors; they only yield false.
                    server_state = await SendPing();
                }
                else
                {
                    server_state = false;
                }

                if (stopping) break;
                mainApp.scan_page._viewmodel.ServerReady = server_state;
                await Task.Delay(5000);
            }
        }

        /// <summary>
        /// Send ping that includes scanner serial and status, show dialog to user if there is an error
        /// </summary>
        /// <param name="ui">show dialogs in case of errors</param>
        /// <returns></returns>
        public async Task<bool> SendPing(bool ui = false)
        {
            // Get server settings
            string hostname = Xamarin.Essentials.Preferences.Get("hostname", "");
            string secret = Xamarin.Essentials.Preferences.Get("secret", "");
            // Both hostname and secret must be non-empty; otherwise no request is made,
            // ServerError is cleared and the result is false.
            if (hostname != "" && secret != "")
            {
                // Form data
                var cont = new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new scanner_online_packet
                    {
                        Serial = (currentReader != null ? currentReaderSerial : ""),
                        Secret = Xamarin.Essentials.Preferences.Get("secret", ""),
                        Status = (currentReader != null ? "ONLINE" : "OFFLINE")
                    }
                ), System.Text.Encoding.UTF8, "application/json");

                // With no reader connected the packet carries an empty Serial and Status OFFLINE;
                // the local time appended as tm gives each request a distinct URL.
                try
                {
                    // Send POST request
                    var response = await httpClient.PostAsync("https://" + hostname + "/scanner-ep?tm=" +
                                                              DateTime.Now,
                        cont);
                    // check response
                    if (!response.IsSuccessStatusCode)
                    {
                        // HTTP errors are reported only when ui is true: 403 sets ServerError to
                        // "Unauthorized", any other status sets "Error " plus the enum name, e.g.
                        // "Error InternalServerError".
                        if (ui) {
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) {
                                    mainApp.scan_page._viewmodel.ServerError = "Unauthorized";
                                    await mainApp.MainPage.DisplayAlert("Error", "Unauthorized. Check secret", "OK");
                                } else
                                {
                                    mainApp.scan_page._viewmodel.ServerError = "Error " + response.StatusCode;
                                    await mainApp.MainPage.DisplayAlert("Error",
                                        "Error:" + response.StatusCode, "OK");
                                }
                            });
                        }
                        return false;
                    }
                    else
                    {
                        // Any success status clears an earlier error text on the scan page.
                        mainApp.scan_page._viewmodel.ServerError = "";
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Exceptions such as network failures show their message only when ui is true;
                    // ServerError is left as it was.
                    if (ui) {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await mainApp.MainPage.DisplayAlert("Error", e.Message ?? "", "OK");
                        });
                    }
                    return false;
                }
            }
            else
            {
                mainApp.scan_page._viewmodel.ServerError = "";
                return false;
            }
        }

        /// <summary>
        /// Send any data to "scanner-ep" url
        /// </summary>
        /// <param name="data">has to be struct or class with public properties Serial and Secret</param>
        /// <param name="ui">show dialogs if there are errors</param>
        /// <returns></returns>
        public async Task<bool> SendData(object data, bool ui = true)
        {
            // Unlike SendPing, the hostname falls back to localhost and the secret is not checked
            // here; the secret travels inside data.
            if (httpClient == null) {
                if (ui) {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await mainApp.MainPage.DisplayAlert("error", "HTTP client was not initialized", "OK");
                    });
                }

                return false;
            }
            
            // Serialized with Newtonsoft.Json, so the public property names of the packet structs
            // (Serial, Secret, Status, Transponders) become the JSON keys.
            var cont = new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data),
                System.Text.Encoding.UTF8, "application/json");

            try
            {
                var response = await httpClient.PostAsync("https://" + Xamarin.Essentials.Preferences.Get("hostname", "localhost") + "/scanner-ep",
                    cont);
                // A non-success status returns false without a dialog even when ui is true; only
                // exceptions lead to a dialog.
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                if (ui) {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await mainApp.MainPage.DisplayAlert("http send error", e.Message, "OK");
                    });
                }
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Send log text to server
        /// </summary>
        /// <param name="st">text</param>
        /// <returns></returns>
        public async Task<bool> SendLog(string st)
        {
            // Posts the raw text to /scanner-log; exceptions are swallowed, and the result is true
            // whenever a client exists, whatever the server answered.
            if (httpClient == null) return false;
            var cont = new System.Net.Http.StringContent(st, System.Text.Encoding.UTF8, "application/json");

            try
            {
                var response = await httpClient.PostAsync("https://" + Xamarin.Essentials.Preferences.Get("hostname", "localhost") + "/scanner-log",
                    cont);
            }
            catch
            {
            }
            

            return true;
        }

        /// <summary>
        /// Auto conect last scanner on startup
        /// </summary>
        private async void ConnectLastReader()
        {
            // Polls once a second and acts only when a saved name exists, no reader is recorded
            // and the manager is Disconnected; it idles while connected and resumes once a
            // disconnect event clears currentReader.
            while (stopping == false)
            {
                if (last_scanner != null && currentReader == null &&
                    readerConnectionManager.ConnectionState == ReaderConnectionState.Disconnected)
                {
                    var readers_list = await ListReaders();
                    // Matches on DisplayName and takes the first reader when several share a name.
                    var connect_to = readers_list.Where(r => r.DisplayName == last_scanner).FirstOrDefault();
                    if (connect_to != null)
                    {
                        autoConnectReader = connect_to;
                        // ui false keeps failed attempts silent and routes errors to SendLog, so
                        // an unreachable reader is retried every second without dialogs.
                        await SetReader(connect_to, false);
                    }
                }

                await Task.Delay(1000);
            }
        }
        
        /// <summary>
        /// Get all RFID scanners
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<INamedReader>> ListReaders() {
            if (readerConnectionManager != null)
            {
                return await readerConnectionManager.ListAvailableReadersAsync();
            }
            // Without a manager an alert is posted to the main thread and null is returned.
            Device.BeginInvokeOnMainThread(() =>
            {
                mainApp.MainPage.DisplayAlert("err", "rcm is null", "OK");
            });

            return null;
        }

        /// <summary>
        /// select reader by user, save to settings
        /// </summary>
        /// <param name="e"></param>
        public async void ScanService_OnReaderSelected(object e)
        {
            last_scanner = null; // to stop auto connecting thread
            // Called with ui true, so both errors and success are shown as alerts.
            await SetReader(e);
        }

        /// <summary>
        /// Connection changed event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ScanService_ConnectionStateChangedAsync(object sender, EventArgs e)
        {
            string status = null;
            // Copied before the Disconnected and Disconnecting cases reset it, so the OFFLINE
            // packet still names the reader that went away; once reset, no second packet goes.
            string curSerial = currentReaderSerial; // save before reset
            // Assumes the arguments are ConnectionStateChangedEventArgs; states not listed leave
            // status null, so nothing is sent.
            switch (((ConnectionStateChangedEventArgs) e).ConnectionState)
            {
                // Nothing is posted here because SetReader posts ONLINE itself once the serial has
                // been read.
                case ReaderConnectionState.Connected:
                    status = null; // do nothing
                    break;
                case ReaderConnectionState.Disconnected:
                    currentReader = null;
                    currentReaderSerial = null;
                    status = "OFFLINE";
                    break;
                // Both disconnect states send OFFLINE; the first one that comes sends the packet.
                case ReaderConnectionState.Disconnecting:
                    currentReader = null;
                    currentReaderSerial = null;
                    status = "OFFLINE";
                    break;
            }

            // No packet goes when no serial was known, e.g. a reader that disconnects before its
            // version query succeeded.
            if (status != null && curSerial != null)
            {
                var data = new scanner_online_packet
                {
                    Serial = curSerial,
                    Secret = Xamarin.Essentials.Preferences.Get("secret", ""),
                    Status = status
                };
                // ui false, so a failed OFFLINE post stays silent.
                await SendData(data, false);
            }
        }

        /// <summary>
        /// Select reader and try to connect
        /// </summary>
        /// <param name="dev">scanner</param>
        /// <param name="ui">show dialogs in case of errors</param>
        /// <returns></returns>
        public async Task<bool> SetReader(object dev, bool ui = true)
        {
            // The cast throws InvalidCastException out of this method for any argument that is not
            // an INamedReader, before any connection is tried.
            await SendLog("Starting connection to " + ((INamedReader) dev).DisplayName);

            try
            {
                // A failed connect returns false; with ui false the message and then the full
                // exception text are both logged.
                await readerConnectionManager.ConnectAsync((INamedReader) dev);
            }
            catch (Exception e)
            {
                if (ui) {
                    await mainApp.MainPage.DisplayAlert("error", e.Message, "OK");
                } else
                {
                    await SendLog("Connect error: " +e.Message);
                    await SendLog("Connect error: " + e);
                }
                return false;
            }

            try
            {
                // If the manager is not connected after ConnectAsync returns, control falls
                // through to return false with no message.
                if (readerConnectionManager.IsConnected)
                {
                    var transport = readerConnectionManager.ConnectionTransport;
                    // The commander and its three responders are built only once and reused on
                    // later connections; only the transport is attached again, so the event
                    // handlers are not subscribed twice.
                    if (commander == null) // Initial conection, create commander
                    {
                        await SendLog("New commander");
                        commander = new AsciiCommander();
                        commander.AddSynchronousResponder();
                        inventory = new InventoryCommand();
                        inventory.TransponderReceived += Inventory_TransponderReceived;
                        barcode = new BarcodeCommand();
                        barcode.BarcodeReceived += Barcode_BarcodeReceived;
                        switchResponder = new SwitchAsynchronousResponder();
                        switchResponder.SwitchStateChanged += SwitchResponder_SwitchStateChanged;
                        commander.AddResponder(inventory.Responder);
                        commander.AddResponder(barcode.Responder);
                        commander.AddResponder(switchResponder);
                        await SendLog("New commander created");
                    }

                    try
                    {
                        // Attaches the commander to the manager's transport; a failure here
                        // returns false before any command is sent.
                        commander.Connect(transport);
                    }
                    catch (Exception e)
                    {
                        if (ui) {
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await mainApp.MainPage.DisplayAlert("error", e.Message, "OK");
                            });
                        }
                        else
                        {
                            await SendLog("Commander connect: " + e);
                        }

                        return false;
                    }
                    
                    // Send version request
                    var versionInformation = new VersionInformationCommand();
                    try
                    {
                        // The version query confirms the reader; only when it succeeds are the
                        // serial, currentReader and the saved name set, which also stops
                        // ConnectLastReader from retrying.
                        await commander.ExecuteCommandAsync(versionInformation, versionInformation.Responder);
                        if (versionInformation.Response.IsSuccessful)
                        {
                            currentReaderSerial = versionInformation.SerialNumber;
                            currentReader = readerConnectionManager.ConnectedReader;
                            last_scanner = currentReader.DisplayName;
                            // Saving the display name lets ConnectLastReader find this reader
                            // again after a restart.
                            Xamarin.Essentials.Preferences.Set("last_reader", last_scanner);
                            // form serial packet
                            var ser_packet = new scanner_online_packet
                            {
                                Serial = currentReaderSerial,
                                Secret = Xamarin.Essentials.Preferences.Get("secret", ""),
                                Status = "ONLINE"
                            };

                            // SendData uses its default ui true here, so a send exception opens a
                            // dialog even during a silent auto-connect.
                            await SendData(ser_packet);
                            if (ui) {
                                await MainThread.InvokeOnMainThreadAsync(async () =>
                                {
                                    await mainApp.MainPage.DisplayAlert("Success!", "Scanner connected\nSerial: " + currentReaderSerial,
                                        "OK");
                                });
                            }

                            return true;
                        }
                        else
                        {
                            // An unsuccessful version response leaves the transport connected but
                            // no reader recorded, and the method ends by returning false.
                            if (ui) {
                                await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                    await mainApp.MainPage.DisplayAlert("scanner error", "Couldn't get Serial Number", "OK");
                                });
                            } else
                        {
                            await SendLog("Failure version getting");
                        }
                            
                        }
                    }
                    catch (Exception e)
                    {
                        if (ui) {
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await mainApp.MainPage.DisplayAlert("serial error", e.Message, "OK");
                            });
                        }
                        else
                        {
                            await SendLog("Serial error: "+ e);
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the inner blocks, such as reading the transport.
                if (ui) {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await mainApp.MainPage.DisplayAlert("error", e.Message, "OK");
                    });
                } else
                {
                    await SendLog("error: " + e.Message);
                }
            }

            // Reached after any caught failure in the connected branch, or when the manager was
            // not connected.
            return false;
        }

        private void SwitchResponder_SwitchStateChanged(object sender, SwitchStateEventArgs e)
        {
            var state = e.State;
        }

        private void Barcode_BarcodeReceived(object sender, BarcodeEventArgs e)
        {
            var barcode = e.Barcode;
        }

        /// <summary>
        /// Runs once per tag from the inventory responder; each EPC is appended, and the tag with
        /// MoreAvailable false closes the batch, which is posted and then cleared.
        /// </summary>
        private async void Inventory_TransponderReceived(object sender, TransponderDataEventArgs e)
        {
            try
            {
                AddTransponder(e.Transponder);

                if (!e.MoreAvailable)
                {
                    // SendTransponders builds its array before its first await, so the copy is
                    // taken before ClearTransponders empties the list.
                    SendTransponders();
                    ClearTransponders();
                }
            }
            catch (Exception err)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    mainApp.MainPage.DisplayAlert("recv error", err.Message, "OK");
                });
            }
        }

        /// <summary>
        /// Send scanned transponders to server
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SendTransponders()
        {
            try
            {
                // Serial is whatever currentReaderSerial holds at send time, null if the serial
                // query never succeeded.
                var data = new transponders_packet
                {
                    Serial = currentReaderSerial,
                    Secret = Xamarin.Essentials.Preferences.Get("secret", ""),
                    Transponders = transponders.ToArray()
                };
                return await SendData(data);
            }
            catch (Exception e)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await mainApp.MainPage.DisplayAlert("Exception", e.Message, "OK");
                });
                return false;
            }
        }
        
        /// <summary>
        /// Send scanner status to server
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SendScanerStatus(string status)
        {
            try
            {
                // Same packet shape as the ONLINE and OFFLINE posts, tied to the current serial.
                var data = new scanner_online_packet
                {
                    Serial = currentReaderSerial,
                    Secret = Xamarin.Essentials.Preferences.Get("secret", ""),
                    Status = status
                };
                return await SendData(data);
            }
            catch (Exception e)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await mainApp.MainPage.DisplayAlert("Exception", e.Message, "OK");
                });
                return false;
            }
        }

        /// <summary>
        /// add transponder to UI
        /// </summary>
        /// <param name="e"></param>
        private void AddTransponder(TransponderData e)
        {
            // ScannedTags is assigned the shared list itself, which later additions and
            // ClearTransponders change.
            transponders.Add(e.Epc);
            if (mainApp.scan_page != null)
            {
                mainApp.scan_page._viewmodel.ScannedTags = transponders;
            }
        }

        private void ClearTransponders()
        {
            this.transponders.Clear();
            if (mainApp.scan_page != null)
            {
                // After a batch the view model is handed null, not an empty list.
                mainApp.scan_page._viewmodel.ScannedTags = null;
            }
        }

        // Packet with scanned transponders
        private struct transponders_packet
        {
            public string Serial { get; set; }
            public string Secret { get; set; }
            /// <summary>
            /// Holds the EPC strings of one inventory batch, taken from transponders.ToArray().
            /// </summary>
            public Array Transponders { get; set; }
        }

        // Packet with scanner status
        private struct scanner_online_packet
        {
            /// <summary>
            /// SendPing leaves Serial empty when no reader is connected.
            /// </summary>
            public string Serial { get; set; }
            public string Secret { get; set; }
            /// <summary>
            /// Holds "ONLINE" or "OFFLINE" as sent by this service.
            /// </summary>
            public string Status { get; set; }
        }

        // Packet with secret only
        private struct ping_packet
        {
            public string Secret { get; set; }
        }
    }
}
