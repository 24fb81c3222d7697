/*
 * Receives C12 packets over TCP, each a fixed-size header followed by M vertices and N triangles,
 * using a reader that alternates between the GetHeader and GetData states. TryReceive asks the
 * socket for the bytes still missing, and ProcessReceive counts down CurrentDataSize. When that
 * count reaches zero, CastData either parses the header and sizes the payload, or turns the
 * payload into a C12. The finished packet replaces the one held under _locker, where Dequeue reads
 * it, and OnC12Recieved is raised with its header. Disconnects reset the reader and reconnect
 * after a second unless DisconnectAndStop was called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using Telbedor.Common;
using TcpExchange.Core;
using Talmerel.Maintance;
using Talmerel.Tools;
using TypeLib.Talmerel.Items;
using Point = System.Windows.Point;
using Talmerel.Xor.Common;
using XView.MVVM;
using Matrix4x4 = TypeLib.Talmerel.Items.Matrix4x4;

namespace XView
{
    class C12Client : TcpExClient
    {
        public delegate void OnC12RecieveCallback(C12RecievedEventArgs args);
        public static event OnC12RecieveCallback OnC12Recieved;
        /// <summary>
        /// Tells which part of a packet the next bytes belong to: the fixed-size header, or the
        /// vertex and triangle payload that the header announces.
        /// </summary>
        private enum C12RecieveState
        {
            GetHeader,
            GetData
        }

        const int MaxDataSize = 2040109465;
        private object _locker;
        private Queue<C12> _c12Queue;
        /// <summary>
        /// Holds the most recently completed packet and is null until the first one arrives; it is
        /// written on the receive path and read by Dequeue, both under _locker.
        /// </summary>
        private C12? _c12 = null;
        private C12Header _c12Header;
        private byte[] _bufferC12 = new byte[0];
        private int _readed = 0;
        private bool _readingC12 = false;
        private bool _stop = false;
        private C12RecieveState State = C12RecieveState.GetHeader;

        public C12Client(IPAddress address, int port) : base(address, port)
        {
            _c12Queue = new Queue<C12>();
            _locker = new object();
        }

        /// <summary>
        /// Returns the latest packet without clearing it, so repeated calls return the same one
        /// until a newer packet replaces it.
        /// </summary>
        public C12? Dequeue()
        {
            lock (_locker)
                return _c12;
        }

        public void DisconnectAndStop()
        {
            _stop = true;
            DisconnectAsync();
            while (IsConnected)
                Thread.Yield();
        }

        protected override void OnConnected()
        {
            Singleton<ViewModel>.Instance.IsConnectedC12 = true;
        }

        protected override void OnDisconnected()
        {
            // Resetting here makes the reconnected socket start with a fresh header instead of
            // continuing a half-read packet.
            State = C12RecieveState.GetHeader;
            CurrentDataSize = 0;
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
        int recievedDataSize;
        protected override void TryReceive()
        {
            // Prevents a second receive from starting while one is outstanding; ProcessReceive
            // clears this flag.
            if (_receiving)
                return;

            if (!IsConnected)
                return;

            bool shouldContinue = true;

            while (shouldContinue)
            {
                shouldContinue = false;

                try
                {
                    _receiving = true;
                    RequestedDataSize = 0;
                    // A new header read begins only when no bytes are outstanding; after a partial
                    // header CurrentDataSize is nonzero, so only the remaining bytes are
                    // requested.
                    if (State == C12RecieveState.GetHeader && CurrentDataSize == 0)
                    {
                        CurrentDataSize = DEFS.Size_C12Header;
                        ExpectedDataSize = DEFS.Size_C12Header;
                    }
                    if (ExpectedDataSize == 0)
                    {
                        State = C12RecieveState.GetHeader;
                        CurrentDataSize = 0;
                        continue;
                    }
                    // DataOffset counts the bytes of the current part that have already arrived,
                    // so the next read lands right after them; if a part needs 40 bytes and 15
                    // have come, CurrentDataSize is 25 and the read asks for 25 bytes at offset
                    // 15.
                    DataOffset = ExpectedDataSize - CurrentDataSize;

                    _receiveEventArg.SetBuffer(_receiveBuffer.Data, DataOffset, CurrentDataSize);

                    // A false return means the read finished synchronously, so it is processed
                    // here and the loop asks for more; otherwise the completion arrives later and
                    // this loop ends.
                    if (!Socket.ReceiveAsync(_receiveEventArg))
                        shouldContinue = ProcessReceive(_receiveEventArg);
                }
                catch (ObjectDisposedException)
                {

                }
            }
        }

        int DataOffset;
        int ExpectedDataSize;
        int CurrentDataSize;
        int RequestedDataSize;

        protected override bool ProcessReceive(SocketAsyncEventArgs e)
        {
            if (!IsConnected)
                return false;

            int size = e.BytesTransferred;
            recievedDataSize = size;

            if (size > 0)
            {
                // A part is complete only when this read delivers exactly the bytes still missing;
                // a short read just lowers the count, and the next read asks for the rest.
                if (size == CurrentDataSize)
                {
                    CurrentDataSize = 0;
                    CastData();
                    DataOffset = 0;
                }
                else
                    CurrentDataSize -= size;
            }
            _receiving = false;

            // A successful read of zero bytes means the peer closed the connection, so the client
            // disconnects rather than continuing.
            if (e.SocketError == SocketError.Success)
            {
                if (size > 0)
                {
                    return true;
                }
                else
                    DisconnectAsync();
            }
            else
            {
                SendError(e.SocketError);
                DisconnectAsync();
            }

            return false;
        }

        private void CastData()
        {
            if (State == C12RecieveState.GetHeader)
            {
                // The header always sits at the start of the buffer because its read began at
                // offset 0.
                _c12Header = _receiveBuffer.Data.ToStruct<C12Header>(DEFS.Size_C12Header, 0);
                // A header announcing no vertices or no triangles is treated as an empty reply:
                // the state stays GetHeader, and because CurrentDataSize is already zero the next
                // read starts a new header.
                if (_c12Header.M == 0 || _c12Header.N == 0)
                {
                    Singleton<WpfLog>.Instance.Info("Empty C12 packet recieved");
                    Singleton<ViewModel>.Instance.C11WaitAnswer = false;
                    return;
                }

                // The sum is computed in long so that large counts cannot overflow int before the
                // range check; for example, M = 3 and N = 2 ask for three vertex sizes plus two
                // triangle sizes of payload.
                long expectedSize = (long)_c12Header.M * (int)TalmerelManager.Size_Vector3d + (long)_c12Header.N * DEFS.Size_Triangle;
                if (expectedSize <= 0 || expectedSize > MaxDataSize)
                {
                    TalmerelManager.Log?.Exception($"XView: C12 header with invalid size recieved. Vertices = {_c12Header.M}, triangles = {_c12Header.N}");
                    Singleton<ViewModel>.Instance.C11WaitAnswer = false;
                    ExpectedDataSize = 0;
                    CurrentDataSize = 0;
                    DisconnectAsync();
                    return;
                }

                ExpectedDataSize = (int)expectedSize;
                CurrentDataSize = ExpectedDataSize;
                // Grows the receive buffer so the whole payload fits starting at offset 0.
                _receiveBuffer.Reserve(ExpectedDataSize);

                TalmerelManager.Log.Information($"XView: C12 header recieved. Expect vertices = {_c12Header.M}, triangles = {_c12Header.N}. Data expected size = {CurrentDataSize + DEFS.Size_C12Header}");
                State = C12RecieveState.GetData;
            }
            else
            {
                // Only the payload bytes are copied, because the receive buffer may be larger than
                // ExpectedDataSize; CreateC12 then checks its reads against this exact length.
                _bufferC12 = new byte[ExpectedDataSize];
                Array.Copy(_receiveBuffer.Data, _bufferC12, ExpectedDataSize);
                C12Recieved();
                // The reader resets only after C12Recieved returns, so event handlers run on the
                // receive path before the next header is requested.
                State = C12RecieveState.GetHeader;
                ExpectedDataSize = 0;
                CurrentDataSize = 0;
            }
        }

        private void C12Recieved()
        {
            _readingC12 = false;
            var c12 = CreateC12();
            _readed = 0;
            lock (_locker)
                _c12 = c12;
            // The event carries only the header; handlers get the vertices and triangles through
            // Dequeue.
            OnC12Recieved?.Invoke(new C12RecievedEventArgs(c12.Header));
        }

        public int Count() => _c12Queue.Count;

        private C12 CreateC12()
        {
            C12 bin = new C12();
            bin.Header = _c12Header;

            Int32 offset = 0;
            int len = (int)bin.Header.M * (int)TalmerelManager.Size_Vector3d;

            // The strict comparison still accepts valid packets, because triangle bytes always
            // follow the vertices; a payload too short for a part gives an empty array for that
            // part instead of a partial read.
            if (bin.Header.M > 0 && offset + len < _bufferC12.Length)
            {
                bin.V = new Vector3d[bin.Header.M];
                _bufferC12.ToArray(bin.V, offset, len);
                offset += len;
            }
            else
                bin.V = new Vector3d[0];

            len = (int)bin.Header.N * DEFS.Size_Triangle;
            if (bin.Header.N > 0 && offset + len <= _bufferC12.Length)
            {
                bin.T = new Triangle[bin.Header.N];
                _bufferC12.ToArray(bin.T, offset, len);
                offset += len;
            }
            else
                bin.T = new Triangle[0];

            return bin;
        }
    }
}
