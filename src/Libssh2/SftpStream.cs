/*
 * Exposes an open SFTP file handle as a .NET Stream by forwarding each read, write, seek, size
 * query and resize to libssh2 through the owning channel's session, passing the native call, a
 * cancellation token and the channel's SFTP pointer. The open flags given at construction decide
 * CanRead and CanWrite, while seeking is always reported as available. One private token source is
 * shared by every session call and is cancelled on dispose. Caller buffers are pinned for the
 * duration of each native call. Dispose removes the stream from the channel's stream list under a
 * lock, cancels the shared token, and then closes the handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
namespace Privobex.Ssh.Libssh2
{
	internal sealed class SftpStream : Stream
	{
		/// <summary>
		/// Every session call gets this token, alone or linked with the caller's token. Dispose
		/// cancels it just before closing the handle.
		/// </summary>
		private readonly CancellationTokenSource disposer = new CancellationTokenSource();
		private IntPtr handle;
		private Libssh2SftpChannel sftpChannel;
		private NativeMethods.SftpFxf fxf;
		/// <summary>
		/// Set once by Dispose. Every public member except the three Can properties checks it first
		/// and throws ObjectDisposedException.
		/// </summary>
		private bool disposed;
		public SftpStream(IntPtr handle, NativeMethods.SftpFxf fxf, Libssh2SftpChannel sftpChannel)
		{
			this.handle = handle;
			this.fxf = fxf;
			this.sftpChannel = sftpChannel;
		}
		public override bool CanRead
		{
			get
			{
				return (this.fxf & NativeMethods.SftpFxf.Read) != 0;
			}
		}
		public override bool CanWrite
		{
			get
			{
				return (this.fxf & NativeMethods.SftpFxf.Write) != 0;
			}
		}
		/// <summary>
		/// Reported regardless of fxf. Seeking only moves the handle's offset.
		/// </summary>
		public override bool CanSeek
		{
			get
			{
				return true;
			}
		}
		public override unsafe long Length
		{
			get
			{
				if (this.disposed)
				{
					throw new ObjectDisposedException("SftpStream");
				}
				// A zeroed struct is passed with setstat 0, so fstat_ex fills it in. The pointer
				// refers to this stack local and is only valid until the getter returns.
				NativeMethods.SFTP_ATTRIBUTES attributes = default(NativeMethods.SFTP_ATTRIBUTES);
				IntPtr attrsPtr = new IntPtr(&attributes);
				this.Session.Invoke(() => NativeMethods.libssh2_sftp_fstat_ex(this.handle, attrsPtr, 0), this.disposer.Token, this.Sftp);
				return attributes.filesize;
			}
		}
		public override long Position
		{
			get
			{
				if (this.disposed)
				{
					throw new ObjectDisposedException("SftpStream");
				}
				// Tell only reads the handle's offset and is called directly; seek also drops the
				// reads pending on the session, so it goes through Session.Invoke.
				return NativeMethods.libssh2_sftp_tell64(this.handle);
			}
			set
			{
				if (this.disposed)
				{
					throw new ObjectDisposedException("SftpStream");
				}
				// The lambda returns 0 only because Invoke needs a result; seek64 itself yields
				// none.
				this.Session.Invoke(() => { NativeMethods.libssh2_sftp_seek64(this.handle, value); return 0; }, this.disposer.Token, this.Sftp);
			}
		}
		private IntPtr Sftp
		{
			get
			{
				return this.sftpChannel.sftp;
			}
		}
		private Libssh2Session Session
		{
			get
			{
				return this.sftpChannel.session;
			}
		}
		/// <summary>
		/// There is nothing to flush, because Write and WriteAsync hand each buffer straight to the
		/// session.
		/// </summary>
		public override void Flush()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
		}
		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			CheckArguments(buffer, offset, count);
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
			int bytesRead;
			if (count == 0)
			{
				bytesRead = 0;
			}
			else
			{
				IntPtr result;
				// Linking the tokens lets either the caller's cancellation or disposing the stream
				// end the pending read.
				using (CancellationTokenSource combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.disposer.Token))
				{
					// Pinning keeps the array fixed while native code writes into it across the
					// await; finally releases it even if the read throws or is cancelled.
					GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
					try
					{
						// A single native read is made, so the result may be smaller than count,
						// and callers must loop for more.
						result = await this.Session.InvokeAsync(() => NativeMethods.libssh2_sftp_read(this.handle, IntPtr.Add(bufferHandle.AddrOfPinnedObject(), offset), new IntPtr(count)), combinedTokenSource.Token, this.Sftp).ConfigureAwait(false);
					}
					finally
					{
						bufferHandle.Free();
					}
				}
				bytesRead = result.ToInt32();
			}
			return bytesRead;
		}
		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			CheckArguments(buffer, offset, count);
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
			if (count == 0)
			{
				return;
			}
			using (CancellationTokenSource combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.disposer.Token))
			{
				GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
				try
				{
					int bytesWritten = 0;
					// One native write may accept less than the rest of the buffer. For example,
					// with count 100 and 60 taken, the next call starts at offset+60 with 40
					// bytes.
					while (bytesWritten < count)
					{
                        var written = await this.Session.InvokeAsync(() => NativeMethods.libssh2_sftp_write(this.handle, IntPtr.Add(bufferHandle.AddrOfPinnedObject(), offset + bytesWritten), new IntPtr(count - bytesWritten)), combinedTokenSource.Token, this.Sftp).ConfigureAwait(false);
						bytesWritten += written.ToInt32();
					}
				}
				finally
				{
					bufferHandle.Free();
				}
			}
		}
		public override int Read(byte[] buffer, int offset, int count)
		{
			CheckArguments(buffer, offset, count);
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
			int bytesRead;
			if (count == 0)
			{
				bytesRead = 0;
			}
			else
			{
				// The synchronous path pins in the same way but uses only the disposer token,
				// because it has no caller token.
				GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
				try
				{
					bytesRead = this.Session.Invoke(() => NativeMethods.libssh2_sftp_read(this.handle, IntPtr.Add(bufferHandle.AddrOfPinnedObject(), offset), new IntPtr(count)), this.disposer.Token, this.Sftp).ToInt32();
				}
				finally
				{
					bufferHandle.Free();
				}
			}
			return bytesRead;
		}
		public override unsafe int ReadByte()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
			byte value;
			IntPtr valuePtr = new IntPtr(&value);
			// Like Read, this call goes through Session.Invoke with the disposer token.
			int bytesRead = this.Session.Invoke(() => NativeMethods.libssh2_sftp_read(this.handle, valuePtr, new IntPtr(1)), this.disposer.Token, this.Sftp).ToInt32();
			int result;
			if (bytesRead == 1)
			{
				result = value;
			}
			else
			{
				// Invoke already waits out EAGAIN; the base implementation, which reads one byte
				// through Read, stays the fallback for it.
				if (bytesRead == Libssh2Session.LIBSSH2_ERROR_EAGAIN)
				{
					result = base.ReadByte();
				}
				else
				{
					result = -1;
				}
			}
			return result;
		}
		public override void Write(byte[] buffer, int offset, int count)
		{
			CheckArguments(buffer, offset, count);
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
			if (count == 0)
			{
				return;
			}
			GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try
			{
				int bytesWritten = 0;
				// Same partial-write loop as WriteAsync, with each result added to bytesWritten.
				while (bytesWritten < count)
				{
					bytesWritten += this.Session.Invoke(() => NativeMethods.libssh2_sftp_write(this.handle, IntPtr.Add(bufferHandle.AddrOfPinnedObject(), offset + bytesWritten), new IntPtr(count - bytesWritten)), this.disposer.Token, this.Sftp).ToInt32();
				}
			}
			finally
			{
				bufferHandle.Free();
			}
		}
		public override unsafe void WriteByte(byte value)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
			// Like Write, this call goes through Session.Invoke. Any result other than exactly one
			// byte falls back to the base implementation, which writes through Write.
			IntPtr valuePtr = new IntPtr(&value);
			if (this.Session.Invoke(() => NativeMethods.libssh2_sftp_write(this.handle, valuePtr, new IntPtr(1)), this.disposer.Token, this.Sftp) != new IntPtr(1))
			{
				base.WriteByte(value);
			}
		}
		public override long Seek(long offset, SeekOrigin origin)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
			switch (origin)
			{
			case SeekOrigin.Begin:
				this.Position = offset;
				break;
			// Reads the current offset through tell64 and then sets it through seek, e.g. 500 plus
			// -20 gives 480.
			case SeekOrigin.Current:
				this.Position += offset;
				break;
			case SeekOrigin.End:
				// Length is fetched by fstat on each call, so with size 1000 and offset -10 the
				// new position is 990.
				this.Position = this.Length + offset;
				break;
			default:
				throw new ArgumentOutOfRangeException("origin");
			}
			// Returns the offset read back from the handle rather than the computed value.
			return this.Position;
		}
		public override unsafe void SetLength(long value)
		{
			// Checked before the disposed flag, so a negative value throws
			// ArgumentOutOfRangeException even on a closed stream.
			if (value < 0L)
			{
				throw new ArgumentOutOfRangeException("value");
			}
			if (this.disposed)
			{
				throw new ObjectDisposedException("SftpStream");
			}
			// LIBSSH2_SFTP_ATTR_SIZE marks only filesize as present, so the server changes the
			// size and leaves the other attributes alone.
			NativeMethods.SFTP_ATTRIBUTES attributes = new NativeMethods.SFTP_ATTRIBUTES
			{
				flags = new CULong(NativeMethods.LIBSSH2_SFTP_ATTR_SIZE),
				filesize = value
			};
			IntPtr attrsPtr = new IntPtr(&attributes);
			// setstat 1 sends the attributes to the server instead of reading them.
			this.Session.Invoke(() => NativeMethods.libssh2_sftp_fstat_ex(this.handle, attrsPtr, 1), this.disposer.Token, this.Sftp);
		}
		protected override void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					// The channel's list is its own lock object, and the stream leaves it before
					// the handle closes.
					lock (this.sftpChannel.streams)
					{
						this.sftpChannel.streams.Remove(this);
					}
					this.disposer.Cancel();
					// CancellationToken.None is used because the disposer token was just cancelled
					// and must not stop the close itself.
					this.Session.Invoke(() => NativeMethods.libssh2_sftp_close_handle(this.handle), CancellationToken.None, this.Sftp);
				}
				// On the finalizer path (disposing false) the handle is neither closed nor removed
				// from the list; only the flag is set.
				this.disposed = true;
			}
			base.Dispose(disposing);
		}
		private static void CheckArguments(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
			{
				throw new ArgumentNullException("buffer");
			}
			// offset may equal buffer.Length only when count is 0.
			if (offset < 0 || offset > buffer.Length)
			{
				throw new ArgumentOutOfRangeException("buffer");
			}
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException("count");
			}
			// For a 10-byte buffer, offset 8 with count 3 reaches 11 and throws, while count 2
			// passes.
			if (offset + count > buffer.Length)
			{
				throw new ArgumentException("The size of offset + count exceeds the buffer length.");
			}
		}
	}
}
