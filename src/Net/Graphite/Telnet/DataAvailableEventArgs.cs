using System;

namespace Net.Graphite.Telnet {
    /// <summary>
    ///     Text received from the remote host, less the telnet commands.
    /// </summary>
    public class DataAvailableEventArgs : EventArgs {
        public DataAvailableEventArgs(string data) {
            Data = data;
        }

        public string Data { get; private set; }
    }
}// -- namespace
