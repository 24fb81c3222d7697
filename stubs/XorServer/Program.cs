// Plain stand-in for the XOR radar server: listens on 127.0.0.1 at the port given (default 5000), reads C11
// requests from any connection and answers each, to every connection, with a C12: a square of two triangles about
// the target point, seen from the observer, each triangle's return from its area and the wavelength.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Talmerel.Tools;
using Talmerel.Xor.Common;
using TypeLib.Talmerel.Items;
using TypeLib.Talmerel.Maintance;

namespace XorServer
{
    public static class Program
    {
        private const double HalfSide = 50;

        private static readonly List<NetworkStream> Clients = new List<NetworkStream>();
        private static readonly EllipsoidConverter Converter = new EllipsoidConverter();

        public static async Task Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 5000);
            listener.Start();
            Console.WriteLine($"XOR stand-in server on {listener.LocalEndpoint}");
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client.GetStream()));
            }
        }

        private static async Task Serve(NetworkStream stream)
        {
            lock (Clients)
                Clients.Add(stream);
            var request = new byte[Marshal.SizeOf<C11>()];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(request);
                    byte[] answer = Answer(request.ToStruct<C11>(request.Length, 0));
                    lock (Clients)
                        foreach (var client in Clients)
                            try { client.Write(answer); } catch (IOException) { }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
            {
            }
            lock (Clients)
                Clients.Remove(stream);
        }

        private static byte[] Answer(C11 c11)
        {
            var target = new Vector3d { X = c11.X_cu, Y = c11.Y_cu, Z = c11.Z_cu };
            double up = Math.Sqrt(target.X * target.X + target.Y * target.Y + target.Z * target.Z);
            var n = new Vector3d { X = target.X / up, Y = target.Y / up, Z = target.Z / up };
            // Two axes across the vertical n, the square's sides.
            var u = Math.Abs(n.Z) < 0.9 ? Unit(-n.Y, n.X, 0) : Unit(0, -n.Z, n.Y);
            var w = Unit(n.Y * u.Z - n.Z * u.Y, n.Z * u.X - n.X * u.Z, n.X * u.Y - n.Y * u.X);
            var v = new Vector3d[4];
            for (int i = 0; i < 4; i++)
            {
                double a = i == 0 || i == 3 ? -HalfSide : HalfSide, b = i < 2 ? -HalfSide : HalfSide;
                v[i].SetVector(target.X + a * u.X + b * w.X, target.Y + a * u.Y + b * w.Y, target.Z + a * u.Z + b * w.Z);
            }
            // Each triangle returns as a flat plate: RCS = 4π·area²/λ², so the amplitude is area/λ.
            double area = 2 * HalfSide * HalfSide;
            var t = new Triangle { Fabric = 1, nx = n.X, ny = n.Y, nz = n.Z, RCS_Re = area / c11.DNA.Lymda, BitMask = 1 };
            var t1 = t; t1.n1 = 0; t1.n2 = 1; t1.n3 = 2;
            var t2 = t; t2.n1 = 0; t2.n2 = 2; t2.n3 = 3;

            var obs = new Observer { EcefST = c11.Vect_Sost, EcefTp = target };
            Converter.ECEF2LLA(obs.EcefST.X, obs.EcefST.Y, obs.EcefST.Z, ref obs.Latitude, ref obs.Longitude, ref obs.Altitude);
            Converter.ECEF2LLA(target.X, target.Y, target.Z, ref obs.OffsetLatitude, ref obs.OffsetLongitude, ref obs.OffsetAltitude);

            var data = new MemoryStream();
            data.Write(new C12Header { M = 4, N = 2, Obs = obs }.ToByteArray());
            foreach (var vertex in v)
                data.Write(vertex.ToByteArray());
            data.Write(t1.ToByteArray());
            data.Write(t2.ToByteArray());
            return data.ToArray();
        }

        private static Vector3d Unit(double x, double y, double z)
        {
            double len = Math.Sqrt(x * x + y * y + z * z);
            return new Vector3d { X = x / len, Y = y / len, Z = z / len };
        }
    }
}
