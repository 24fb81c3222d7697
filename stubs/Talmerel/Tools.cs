// Stand-in for Talmerel.Tools: struct <-> byte conversions in marshalled layout.
using System;
using System.Runtime.InteropServices;

namespace Talmerel.Tools
{
    public static class ByteExtensions
    {
        public static T ToStruct<T>(this byte[] data, int size, int offset)
        {
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, offset, ptr, size);
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static void ToArray<T>(this byte[] data, T[] target, int offset, int byteLength)
        {
            int size = Marshal.SizeOf<T>();
            for (int i = 0; i < target.Length && (i + 1) * size <= byteLength; i++)
                target[i] = data.ToStruct<T>(size, offset + i * size);
        }

        public static byte[] ToByteArray<T>(this T value)
        {
            int size = Marshal.SizeOf<T>();
            var data = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, data, 0, size);
                return data;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
