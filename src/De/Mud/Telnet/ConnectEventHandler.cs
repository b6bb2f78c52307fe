using System;

namespace De.Mud.Telnet {
    /// <summary>
    ///     Delegate called when a connection is established with the remote
    ///     host.
    /// </summary>
    public delegate void ConnectEventHandler(object sender, EventArgs e);
}// -- namespace
