/*
 * Carries the header of a received C12 packet to handlers of the C12-received events.
 */
using System;
using Talmerel.Xor.Common;

namespace XView{
    public class C12RecievedEventArgs : EventArgs
    {
        private C12Header _c12Header;
        public C12RecievedEventArgs(C12Header header)
        {
            _c12Header = header;
        }

        public C12Header C12Header { get { return _c12Header; } }
    }
}
