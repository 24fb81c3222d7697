/*
 * Keeps shared constants: one fixed C11 index and the unmanaged sizes of three structures,
 * computed once through Marshal.SizeOf.
 */
using System.Runtime.InteropServices;
using Talmerel.Xor.Common;

namespace XView
{
    public static class DEFS
    {
        public const uint C11_INDEX_TELBEDOR = 999;
        
        public static readonly int Size_Triangle   = Marshal.SizeOf(default(Triangle));
        public static readonly int Size_C12Header  = Marshal.SizeOf(default(C12Header));
        public static readonly int Size_C11        = Marshal.SizeOf(default(C11));
    }
}
