// Stand-in for TcpExchange.Core.TcpExClient (TcpExchange library): a TCP client on SocketAsyncEventArgs.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TcpExchange.Core
{
    public class TcpExBuffer
    {
        public byte[] Data { get; private set; } = new byte[8192];

        public void Reserve(int capacity)
        {
            if (capacity <= Data.Length)
                return;
            var data = new byte[capacity];
            Array.Copy(Data, data, Data.Length);
            Data = data;
        }
    }

    public class TcpExClient : IDisposable
    {
        private readonly IPEndPoint _endpoint;
        private int _connected;

        protected bool _receiving;
        protected SocketAsyncEventArgs _receiveEventArg;
        protected TcpExBuffer _receiveBuffer = new TcpExBuffer();

        public Guid Id { get; } = Guid.NewGuid();
        public Socket Socket { get; private set; }
        public bool IsConnected => Volatile.Read(ref _connected) == 1;

        public TcpExClient(IPAddress address, int port)
        {
            _endpoint = new IPEndPoint(address, port);
        }

        public bool ConnectAsync()
        {
            if (IsConnected)
                return false;
            Socket = new Socket(_endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            var e = new SocketAsyncEventArgs { RemoteEndPoint = _endpoint };
            e.Completed += OnAsyncCompleted;
            // Handled off the caller's thread, which may be the window's: a failed connect's handler may wait.
            if (!Socket.ConnectAsync(e))
                ThreadPool.QueueUserWorkItem(_ => ProcessConnect(e));
            return true;
        }

        public bool DisconnectAsync()
        {
            if (Interlocked.Exchange(ref _connected, 0) == 0)
                return false;
            try { Socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
            Socket.Close();
            _receiving = false;
            OnDisconnected();
            return true;
        }

        public bool SendAsync(byte[] buffer)
        {
            if (!IsConnected)
                return false;
            var e = new SocketAsyncEventArgs();
            e.SetBuffer(buffer, 0, buffer.Length);
            e.Completed += OnAsyncCompleted;
            try
            {
                if (!Socket.SendAsync(e))
                    ProcessSend(e);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            DisconnectAsync();
            _receiveEventArg?.Dispose();
            Socket?.Dispose();
        }

        protected virtual void OnConnected() { }
        protected virtual void OnDisconnected() { }
        protected virtual void OnError(SocketError error) { }

        protected void SendError(SocketError error) => OnError(error);

        protected virtual void TryReceive()
        {
            if (_receiving || !IsConnected)
                return;
            bool process = true;
            while (process)
            {
                process = false;
                try
                {
                    _receiving = true;
                    _receiveEventArg.SetBuffer(_receiveBuffer.Data, 0, _receiveBuffer.Data.Length);
                    if (!Socket.ReceiveAsync(_receiveEventArg))
                        process = ProcessReceive(_receiveEventArg);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        protected virtual bool ProcessReceive(SocketAsyncEventArgs e)
        {
            if (!IsConnected)
                return false;
            _receiving = false;
            if (e.SocketError == SocketError.Success && e.BytesTransferred > 0)
                return true;
            if (e.SocketError != SocketError.Success)
                SendError(e.SocketError);
            DisconnectAsync();
            return false;
        }

        private void ProcessConnect(SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                SendError(e.SocketError);
                OnDisconnected();
                return;
            }
            _receiveEventArg = new SocketAsyncEventArgs();
            _receiveEventArg.Completed += OnAsyncCompleted;
            _receiving = false;
            Volatile.Write(ref _connected, 1);
            OnConnected();
            TryReceive();
        }

        private void ProcessSend(SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
                return;
            SendError(e.SocketError);
            DisconnectAsync();
        }

        private void OnAsyncCompleted(object sender, SocketAsyncEventArgs e)
        {
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Connect:
                    ProcessConnect(e);
                    break;
                case SocketAsyncOperation.Receive:
                    if (e == _receiveEventArg && ProcessReceive(e))
                        TryReceive();
                    break;
                case SocketAsyncOperation.Send:
                    ProcessSend(e);
                    break;
            }
        }
    }
}
