/*
 * Declares the callback signature for handling received-data events.
 */
using System;
using System.Net.Sockets;

namespace MonoMobile.Dialogs.Remote.Discovery {
	public delegate void DataReceivedHandler (Object sender, DataReceivedEventArgs e);
}
