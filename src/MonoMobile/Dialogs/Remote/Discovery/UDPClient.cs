/*
 * Wraps UdpClient for discovery. Start binds to LocalPort on every local address and keeps one
 * asynchronous receive pending, raising DataReceived with each datagram and its sender. SendTo
 * needs a started socket and reports a failure as false. Stop, Dispose and the finalizer all close
 * the socket, and the receive callback checks _stopped so it quits once the socket is closed.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MonoMobile.Dialogs.Remote.Discovery
{
    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs() { }
        public DataReceivedEventArgs(byte[] data, EndPoint remoteEndPoint)
        {
            Data = data;
            // The cast throws for an EndPoint that isn't an IPEndPoint; the receive callback
            // always passes the IPEndPoint filled in by EndReceive.
            RemoteEndPoint = (IPEndPoint) remoteEndPoint;
        }
        public IPEndPoint RemoteEndPoint { get; set; }
        public byte[] Data { get; set; }
    }

    public class UsidClient : IDisposable
    {
        private UdpClient _udpClient;
        private IPEndPoint _receiveEndPoint;
        private bool _stopped = false;

        public event DataReceivedHandler DataReceived;
        public static IPAddress BroadcastAddress
        {
            get { return new IPAddress(0xffffffff); }
        }

        public int LocalPort { get; set; }
        public bool EnableBroadcast { get; set; }


    

        public UsidClient() { }
        ~UsidClient()
        {
            Dispose();
        }

        public bool Start()
        {
            // A second Start while the client is running returns false and leaves the current
            // socket alone.
            if (_udpClient != null)
            {
                return false;
            }


            _stopped = false;
            _receiveEndPoint = new IPEndPoint(IPAddress.Any, LocalPort);
            _udpClient = new UdpClient(_receiveEndPoint);
            _udpClient.EnableBroadcast = EnableBroadcast;

            var udpState = new UdpState() { EndPoint = _receiveEndPoint, UdpClient = _udpClient };
            _udpClient.BeginReceive(requestCallback, udpState);

            return true;
        }

        public bool Stop()
        {
            if (_udpClient == null)
            {
                return false;
            }

            // The flag is set before Close, so a receive callback that runs after the close
            // returns early.
            _stopped = true;
            _udpClient.Close();
            _udpClient = null;

            return true;
        }

        private void requestCallback(IAsyncResult ar)
        {
            if (_stopped) return;

            var state = (UdpState) ar.AsyncState;
            var client = state.UdpClient;
            var endPoint = state.EndPoint;

            try
            {
                // EndReceive overwrites endPoint with the sender's address and port.
                byte[] receiveBytes = client.EndReceive(ar, ref endPoint);
                // The next receive is posted before DataReceived runs, so a new receive is already
                // pending while handlers execute on the thread that completed this one.
                var udpState = new UdpState() { EndPoint = _receiveEndPoint, UdpClient = client };
                client.BeginReceive(requestCallback, udpState);

                if (DataReceived != null)
                {
                    DataReceived(this, new DataReceivedEventArgs(receiveBytes, endPoint));
                }
            }
            catch (SocketException e)
            {
                // OperationAborted means the socket closed, and is swallowed. Any other socket
                // error is rethrown.
                if (e.ErrorCode != (int)SocketError.OperationAborted)
                {
                    throw;
                }
            }
            catch (ObjectDisposedException)
            {
                // The socket was closed by Stop, even when a later Start has reset the flag above.
            }
        }

        public bool SendTo(string address, int port, byte[] data)
        {
            // IPAddress.Parse sits outside the try below, so malformed text throws FormatException
            // instead of returning false.
            return SendTo(IPAddress.Parse(address), port, data);
        }

        public bool SendTo(IPAddress address, int port, byte[] data)
        {
            var endPoint = new IPEndPoint(address, port);
            return SendTo(endPoint, data);
        }

        public bool SendTo(IPEndPoint endPoint, byte[] data)
        {
            if (_udpClient == null)
            {
                return false;
            }

            try
            {
                _udpClient.Send(data, data.Length, endPoint);
            }
            catch (Exception)
            {
                // Any exception from Send is reported as false.
                return false;
            }

            return true;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Carries the socket through AsyncState, so the callback uses the socket that started the
        /// receive even after Stop has set _udpClient to null.
        /// </summary>
        class UdpState
        {
            public UdpState()
            {

            }

            public IPEndPoint EndPoint { get; set; }
            public UdpClient UdpClient { get; set; }
        }

    }
}
