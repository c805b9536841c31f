using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Ssh.Libssh2
{
    /// <summary>
    /// A session over the native libssh2 library, in non-blocking mode. Native calls on one
    /// session are serialized; a call that would block is made again once the socket is ready.
    /// </summary>
    internal sealed class Libssh2Session : SshSession
    {
        internal const int LIBSSH2_ERROR_EAGAIN = -37;
        private const int LIBSSH2_ERROR_SFTP_PROTOCOL = -31;

        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly Lazy<Libssh2SftpChannel> sftp;
        private readonly Socket socket;
        private IntPtr session;
        private bool disposed;

        private Libssh2Session()
        {
            // The first native call loads libssh2, so a missing library throws before the socket
            // exists.
            this.session = NativeMethods.libssh2_session_init_ex(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            NativeMethods.libssh2_session_set_blocking(this.session, 0);
            this.socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            this.sftp = new Lazy<Libssh2SftpChannel>(this.OpenSftpChannel);
        }

        public override SftpChannel Sftp
        {
            get
            {
                if (this.disposed)
                    throw new ObjectDisposedException("Libssh2Session");

                return this.sftp.Value;
            }
        }

        internal static new async Task<SshSession> ConnectAsync(SshHostAddress host, SshCredentials credentials, CancellationToken cancellationToken)
        {
            var session = new Libssh2Session();

            try
            {
                await session.socket.ConnectAsync(host.HostName, host.Port, cancellationToken).ConfigureAwait(false);
                await session.InvokeAsync(() => NativeMethods.libssh2_session_handshake(session.session, session.socket.Handle), cancellationToken, IntPtr.Zero).ConfigureAwait(false);

                if (host.HostKeyHash != null && !session.GetHostKeyHash(host.HostKeyHash.Length).SequenceEqual(host.HostKeyHash))
                {
                    session.Close(NativeMethods.DisconnectReason.HostKeyNotVerifiable);
                    throw new AuthenticationException("The host key of " + host.ToString() + " does not match the expected hash.");
                }

                await credentials.ValidateAsync(session, cancellationToken).ConfigureAwait(false);
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        internal async Task ValidateCredentialsAsync(SshPasswordCredentials credentials, CancellationToken cancellationToken)
        {
            using (var userName = new MarshaledString(credentials.UserName))
            {
                var password = GetBytes(credentials.Password);
                var passwordHandle = GCHandle.Alloc(password, GCHandleType.Pinned);
                try
                {
                    await this.InvokeAsync(
                        () => NativeMethods.libssh2_userauth_password_ex(this.session, userName.Pointer, userName.Length, passwordHandle.AddrOfPinnedObject(), (uint)password.Length - 1, IntPtr.Zero),
                        cancellationToken,
                        IntPtr.Zero
                    ).ConfigureAwait(false);
                }
                finally
                {
                    Array.Clear(password, 0, password.Length);
                    passwordHandle.Free();
                }
            }
        }

        internal async Task ValidateCredentialsAsync(SshPrivateKeyCredentials credentials, CancellationToken cancellationToken)
        {
            using (var userName = new MarshaledString(credentials.UserName))
            {
                // libssh2 derives the public key from the private one. Without a passphrase the
                // pinned handle holds null and passes a null pointer.
                var passphrase = credentials.Passphrase != null ? GetBytes(credentials.Passphrase) : null;
                var passphraseHandle = GCHandle.Alloc(passphrase, GCHandleType.Pinned);
                var keyHandle = GCHandle.Alloc(credentials.PrivateKey, GCHandleType.Pinned);
                try
                {
                    await this.InvokeAsync(
                        () => NativeMethods.libssh2_userauth_publickey_frommemory(
                            this.session,
                            userName.Pointer,
                            new IntPtr(userName.Length),
                            IntPtr.Zero,
                            IntPtr.Zero,
                            keyHandle.AddrOfPinnedObject(),
                            new IntPtr(credentials.PrivateKey.Length),
                            passphraseHandle.AddrOfPinnedObject()
                        ),
                        cancellationToken,
                        IntPtr.Zero
                    ).ConfigureAwait(false);
                }
                finally
                {
                    if (passphrase != null)
                        Array.Clear(passphrase, 0, passphrase.Length);
                    passphraseHandle.Free();
                    keyHandle.Free();
                }
            }
        }

        public override async Task<int> ExecuteCommandAsync(
            string command,
            IReadOnlyDictionary<string, string> environmentVariables,
            Action<string> outputDataReceived,
            Action<string> errorDataReceived,
            CancellationToken cancellationToken)
        {
            var channel = await this.InvokeHandleAsync(
                () => NativeMethods.libssh2_channel_open_ex(this.session, "session", 7, NativeMethods.CHANNEL_WINDOW_DEFAULT, NativeMethods.CHANNEL_PACKET_DEFAULT, IntPtr.Zero, 0),
                cancellationToken,
                IntPtr.Zero
            ).ConfigureAwait(false);

            try
            {
                if (environmentVariables != null)
                {
                    foreach (var variable in environmentVariables)
                    {
                        using (var name = new MarshaledString(variable.Key))
                        using (var value = new MarshaledString(variable.Value))
                        {
                            await this.InvokeAsync(() => NativeMethods.libssh2_channel_setenv_ex(channel, name.Pointer, name.Length, value.Pointer, value.Length), cancellationToken, IntPtr.Zero).ConfigureAwait(false);
                        }
                    }
                }

                using (var nativeCommand = new MarshaledString(command))
                {
                    await this.InvokeAsync(() => NativeMethods.libssh2_channel_process_startup(channel, "exec", 4, nativeCommand.Pointer, nativeCommand.Length), cancellationToken, IntPtr.Zero).ConfigureAwait(false);
                }

                var decoders = new[] { new LineDecoder(outputDataReceived, Encoding.UTF8), new LineDecoder(errorDataReceived, Encoding.UTF8) };
                var buffer = new byte[NativeMethods.CHANNEL_PACKET_DEFAULT];
                var bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    // One call reads whichever stream (0 output, 1 error) has data, so neither
                    // waits behind the other. It reports EAGAIN only while both are empty and the
                    // channel has not reached its end, and 0 at the end.
                    var streamId = 0;
                    Func<int> read = () =>
                    {
                        for (streamId = 0; streamId < decoders.Length; streamId++)
                        {
                            var count = NativeMethods.libssh2_channel_read_ex(channel, streamId, bufferHandle.AddrOfPinnedObject(), new IntPtr(buffer.Length));
                            if (count > 0 || (count < 0 && count != LIBSSH2_ERROR_EAGAIN))
                                return count;
                        }
                        return NativeMethods.libssh2_channel_eof(channel) != 0 ? 0 : LIBSSH2_ERROR_EAGAIN;
                    };

                    int byteCount;
                    while ((byteCount = await this.InvokeAsync(read, cancellationToken, IntPtr.Zero).ConfigureAwait(false)) > 0)
                        decoders[streamId].Write(buffer, 0, byteCount);
                }
                finally
                {
                    bufferHandle.Free();
                }

                foreach (var decoder in decoders)
                    decoder.Flush();

                // OpenSSH may send the exit status after the end of the channel's data, but always
                // before it closes the channel.
                await this.InvokeAsync(() => NativeMethods.libssh2_channel_wait_closed(channel), cancellationToken, IntPtr.Zero).ConfigureAwait(false);
                return await this.InvokeAsync(() => NativeMethods.libssh2_channel_get_exit_status(channel), cancellationToken, IntPtr.Zero).ConfigureAwait(false);
            }
            finally
            {
                // OpenSSH closes the channel only once the command has ended. After cancellation
                // the close is sent without waiting for that; freeing the session ends the wait.
                await this.InvokeAsync(() => NativeMethods.libssh2_channel_free(channel), cancellationToken, IntPtr.Zero).ConfigureAwait(false);
            }
        }

        internal int Invoke(Func<int> call, CancellationToken cancellationToken, IntPtr sftp)
        {
            return this.CallAsync(call, GetError, cancellationToken, sftp, true).GetAwaiter().GetResult();
        }

        internal IntPtr Invoke(Func<IntPtr> call, CancellationToken cancellationToken, IntPtr sftp)
        {
            return this.CallAsync(call, GetError, cancellationToken, sftp, true).GetAwaiter().GetResult();
        }

        internal Task<int> InvokeAsync(Func<int> call, CancellationToken cancellationToken, IntPtr sftp)
        {
            return this.CallAsync(call, GetError, cancellationToken, sftp, false);
        }

        internal Task<IntPtr> InvokeAsync(Func<IntPtr> call, CancellationToken cancellationToken, IntPtr sftp)
        {
            return this.CallAsync(call, GetError, cancellationToken, sftp, false);
        }

        /// <summary>
        /// For calls that return a pointer: IntPtr.Zero is a failure, whose code the session
        /// keeps.
        /// </summary>
        internal Task<IntPtr> InvokeHandleAsync(Func<IntPtr> call, CancellationToken cancellationToken, IntPtr sftp)
        {
            return this.CallAsync(call, this.GetHandleError, cancellationToken, sftp, false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.Close(NativeMethods.DisconnectReason.ByApplication);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Makes the call until it no longer reports EAGAIN. Each attempt holds the gate; the wait
        /// for the socket does not, and only that wait ends on cancellation, so a cancelled token
        /// still allows one attempt. With synchronous set nothing is awaited that has not
        /// completed, so a caller may block on the result.
        /// </summary>
        private async Task<T> CallAsync<T>(Func<T> call, Func<T, int> getError, CancellationToken cancellationToken, IntPtr sftp, bool synchronous)
        {
            while (true)
            {
                T result;
                int error;
                int directions;

                if (synchronous)
                    this.gate.Wait();
                else
                    await this.gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (this.session == IntPtr.Zero)
                        throw new ObjectDisposedException("Libssh2Session");

                    result = call();
                    error = getError(result);
                    if (error < 0 && error != LIBSSH2_ERROR_EAGAIN)
                        throw this.GetException(error, sftp);

                    directions = NativeMethods.libssh2_session_block_directions(this.session);
                }
                finally
                {
                    this.gate.Release();
                }

                if (error != LIBSSH2_ERROR_EAGAIN)
                    return result;

                if (synchronous)
                    this.WaitForSocket(directions, cancellationToken);
                else
                    await Task.Run(() => this.WaitForSocket(directions, cancellationToken)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Waits up to 100 ms for the socket to be ready in the direction libssh2 is blocked on.
        /// The call is made again either way, because data another call has already taken from the
        /// socket would never make it ready.
        /// </summary>
        private void WaitForSocket(int directions, CancellationToken cancellationToken)
        {
            var mode = (directions & NativeMethods.SESSION_BLOCK_OUTBOUND) != 0 ? SelectMode.SelectWrite : SelectMode.SelectRead;

            this.socket.Poll(100000, mode);
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// For calls that return an int or a ssize_t: a negative result is the error code.
        /// </summary>
        private static int GetError(int result)
        {
            return Math.Min(result, 0);
        }

        private static int GetError(IntPtr result)
        {
            return (int)Math.Min(result.ToInt64(), 0);
        }

        private int GetHandleError(IntPtr result)
        {
            return result == IntPtr.Zero ? NativeMethods.libssh2_session_last_errno(this.session) : 0;
        }

        private Exception GetException(int error, IntPtr sftp)
        {
            NativeMethods.libssh2_session_last_error(this.session, out var message, out var length, 0);
            var text = Marshal.PtrToStringUTF8(message, length);

            if (error == LIBSSH2_ERROR_SFTP_PROTOCOL && sftp != IntPtr.Zero)
                return new SftpException(text, (int)NativeMethods.libssh2_sftp_last_error(sftp));
            else
                return new IOException(text + " (libssh2 error " + error.ToString() + ")");
        }

        private byte[] GetHostKeyHash(int length)
        {
            var hash = new byte[length];
            var type = length == 16 ? NativeMethods.HostKeyHash.MD5 : NativeMethods.HostKeyHash.SHA1;

            Marshal.Copy(NativeMethods.libssh2_hostkey_hash(this.session, type), hash, 0, length);
            return hash;
        }

        private Libssh2SftpChannel OpenSftpChannel()
        {
            var sftp = this.CallAsync(() => NativeMethods.libssh2_sftp_init(this.session), this.GetHandleError, CancellationToken.None, IntPtr.Zero, true).GetAwaiter().GetResult();

            return new Libssh2SftpChannel(sftp, this);
        }

        /// <summary>
        /// Closes the SFTP channel with its streams, says goodbye to the server with the reason
        /// given, and frees the session and the socket. A second call does nothing.
        /// </summary>
        private void Close(NativeMethods.DisconnectReason reason)
        {
            if (this.disposed)
                return;
            this.disposed = true;

            try
            {
                if (this.sftp.IsValueCreated)
                    this.sftp.Value.Dispose();

                this.Invoke(() => NativeMethods.libssh2_session_disconnect_ex(this.session, reason, IntPtr.Zero, IntPtr.Zero), CancellationToken.None, IntPtr.Zero);
            }
            catch
            {
                // A connection that is already broken is still freed below.
            }
            finally
            {
                this.Invoke(() => NativeMethods.libssh2_session_free(this.session), CancellationToken.None, IntPtr.Zero);
                this.session = IntPtr.Zero;
                this.socket.Dispose();
            }
        }

        /// <summary>
        /// The SecureString is copied to an unmanaged BSTR and encoded straight to UTF-8, as the
        /// credentials do, with a zero byte after it for native code. The caller clears the bytes
        /// after use.
        /// </summary>
        private static unsafe byte[] GetBytes(SecureString value)
        {
            var bstr = Marshal.SecureStringToBSTR(value);
            try
            {
                var length = Encoding.UTF8.GetByteCount((char*)bstr.ToPointer(), value.Length);
                var bytes = new byte[length + 1];

                fixed (byte* pointer = bytes)
                    Encoding.UTF8.GetBytes((char*)bstr.ToPointer(), value.Length, pointer, length);

                return bytes;
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
            }
        }
    }
}
