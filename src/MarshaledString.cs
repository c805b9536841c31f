/*
 * Encodes a string as a pinned, NUL-terminated UTF-8 byte buffer that native code can read through
 * Pointer, with Length giving the byte count without the terminator. The buffer stays pinned until
 * Dispose or the finalizer frees the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Privobex.Ssh
{
    internal sealed class MarshaledString : IDisposable
    {
        private GCHandle handle;
        private bool disposed;

        public MarshaledString(string s)
        {
            this.Value = s;
            // The extra byte stays zero and serves as the terminator. For example, "é" encodes to
            // 2 bytes, so the array holds 3 and Length is 2.
            byte[] bytes = new byte[new UTF8Encoding(false).GetByteCount(s) + 1];
            new UTF8Encoding(false).GetBytes(s, 0, s.Length, bytes, 0);
            this.handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            this.Length = (uint)(bytes.Length - 1);
        }
        ~MarshaledString()
        {
            this.Dispose(false);
        }

        public string Value { get; }
        public uint Length { get; }

        public IntPtr Pointer
        {
            get
            {
                return this.handle.AddrOfPinnedObject();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing)
        {
            // Stops the handle from being freed twice when Dispose is called again or the
            // finalizer runs.
            if (this.disposed)
                return;
            this.handle.Free();
            this.disposed = true;
        }
    }
}
