/*
 * Runs the C11 request and C12 answer exchange against a loopback TCP server owned by the test.
 * The fixture starts the listener, configures GlobalVariables through a GraphEngine that points at
 * the listener's port, initializes the C12Render singleton, connects it and accepts two
 * connections. Each test sends a C11 through C12Render, reads it on the server side and writes
 * back a C12 header and body. It then parses the WpfLog text for the logged RCS and average and
 * compares them with its own computation. Two tests drive a bare C12Client against their own
 * listeners to check reconnection and the handling of an oversized header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Talmerel.Tools;
using Talmerel.Xor.Common;
using TypeLib.EnumTypes;
using TypeLib.Talmerel.Items;
using TypeLib.Talmerel.Maintance;
using XView.MVVM;
using Xunit;

namespace XView.Tests
{
    // The test's own XOR server on loopback, with C12Render joined to it as the program joins it.
    public sealed class XorServerFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public XorServerFixture()
        {
            _listener.Start();
            var engine = new GraphEngine("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port);
            Variables = new GlobalVariables(engine.Handle);
            Variables.BindEngineCallback(Variables.OnPreLoad, CallbackType.PreLoad);
            engine.Fire(CallbackType.PreLoad);
            C12Render.Instance.Initialize(Variables);
            C12Render.Instance.ConnectToServer(Variables.Configuration.Address, Variables.Configuration.Port);
            // The constructor blocks until two connections are accepted. SendC11 reads from
            // whichever connection is readable, and Reply writes to both.
            Peers = new List<Socket> { Accept(_listener), Accept(_listener) };
        }

        public GlobalVariables Variables { get; }
        public List<Socket> Peers { get; }

        /// <summary>
        /// The accept is cancelled after 5000 ms, and .Result then throws, so a connection that
        /// never comes fails the test.
        /// </summary>
        public static Socket Accept(TcpListener listener) =>
            listener.AcceptSocketAsync(new CancellationTokenSource(5000).Token).AsTask().Result;

        public void Dispose()
        {
            Peers.ForEach(p => p.Close());
            _listener.Stop();
        }
    }

    [CollectionDefinition("XView")]
    public class XViewCollection : ICollectionFixture<XorServerFixture>
    {
    }

    [Collection("XView")]
    public class XorExchangeTests
    {
        /// <summary>
        /// Lymda goes into the request's DNA and is also the wavelength in ExpectedRcs, where the
        /// phase is 2π·r/Lymda.
        /// </summary>
        private const double Lymda = 0.03;
        private readonly XorServerFixture _server;

        public XorExchangeTests(XorServerFixture server) => _server = server;

        private static C11 Request(double x) => new C11
        {
            Vect_Sost = new Vector3d { X = x, Y = 4000, Z = 0 },
            X_cu = 6378137, DNA = new DNA { Lymda = Lymda }, lDetailTer = 3
        };

        private static (C12Header, Vector3d[], Triangle[]) Answer(C11 c11, double re, double im)
        {
            // The station sits at the C11 state vector and the target point at X = X_cu. For x =
            // 6381137 the range is √(3000² + 4000²) = 5000.
            var obs = new Observer { EcefST = c11.Vect_Sost, EcefTp = new Vector3d { X = c11.X_cu } };
            // The four vertices form a 10 × 10 square in the plane X = X_cu. It is split into two
            // triangles along the diagonal 0–2, and the second triangle swaps the Re and Im
            // returns.
            var v = new[] { (-5, -5), (5, -5), (5, 5), (-5, 5) }
                .Select(p => new Vector3d { X = c11.X_cu, Y = p.Item1, Z = p.Item2 }).ToArray();
            var t = new[]
            {
                new Triangle { n1 = 0, n2 = 1, n3 = 2, Fabric = 1, nx = 1, RCS_Re = re, RCS_Im = im, BitMask = 1 },
                new Triangle { n1 = 0, n2 = 2, n3 = 3, Fabric = 2, nx = 1, RCS_Re = im, RCS_Im = re, BitMask = 1 }
            };
            // M and N match the array lengths, 4 vertices and 2 triangles.
            return (new C12Header { M = 4, N = 2, Obs = obs }, v, t);
        }

        // ЭПР as the test reckons it: the returns, phased by the path to each triangle's centre, summed.
        private static double ExpectedRcs((C12Header h, Vector3d[] v, Triangle[] t) a)
        {
            var (h, v, t) = a;
            double re = 0, im = 0;
            foreach (var tr in t)
            {
                var c = new Vector3d
                {
                    X = (v[tr.n1].X + v[tr.n2].X + v[tr.n3].X) / 3,
                    Y = (v[tr.n1].Y + v[tr.n2].Y + v[tr.n3].Y) / 3,
                    Z = (v[tr.n1].Z + v[tr.n2].Z + v[tr.n3].Z) / 3
                };
                // r is the distance from the station to the triangle's centroid, and k is the
                // phase for that path.
                double r = Vector3d.Distance(h.Obs.EcefST, c), k = 2 * Math.PI / Lymda * r;
                // These two lines multiply the complex return by e^{ik} and divide by r².
                re += (tr.RCS_Re * Math.Cos(k) - tr.RCS_Im * Math.Sin(k)) / (r * r);
                im += (tr.RCS_Im * Math.Cos(k) + tr.RCS_Re * Math.Sin(k)) / (r * r);
            }
            double range = Vector3d.Distance(h.Obs.EcefST, h.Obs.EcefTp);
            // 4π·range⁴·|sum|². With range 5000, range⁴ = 6.25e14.
            return 4 * Math.PI * Math.Pow(range, 4) * (re * re + im * im);
        }

        private static byte[] Bytes((C12Header h, Vector3d[] v, Triangle[] t) a) =>
            a.v.SelectMany(x => x.ToByteArray()).Concat(a.t.SelectMany(x => x.ToByteArray())).ToArray();

        // SetC11 as the window does; returns what the server received.
        private byte[] SendC11(C11 c11)
        {
            // SetC11 is retried until it returns true, for up to 5 s.
            Assert.True(SpinWait.SpinUntil(() => C12Render.Instance.SetC11(c11), 5000));
            var readable = new List<Socket>(_server.Peers);
            // Select trims the list to the sockets that become readable within 5 s (the timeout is
            // in microseconds). If none does, the list is empty and readable[0] fails the test.
            Socket.Select(readable, null, null, 5_000_000);
            var got = new byte[DEFS.Size_C11];
            // Receive can return fewer bytes than asked, so the loop runs until exactly
            // DEFS.Size_C11 bytes are read.
            for (int n = 0; n < got.Length;)
                n += readable[0].Receive(got, n, got.Length - n, SocketFlags.None);
            return got;
        }

        // The server answers every connection; the parts go out with pauses between them.
        private string Reply(string marker, params byte[][] parts)
        {
            // The log length is recorded before sending, so the marker search and the returned
            // text cover only this reply.
            int from = WpfLog.Instance.Message.Length;
            foreach (var part in parts)
            {
                _server.Peers.ForEach(p => p.Send(part));
                // The pause between parts makes the client see them as separate reads and
                // reassemble them.
                Thread.Sleep(30);
            }
            // Both the marker and the cleared C11WaitAnswer are required before the log is read.
            Assert.True(SpinWait.SpinUntil(() => WpfLog.Instance.Message.IndexOf(marker, from, StringComparison.Ordinal) >= 0
                && !ViewModel.Instance.C11WaitAnswer, 5000));
            return WpfLog.Instance.Message.Substring(from);
        }

        private static double Logged(string log, string pattern) =>
            double.Parse(Regex.Match(log, pattern + @" (\S+)\. ").Groups[1].Value, CultureInfo.CurrentCulture);

        // The logged ЭПР in m², checked against the test's own.
        private static double LoggedRcs(string log, (C12Header, Vector3d[], Triangle[]) answer)
        {
            double rcs = Logged(log, "ЭПР в м2:"), expected = ExpectedRcs(answer);
            // The tolerance is relative, 1e-9 of the expected value.
            Assert.Equal(expected, rcs, 1e-9 * expected);
            return rcs;
        }

        private (double rcs, double average) Exchange(double x, double re, double im)
        {
            var c11 = Request(x);
            SendC11(c11);
            var answer = Answer(c11, re, im);
            string log = Reply("C12 Readed", answer.Item1.ToByteArray(), Bytes(answer));
            return (LoggedRcs(log, answer), Logged(log, "Average RCS from all C12:"));
        }

        [Fact]
        public void SentC11ReachesServer_AndItsAnswerIsLoggedWithItsRcs()
        {
            var c11 = Request(6381137);
            // The server must receive exactly the bytes of the C11.
            Assert.Equal(c11.ToByteArray(), SendC11(c11));
            Assert.True(ViewModel.Instance.C11WaitAnswer);

            var answer = Answer(c11, 2.0, 0.5);
            LoggedRcs(Reply("C12 Readed", answer.Item1.ToByteArray(), Bytes(answer)), answer);
            Assert.False(ViewModel.Instance.C11WaitAnswer);
        }

        [Fact]
        public void AnswerInPieces_HeaderToo_GivesTheSameRcs()
        {
            var c11 = Request(6381137);
            SendC11(c11);
            var answer = Answer(c11, 1.5, -0.3);
            byte[] data = Bytes(answer);
            byte[] header = answer.Item1.ToByteArray();
            // The header is split after byte 20 and the body into 50-byte chunks, the last one
            // shorter, so both must be reassembled across reads.
            var parts = new List<byte[]> { header[..20], header[20..] };
            for (int i = 0; i < data.Length; i += 50)
                parts.Add(data.Skip(i).Take(50).ToArray());
            LoggedRcs(Reply("C12 Readed", parts.ToArray()), answer);
        }

        // A C12 whose header counts more triangles than it holds.
        [Fact]
        public void C12WithFewerTrianglesThanItsHeader_GivesTheRcsOfThoseItHolds()
        {
            Exchange(6381137, 2.0, 0.5);
            var answer = Answer(Request(6381137), 1.5, -0.3);
            int from = WpfLog.Instance.Message.Length;
            // The header claims N = 3 but T holds 2 triangles. The expected RCS is computed from
            // the two that are present.
            C12Render.Instance.SetC12(new C12 { Header = answer.Item1 with { N = 3 }, V = answer.Item2, T = answer.Item3 });
            LoggedRcs(WpfLog.Instance.Message.Substring(from), answer);
        }

        [Fact]
        public void EmptyAnswerInPieces_IsLoggedAndEndsTheWait_AndTheNextIsReadWhole()
        {
            SendC11(Request(6381137));
            Assert.True(ViewModel.Instance.C11WaitAnswer);
            // The empty header has N = 0 and no body. It also arrives in two parts.
            byte[] header = new C12Header { M = 4, N = 0 }.ToByteArray();
            Reply("Empty C12 packet recieved", header[..20], header[20..]);
            // A full exchange after the split empty header must still parse, so no leftover bytes
            // of the empty header may remain.
            Exchange(6381137, 2.0, 0.5);
        }

        [Fact]
        public void AverageIsTheMeanOfAnswers_UntilReset()
        {
            // The fixture is shared, so earlier tests have already added answers. The average is
            // reset before the first answer is counted.
            C12Render.Instance.ResetCalculationVariables();
            var first = Exchange(6381137, 2.0, 0.5);
            Assert.Equal(first.rcs, first.average, 1e-9 * first.rcs);
            // For x = 6380137 the range is √(2000² + 4000²) ≈ 4472, which gives a different RCS
            // from the first answer.
            var second = Exchange(6380137, 0.7, 0.1);
            Assert.Equal((first.rcs + second.rcs) / 2, second.average, 1e-9 * first.rcs);

            // After a reset the average starts again from the next answer alone.
            C12Render.Instance.ResetCalculationVariables();
            var third = Exchange(6381137, 0.7, 0.1);
            Assert.Equal(third.rcs, third.average, 1e-9 * third.rcs);
        }

        [Fact]
        public void WithWriteC12_TheThreeFilesHoldTheAnswer()
        {
            string dir = Directory.CreateTempSubdirectory("xview").FullName, cwd = Environment.CurrentDirectory;
            // The three files are written to the current directory, so it is switched to a fresh
            // temporary one. It is restored in finally, along with WriteC12, even if the exchange
            // fails.
            Environment.CurrentDirectory = dir;
            ViewModel.Instance.WriteC12 = true;
            try
            {
                var c11 = Request(6381137);
                SendC11(c11);
                var answer = Answer(c11, 2.0, 0.5);
                Reply("Data from C12 written in C12.txt.", answer.Item1.ToByteArray(), Bytes(answer));
            }
            finally
            {
                ViewModel.Instance.WriteC12 = false;
                Environment.CurrentDirectory = cwd;
            }
            // The file names begin with a Cyrillic С.
            string vertices = File.ReadAllText(Path.Combine(dir, "С12_XView_Vertices.txt"));
            string triangles = File.ReadAllText(Path.Combine(dir, "С12_XView_Triangles.txt"));
            string readable = File.ReadAllText(Path.Combine(dir, "С12.txt"));
            // Vertex #3 is (X_cu, -5, 5). The values are interpolated, so they are formatted in
            // the current culture, as the file is.
            Assert.Contains($"#3: {6378137.0}, {-5.0}, {5.0}", vertices);
            // Triangle #1 is the second one, with vertices 0, 2 and 3, Fabric 2, and its swapped
            // pair 0.5 and 2.0.
            Assert.Contains($"#1: 0|2|3|2|1|0|0|{0.5}|{2.0}|0|1", triangles);
            Assert.Contains("==== Triangles information ====", readable);
            // One "Fabric" entry is expected for each of the two triangles.
            Assert.Equal(2, Regex.Matches(readable, "Fabric").Count);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ConnectionDroppedMidAnswer_NextConnectionsAnswerIsReadWhole()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A separate listener keeps this reconnection away from the fixture's connections.
            var client = new C12Client(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            client.ConnectAsync();
            var answer = Answer(Request(6381137), 2.0, 0.5);
            byte[] header = answer.Item1.ToByteArray(), data = Bytes(answer);
            // The first connection sends the header and only the first 100 bytes of the body, then
            // closes.
            using (var peer = XorServerFixture.Accept(listener))
            {
                peer.Send(header);
                peer.Send(data[..100]);
                Thread.Sleep(100);
            }
            using (var peer = XorServerFixture.Accept(listener))
            {
                // On the second connection a full answer must parse from the start, with nothing
                // carried over from the broken one.
                peer.Send(header);
                peer.Send(data);
                Assert.True(SpinWait.SpinUntil(() => client.Dequeue() != null, 5000));
                Assert.Equal(answer.Item2, client.Dequeue().Value.V);
                Assert.Equal(answer.Item3, client.Dequeue().Value.T);
            }
            client.DisconnectAndStop();
            listener.Stop();
        }

        [Fact]
        public void HeaderPastMaxDataSize_DropsTheConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new C12Client(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            client.ConnectAsync();
            using (var peer = XorServerFixture.Accept(listener))
            {
                // The header claims uint.MaxValue vertices, and the client must close the
                // connection in response.
                peer.Send(new C12Header { M = uint.MaxValue, N = 1 }.ToByteArray());
                peer.ReceiveTimeout = 5000;
                // Receive returns 0 when the client closes the connection. The timeout makes a
                // connection that stays open throw instead of hanging.
                Assert.Equal(0, peer.Receive(new byte[1]));
            }
            client.DisconnectAndStop();
            listener.Stop();
        }
    }
}
