// Stand-in for TypeLib (Talmerel type library): the enums, helpers, attributes, module settings and items XView uses.
using System;
using System.Runtime.InteropServices;

namespace TypeLib
{
    public static class Constants
    {
        public const double RAD_DEG = 180.0 / Math.PI;
    }
}

namespace TypeLib.EnumTypes
{
    public enum GraphEnTypes { XView }

    public enum CallbackType { PreLoad, E_Load, E_Loaded, E_Terminate, ChannelPreDraw, ChannelPostDraw, Terminate }

    public enum Priority { Below_Normal }
}

namespace TypeLib.EnumTypes.Talmerel
{
    public enum TalmerelModuleTypes
    {
        GraphEn, TcpExchange, LutTelbedor, C12, C195, GPS, AGIS, Proection, XOR, AuData, Terminator, Scene
    }

    public enum ChannelMask
    {
        E_LIGHTING, E_OBJECTS, E_PLANET, E_OCEANIZE, E_VEGETATION, E_ELLIPSOID, E_TRANSLATOR, E_GEOSPLINE, E_SPLINE,
        E_GEORASTER, LAYERS_DISABLE
    }
}

namespace TypeLib.Helper
{
    public static class PtrHelper
    {
        // The engine hands out its objects as GCHandle pointers.
        public static T GetInterfaceFromPtr<T>(IntPtr ptr) where T : class =>
            ptr == IntPtr.Zero ? null : GCHandle.FromIntPtr(ptr).Target as T;

        public static void SaveStructToPtr<T>(IntPtr ptr, T[] items) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            for (int i = 0; i < items.Length; i++)
                Marshal.StructureToPtr(items[i], ptr + i * size, false);
        }
    }
}

namespace TypeLib.GraphEn.Items.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public class ElementNameAttribute : Attribute
    {
        public ElementNameAttribute(string name) => Name = name;

        public string Name { get; }
    }
}

namespace TypeLib.GraphEn.Items.Main
{
    // The XOR module's settings: where the XOR server listens.
    public interface IGXor
    {
        string Address { get; }
        int Port { get; }
    }
}

namespace TypeLib.Talmerel.Items
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3d
    {
        public double X, Y, Z;

        public void SetVector(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static double Distance(Vector3d a, Vector3d b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

        public string ToString(string format) => $"{X.ToString(format)}, {Y.ToString(format)}, {Z.ToString(format)}";
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector4d
    {
        public double X, Y, Z, W;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix4x4
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public double[] M;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CameraInfo
    {
        public double Unit;
    }
}
