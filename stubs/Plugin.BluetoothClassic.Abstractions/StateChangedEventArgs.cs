// Stand-in for Plugin.BluetoothClassic.Abstractions: the state change of a Bluetooth connection.
using System;

namespace Plugin.BluetoothClassic.Abstractions
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    public class StateChangedEventArgs : EventArgs
    {
        public ConnectionState ConnectionState { get; set; }
    }
}
