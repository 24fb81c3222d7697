// Stand-in for Talmerel.Xor.Common: the XOR server's data contracts (C11 request, C12 answer) and its settings.
using System;
using System.Net;
using System.Runtime.InteropServices;
using TypeLib.GraphEn.Items.Main;
using TypeLib.Talmerel.Items;

namespace Talmerel.Xor.Common
{
    // The antenna: its angles and the wavelength Lymda, in metres.
    [StructLayout(LayoutKind.Sequential)]
    public struct DNA
    {
        public double Alfa;
        public double Betta;
        public double Lymda;
    }

    // Request: observer Vect_Sost, target point (X_cu, Y_cu, Z_cu), angles in radians, antenna, terrain detail.
    [StructLayout(LayoutKind.Sequential)]
    public struct C11
    {
        public Vector3d Vect_Sost;
        public double X_cu;
        public double Y_cu;
        public double Z_cu;
        public double phi_tp;
        public double lamda_tp;
        public double phi_to;
        public double lamda_to;
        public DNA DNA;
        public uint lDetailTer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Observer
    {
        public Vector3d EcefST;
        public Vector3d EcefTp;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double OffsetLatitude;
        public double OffsetLongitude;
        public double OffsetAltitude;

        public override string ToString() =>
            $"Observer: {EcefST.ToString("F3")}\nTarget: {EcefTp.ToString("F3")}\n" +
            $"Latitude: {Latitude}\nLongitude: {Longitude}\nAltitude: {Altitude}\n" +
            $"OffsetLatitude: {OffsetLatitude}\nOffsetLongitude: {OffsetLongitude}\nOffsetAltitude: {OffsetAltitude}";
    }

    // Answer header: M vertices and N triangles follow it.
    [StructLayout(LayoutKind.Sequential)]
    public struct C12Header
    {
        public uint M;
        public uint N;
        public Observer Obs;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Triangle
    {
        public uint n1;
        public uint n2;
        public uint n3;
        public uint Fabric;
        public double nx;
        public double ny;
        public double nz;
        public double RCS_Re;
        public double RCS_Im;
        public uint Mater;
        public uint BitMask;
    }

    public struct C12
    {
        public C12Header Header;
        public Vector3d[] V;
        public Triangle[] T;
    }

    [Flags]
    public enum XorTriangleType : uint
    {
        Visible = 1,
        Visible72 = 2,
        Disable = 4,
        ScatDiffuse = 8,
        ScatSpecular = 16,
        ZoneFar = 32,
        Dynamic = 64
    }

    public enum XorVisibilityType : uint
    {
        None = 0,
        Visible = XorTriangleType.Visible,
        Visible72 = XorTriangleType.Visible72
    }

    public enum XorScatterType : uint
    {
        None = 0,
        Diffuse = XorTriangleType.ScatDiffuse,
        Specular = XorTriangleType.ScatSpecular
    }

    // The XOR server's address and port, read from the XOR module's settings.
    public class ConfigData
    {
        public ConfigData(IGXor xor)
        {
            if (xor != null && IPAddress.TryParse(xor.Address, out var address))
                Address = address.GetAddressBytes();
            Port = xor?.Port ?? 0;
        }

        public byte[] Address { get; }
        public int Port { get; }

        public bool IsReady() => Address != null && Port > 0 && Port < 65536;
    }
}
