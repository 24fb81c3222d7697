/*
 * Keeps a TCP connection open for the C11 channel. On connect it sets IsConnectedC11 on the shared
 * view model. After any disconnect it waits one second and reconnects, unless DisconnectAndStop
 * has set the stop flag. Socket errors are only logged.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Telbedor.Common;
using TcpExchange.Core;
using Talmerel.Tools;
using Talmerel.Maintance;
using Talmerel.Xor.Common;
using XView.MVVM;

namespace XView
{
    class C11Client : TcpExClient
    {
        public delegate void OnC12RecieveCallback(C12RecievedEventArgs args);
        public static event OnC12RecieveCallback OnC12Recieved;

        const int MaxDataSize = 2040109465;

        private object _locker;
        private bool _stop = false;

        public C11Client(IPAddress address, int port) : base(address, port)
        {
            _locker = new object();
            _stop = false;
        }
        
        /// <summary>
        /// The stop flag is set before disconnecting so that OnDisconnected logs instead of
        /// reconnecting; the loop then blocks the caller, yielding its time slice, until
        /// IsConnected turns false.
        /// </summary>
        public void DisconnectAndStop()
        {
            _stop = true;
            DisconnectAsync();
            while (IsConnected)
                Thread.Yield();
        }

        protected override void OnConnected()
        {
            Singleton<ViewModel>.Instance.IsConnectedC11 = true;
        }

        protected override void OnDisconnected()
        {
            // The one-second pause runs on the thread that delivers the disconnect, and it delays
            // the reconnect attempt by that long.
            Thread.Sleep(1000);
            if (!_stop)
                ConnectAsync();
            else
                TalmerelManager.Log?.Information($"(XView TCP client ({Id}) disconnected from server");
        }

        protected override void OnError(SocketError error)
        {
            TalmerelManager.Log?.Exception($"Socket error {error}");
        }
    }
}
