/*
 * Exposes a remote SFTP subsystem as stream-based file and directory operations by wrapping
 * libssh2's native SFTP calls. Each operation checks that the channel is not disposed, validates
 * its path, copies strings into native memory with MarshaledString, and runs the native call
 * through the owning session with the channel's cancellation token and the native handle.
 * Attribute data moves between managed code and libssh2 through pinned byte buffers, which are
 * read or written as SFTP_ATTRIBUTES structures. Opened streams are kept in a shared list so that
 * disposing the channel can close them before the native SFTP session is shut down.
 */
namespace Privobex.Ssh.Libssh2
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// SFTP channel whose operations all run against a single native SFTP handle and the session
    /// that created it.
    /// </summary>
    internal sealed class Libssh2SftpChannel : SftpChannel
    {
        /// <summary>
        /// Native libssh2 SFTP handle, passed both to the native functions and as the last argument
        /// of every session call.
        /// </summary>
        internal IntPtr sftp;
        /// <summary>
        /// Session that runs every native call on this channel's behalf.
        /// </summary>
        internal Libssh2Session session;

        /// <summary>
        /// Set only at the end of Dispose(bool); the public operations check it first and throw
        /// ObjectDisposedException once it is true.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Its token is handed to every session call, and Dispose cancels it before releasing it.
        /// </summary>
        private CancellationTokenSource disposer = new CancellationTokenSource();
        /// <summary>
        /// Streams opened by OpenAsync; it also serves as its own lock object when streams are
        /// added and when Dispose takes them.
        /// </summary>
        internal List<SftpStream> streams = new List<SftpStream>();

        internal Libssh2SftpChannel(IntPtr sftp, Libssh2Session session)
        {
            this.sftp = sftp;
            this.session = session;
        }

        /// <summary>
        /// Finalizer path: skips disposing the streams and the token source and only shuts down the
        /// native SFTP handle.
        /// </summary>
        ~Libssh2SftpChannel()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Opens a remote file and wraps the native handle in an SftpStream that is registered for
        /// disposal with the channel. An invalid FileMode is rejected by Convert before anything is
        /// marshaled.
        /// </summary>
        public async override Task<Stream> OpenAsync(string fileName, FileAccess fileAccess, FileMode fileMode, PosixFileMode permissions)
        {
            if (this.disposed)
                throw new ObjectDisposedException("Libssh2SftpChannel");
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName");

            // For example, FileAccess.ReadWrite with FileMode.Create gives Read | Write | Create |
            // Truncate.
            var flags = Convert(fileAccess, fileMode);

            using (var nativeFileName = new MarshaledString(fileName))
            {
                // The final 0 makes libssh2 open a file rather than a directory, and the
                // permission bits are passed as the mode argument.
                var stream = new SftpStream(
                    await this.session.InvokeHandleAsync(() => NativeMethods.libssh2_sftp_open_ex(this.sftp, nativeFileName.Pointer, nativeFileName.Length, flags, permissions.OctalValue, 0), this.disposer.Token, this.sftp).ConfigureAwait(false),
                    flags,
                    this
                );
                // The stream is registered only after the native open succeeds, so a failed open
                // leaves nothing in the list.
                lock (this.streams)
                    this.streams.Add(stream);

                return stream;
            }
        }
        /// <summary>
        /// Opens the directory, reads entries until readdir returns zero or less, and closes the
        /// handle in a finally block. The "." and ".." entries are dropped, and each remaining name
        /// is joined to directoryName by CombinePath.
        /// </summary>
        public async override Task<IList<SftpFileInfo>> ListDirectoryAsync(string directoryName)
        {
            if (this.disposed)
                throw new ObjectDisposedException("Libssh2SftpChannel");
            if (String.IsNullOrEmpty(directoryName))
                throw new ArgumentNullException("directoryName");

            var entries = new List<SftpFileInfo>();

            using (var nativeDirectoryName = new MarshaledString(directoryName))
            {
                IntPtr directoryHandle;
                try
                {
                    // The final 1 opens the path as a directory. Error code 2 is turned into
                    // DirectoryNotFoundException.
                    directoryHandle = await this.session.InvokeHandleAsync(
                        () => NativeMethods.libssh2_sftp_open_ex(this.sftp, nativeDirectoryName.Pointer, nativeDirectoryName.Length, NativeMethods.SftpFxf.Read, 0, 1),
                        this.disposer.Token,
                        this.sftp
                    ).ConfigureAwait(false);
                }
                catch (SftpException ex) when (ex.SftpErrorCode == 2)
                {
                    throw new DirectoryNotFoundException(ex.Message, ex);
                }

                try
                {
                    // A name that needs more than 1024 bytes does not fit in this buffer, and the
                    // same limit applies to the long listing entry.
                    var buffer = new byte[1024];
                    var longentry = new byte[1024];
                    var attrs = new byte[Marshal.SizeOf(typeof(NativeMethods.SFTP_ATTRIBUTES))];

                    // The loop ends only through the break below or an exception, and the finally
                    // blocks release every pinned handle in both cases.
                    while (true)
                    {
                        // The buffers are pinned again on each pass and freed afterwards, so they
                        // are pinned only while a native call or a struct read needs them.
                        var attrsHandle = GCHandle.Alloc(attrs, GCHandleType.Pinned);
                        try
                        {
                            int length;
                            var bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                            try
                            {
                                var longentryHandle = GCHandle.Alloc(longentry, GCHandleType.Pinned);
                                try
                                {
                                    length = await this.session.InvokeAsync(
                                        () => NativeMethods.libssh2_sftp_readdir_ex(
                                            directoryHandle,
                                            bufferHandle.AddrOfPinnedObject(),
                                            new IntPtr(buffer.Length),
                                            longentryHandle.AddrOfPinnedObject(),
                                            new IntPtr(longentry.Length),
                                            attrsHandle.AddrOfPinnedObject()
                                        ),
                                        this.disposer.Token,
                                        this.sftp
                                    ).ConfigureAwait(false);
                                    // A result of zero ends the listing, and negative results also
                                    // end the loop here without adding an entry.
                                    if (length <= 0)
                                        break;
                                }
                                finally
                                {
                                    longentryHandle.Free();
                                }
                            }
                            finally
                            {
                                bufferHandle.Free();
                            }

                            // Only the first length bytes hold the name, because the buffer is
                            // reused and is not cleared between entries.
                            var name = Encoding.UTF8.GetString(buffer, 0, length);
                            // An empty directory therefore returns an empty list, since only these
                            // two entries come back.
                            if (name != "." && name != "..")
                            {
                                unsafe
                                {
                                    // The attributes struct is copied out of the pinned buffer,
                                    // which stays pinned until the outer finally block.
                                    entries.Add(new SftpFileInfo(this.CombinePath(directoryName, name), *(NativeMethods.SFTP_ATTRIBUTES*)attrsHandle.AddrOfPinnedObject().ToPointer()));
                                }
                            }
                        }
                        finally
                        {
                            attrsHandle.Free();
                        }
                    }
                }
                finally
                {
                    // Runs on normal end, cancellation or error, so the directory handle is always
                    // closed, through the session like every other call and with an empty token.
                    await this.session.InvokeAsync(() => NativeMethods.libssh2_sftp_close_handle(directoryHandle), CancellationToken.None, this.sftp).ConfigureAwait(false);
                }
            }

            return entries;
        }
        /// <summary>
        /// Deleting a file that does not exist completes without error. Unlike the other
        /// operations, the name is not checked for null or empty here.
        /// </summary>
        public async override Task DeleteFileAsync(string fileName)
        {
            if (this.disposed)
                throw new ObjectDisposedException("Libssh2SftpChannel");

            using (var nativeFileName = new MarshaledString(fileName))
            {
                try
                {
                    await this.session.InvokeAsync(() => NativeMethods.libssh2_sftp_unlink_ex(this.sftp, nativeFileName.Pointer, nativeFileName.Length), this.disposer.Token, this.sftp).ConfigureAwait(false);
                }
                catch (SftpException ex) when (ex.SftpErrorCode == 2)
                {
                    // ignore missing file on deletes
                }
            }
        }
        /// <summary>
        /// Creates a single directory with the given permission bits; any SFTP error, including one
        /// for a missing parent, propagates to the caller.
        /// </summary>
        public async override Task CreateDirectoryAsync(string path, PosixFileMode mode)
        {
            if (this.disposed)
                throw new ObjectDisposedException("Libssh2SftpChannel");
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            using (var nativePath = new MarshaledString(path))
            {
                await this.session.InvokeAsync(() => NativeMethods.libssh2_sftp_mkdir_ex(this.sftp, nativePath.Pointer, nativePath.Length, mode.OctalValue), this.disposer.Token, this.sftp).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Removes a directory, and completes without error when it is already missing.
        /// </summary>
        public async override Task DeleteDirectoryAsync(string path)
        {
            if (this.disposed)
                throw new ObjectDisposedException("Libssh2SftpChannel");
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            using (var nativePath = new MarshaledString(path))
            {
                try
                {
                    await this.session.InvokeAsync(() => NativeMethods.libssh2_sftp_rmdir_ex(this.sftp, nativePath.Pointer, nativePath.Length), this.disposer.Token, this.sftp).ConfigureAwait(false);
                }
                catch (SftpException ex) when (ex.SftpErrorCode == 2)
                {
                    // ignore missing directory on deletes
                }
            }
        }
        /// <summary>
        /// Renames sourceFileName to targetFileName; when overwrite is true the target is deleted
        /// first, and a missing target is ignored by DeleteFileAsync.
        /// </summary>
        public async override Task RenameAsync(string sourceFileName, string targetFileName, bool overwrite)
        {
            if (this.disposed)
                throw new ObjectDisposedException("Libssh2SftpChannel");
            if (String.IsNullOrEmpty(sourceFileName))
                throw new ArgumentNullException("sourceFileName");
            if (String.IsNullOrEmpty(targetFileName))
                throw new ArgumentNullException("targetFileName");

            using (var source = new MarshaledString(sourceFileName))
            using (var dest = new MarshaledString(targetFileName))
            {
                // With overwrite, flag 0x00000001 is passed to the native rename, but libssh2 sends
                // it only to SFTP v5+ servers; v3 servers such as OpenSSH refuse to rename onto an
                // existing file, so the target is deleted first.
                if (overwrite)
                    await this.DeleteFileAsync(targetFileName).ConfigureAwait(false);
                // Without overwrite the flag is 0, so an existing target causes the server to
                // reject the rename.
                await this.session.InvokeAsync(
                    () => NativeMethods.libssh2_sftp_rename_ex(this.sftp, source.Pointer, source.Length, dest.Pointer, dest.Length, overwrite ? 0x00000001 : 0),
                    this.disposer.Token,
                    this.sftp
                ).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Stats a path, following libssh2's STAT semantics, and returns its attributes. Error code
        /// 2 becomes a FileNotFoundException that carries no message.
        /// </summary>
        public async override Task<SftpFileInfo> GetFileInfoAsync(string path)
        {
            if (this.disposed)
                throw new ObjectDisposedException("Libssh2SftpChannel");
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            // The buffer is sized to the native struct so the native call can fill it in place.
            var attrs = new byte[Marshal.SizeOf(typeof(NativeMethods.SFTP_ATTRIBUTES))];

            using (var nativePath = new MarshaledString(path))
            {
                var attrsHandle = GCHandle.Alloc(attrs, GCHandleType.Pinned);
                try
                {
                    try
                    {
                        // LIBSSH2_SFTP_STAT reads attributes into the pinned buffer.
                        await this.session.InvokeAsync(
                            () => NativeMethods.libssh2_sftp_stat_ex(
                                this.sftp,
                                nativePath.Pointer,
                                nativePath.Length,
                                NativeMethods.LIBSSH2_SFTP_STAT,
                                attrsHandle.AddrOfPinnedObject()
                            ),
                            this.disposer.Token,
                            this.sftp
                        ).ConfigureAwait(false);

                        unsafe
                        {
                            // The struct is copied out while the buffer is still pinned, before
                            // the finally block frees the handle.
                            return new SftpFileInfo(path, *(NativeMethods.SFTP_ATTRIBUTES*)attrsHandle.AddrOfPinnedObject().ToPointer());
                        }
                    }
                    catch (SftpException ex) when (ex.SftpErrorCode == 2)
                    {
                        throw new FileNotFoundException();
                    }
                }
                finally
                {
                    attrsHandle.Free();
                }
            }
        }
        /// <summary>
        /// Sets the modification time, the permissions, or both. If both are null the method
        /// returns without making a native call, though it still checks disposal and the path.
        /// </summary>
        public async override Task SetFileInfoAsync(string path, DateTime? modifiedTime, PosixFileMode? mode)
        {
            if (this.disposed)
                throw new ObjectDisposedException("Libssh2SftpChannel");
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            if (modifiedTime.HasValue || mode.HasValue)
            {
                // A new array starts zeroed, so the flags start at 0 and only the attributes
                // marked below are sent.
                var data = new byte[Marshal.SizeOf(typeof(NativeMethods.SFTP_ATTRIBUTES))];

                using (var nativePath = new MarshaledString(path))
                {
                    var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                    try
                    {
                        try
                        {
                            unsafe
                            {
                                var attrs = (NativeMethods.SFTP_ATTRIBUTES*)dataHandle.AddrOfPinnedObject().ToPointer();

                                if (modifiedTime.HasValue)
                                {
                                    // For example, modifiedTime alone sets only the ACMODTIME
                                    // flag, and mode alone sets only the PERMISSIONS flag.
                                    attrs->flags = new CULong(attrs->flags.Value | NativeMethods.LIBSSH2_SFTP_ATTR_ACMODTIME);
                                    // Access time and modification time both receive the same
                                    // value, cast to 32 bits.
                                    attrs->atime = attrs->mtime = new CULong((uint)SftpFileInfo.ToUnixTime(modifiedTime.Value));
                                }
                                if (mode.HasValue)
                                {
                                    attrs->flags = new CULong(attrs->flags.Value | NativeMethods.LIBSSH2_SFTP_ATTR_PERMISSIONS);
                                    // Only the permission bits are sent, because the PERMISSIONS
                                    // flag marks the permissions field as valid.
                                    attrs->permissions = new CULong((uint)mode.Value.OctalValue);
                                }
                            }

                            // LIBSSH2_SFTP_SETSTAT writes the flagged attributes instead of
                            // reading them.
                            await this.session.InvokeAsync(
                                () => NativeMethods.libssh2_sftp_stat_ex(
                                    this.sftp,
                                    nativePath.Pointer,
                                    nativePath.Length,
                                    NativeMethods.LIBSSH2_SFTP_SETSTAT,
                                    dataHandle.AddrOfPinnedObject()
                                ),
                                this.disposer.Token,
                                this.sftp
                            ).ConfigureAwait(false);
                        }
                        catch (SftpException ex) when (ex.SftpErrorCode == 2)
                        {
                            throw new FileNotFoundException();
                        }
                    }
                    finally
                    {
                        dataHandle.Free();
                    }
                }
            }
        }

        /// <summary>
        /// Closes the tracked streams, cancels pending work and shuts down the native handle, then
        /// suppresses finalization.
        /// </summary>
        internal void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposed flag makes later calls do nothing. The native shutdown runs on both paths,
        /// and only explicit disposal touches the managed streams and the token source.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed == false)
            {
                if (disposing)
                {
                    SftpStream[] streams;
                    lock (this.streams)
                    {
                        // Disposing from a snapshot outside the lock lets streams touch the list
                        // while they close; the list is emptied with the same lock.
                        streams = this.streams.ToArray();
                        this.streams.Clear();
                    }
                    foreach (var stream in streams)
                    {
                        try
                        {
                            // Each stream's exceptions are swallowed so that one failing close
                            // does not keep the rest from closing or stop the native shutdown.
                            stream?.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    // Cancelled after the streams are closed, so the token can still be used while
                    // they close.
                    this.disposer.Cancel();
                    this.disposer.Dispose();
                }

                // Runs with a default token because the channel's token source has just been
                // cancelled and disposed.
                this.session.Invoke(() => NativeMethods.libssh2_sftp_shutdown(this.sftp), default(CancellationToken), this.sftp);

                this.disposed = true;
            }
        }

        /// <summary>
        /// Maps .NET access and mode values to libssh2 open flags, with Read and Write set
        /// independently from the access bits.
        /// </summary>
        private static NativeMethods.SftpFxf Convert(FileAccess access, FileMode mode)
        {
            var flags = NativeMethods.SftpFxf.Clear;
            if ((access & FileAccess.Read) != 0)
                flags |= NativeMethods.SftpFxf.Read;
            if ((access & FileAccess.Write) != 0)
                flags |= NativeMethods.SftpFxf.Write;

            switch (mode)
            {
                // Open adds only Exclusive and no Create flag, so no file is created in this case.
                case FileMode.Open:
                    flags |= NativeMethods.SftpFxf.Exclusive;
                    break;
                // Append adds no Create flag, so FileMode.Append with FileAccess.Write gives Write
                // | Append.
                case FileMode.Append:
                    flags |= NativeMethods.SftpFxf.Append;
                    break;
                case FileMode.CreateNew:
                    flags |= NativeMethods.SftpFxf.Create | NativeMethods.SftpFxf.Exclusive;
                    break;
                case FileMode.Create:
                    flags |= NativeMethods.SftpFxf.Create | NativeMethods.SftpFxf.Truncate;
                    break;
                case FileMode.OpenOrCreate:
                    flags |= NativeMethods.SftpFxf.Create;
                    break;
                // FileMode.Truncate is not handled and ends up here, as do values outside the
                // enum.
                default:
                    throw new ArgumentException("Invalid file mode.");
            }

            return flags;
        }
    }
}
