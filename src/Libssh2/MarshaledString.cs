/*
 * Encodes a string as NUL-terminated UTF-8 and pins the bytes, so native code can read them
 * through Pointer until Dispose or the finalizer frees the pin.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Privobex.Ssh.Libssh2
{
    internal sealed class MarshaledString : IDisposable
    {
        private GCHandle handle;
        private bool disposed;

        public MarshaledString(string s)
        {
            this.Value = s;
            // The extra zero byte is the terminator; for example, "héllo" encodes to 6 bytes, so
            // the array holds 7.
            byte[] bytes = new byte[new UTF8Encoding(false).GetByteCount(s) + 1];
            new UTF8Encoding(false).GetBytes(s, 0, s.Length, bytes, 0);

            this.handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            // Length excludes the terminator.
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
            get { return this.handle.AddrOfPinnedObject(); }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag stops a second call from freeing the handle twice.
            if (!this.disposed)
            {
                this.handle.Free();
                this.disposed = true;
            }
        }
    }
}
