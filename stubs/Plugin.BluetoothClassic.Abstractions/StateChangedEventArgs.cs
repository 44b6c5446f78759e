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
        public StateChangedEventArgs(ConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }

        public ConnectionState ConnectionState { get; }
    }
}
