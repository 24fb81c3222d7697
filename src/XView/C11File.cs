/*
 * Bundles one C11 record with its file name and a flag telling whether C21 data is loaded.
 */
using Talmerel.Xor.Common;

namespace XView
{
    public class C11File
    {
        public string FileName { get; set; }
        public bool IsC21Loaded { get; set; }
        public C11 Data { get; set; }

        public C11File()
        {
        }
    }
}
