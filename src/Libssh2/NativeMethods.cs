/*
 * Declares the P/Invoke surface over the native libssh2 library: SFTP file-type and attribute bit
 * constants, channel and blocking defaults, enums and a struct that cross the native boundary, and
 * extern entry points for sessions, authentication, SFTP and channels. The static constructor sets
 * up where the library is loaded from and calls libssh2_init, so every extern call made through
 * the class runs after that setup. Handles are plain IntPtr values: a session comes from
 * libssh2_session_init_ex, and SFTP and channel handles are derived from it, so they should be
 * freed before the session is.
 */
#pragma warning disable 1591

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace Privobex.Ssh.Libssh2
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        /// <summary>
        /// Mask of the four file-type bits, 0xF000. Compare the masked value for equality: a mode
        /// of octal 040755 masked gives 040000, which equals LIBSSH2_SFTP_S_IFDIR.
        /// </summary>
        public const int LIBSSH2_SFTP_S_IFMT = 1 << 12 | 1 << 13 | 1 << 14 | 1 << 15; // 0170000
        public const int LIBSSH2_SFTP_S_IFIFO = 1 << 12; // 0010000 
        public const int LIBSSH2_SFTP_S_IFCHR = 1 << 13; // 0020000 
        public const int LIBSSH2_SFTP_S_IFDIR = 1 << 14; // 0040000 
        /// <summary>
        /// This value is CHR and DIR together, so a bit test such as (mode &amp; S_IFDIR) != 0 is
        /// also true for block devices; only the masked equality test tells them apart.
        /// </summary>
        public const int LIBSSH2_SFTP_S_IFBLK = 1 << 13 | 1 << 14; // 0060000 
        public const int LIBSSH2_SFTP_S_IFREG = 1 << 15; // 0100000 
        /// <summary>
        /// Shares the REG bit with S_IFREG, so the same masked equality test applies to links.
        /// </summary>
        public const int LIBSSH2_SFTP_S_IFLNK = 1 << 13 | 1 << 15; // 0120000 
        public const int LIBSSH2_SFTP_S_IFSOCK = 1 << 14 | 1 << 15; // 0140000 
        /// <summary>
        /// Values for the stat_type argument of libssh2_sftp_stat_ex; LSTAT reports on a symbolic
        /// link itself rather than its target, and SETSTAT writes the attributes instead of reading
        /// them.
        /// </summary>
        public const int LIBSSH2_SFTP_STAT = 0;
        public const int LIBSSH2_SFTP_LSTAT = 1;
        public const int LIBSSH2_SFTP_SETSTAT = 2;
        /// <summary>
        /// Bits in SFTP_ATTRIBUTES.flags that say which fields hold valid data; when attributes are
        /// set, only the flagged fields are sent.
        /// </summary>
        public const uint LIBSSH2_SFTP_ATTR_SIZE = 0x00000001;
        public const uint LIBSSH2_SFTP_ATTR_UIDGID = 0x00000002;
        public const uint LIBSSH2_SFTP_ATTR_PERMISSIONS = 0x00000004;
        public const uint LIBSSH2_SFTP_ATTR_ACMODTIME = 0x00000008;
        public const uint LIBSSH2_SFTP_ATTR_EXTENDED = 0x80000000;
        /// <summary>
        /// 2 * 1024 * 1024 = 2097152 bytes; these two values fit the window_size and packet_size
        /// arguments of libssh2_channel_open_ex.
        /// </summary>
        public const uint CHANNEL_WINDOW_DEFAULT = 2 * 1024 * 1024;
        public const uint CHANNEL_PACKET_DEFAULT = 32768;
        /// <summary>
        /// Bits in the result of libssh2_session_block_directions; both can be set at once, giving
        /// 3.
        /// </summary>
        public const int SESSION_BLOCK_INBOUND = 0x0001;
        public const int SESSION_BLOCK_OUTBOUND = 0x0002;

        /// <summary>
        /// Runs before the first call through this class, so libssh2.dll is found in lib\win32\x64
        /// or lib\win32\x86, matching the process bitness, and elsewhere than Windows the name
        /// libssh2.dll stands for the system's libssh2.so.1. Constants are inlined and do not
        /// trigger it. PATH changes only for this process.
        /// </summary>
        static NativeMethods()
        {
            // If PATH is unset this is null, and the concatenation below still yields ";" followed
            // by the library folder.
            var pathEnv = Environment.GetEnvironmentVariable("PATH");
            // RelativeSearchPath is null unless the app domain defines one, so the assembly's own
            // folder is normally the base; a 64-bit process gets <base>\lib\win32\x64.
            var libDir = Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath ?? Path.GetDirectoryName(typeof(NativeMethods).Assembly.Location), "lib", "win32", Environment.Is64BitProcess ? "x64" : "x86");
            // Appended last, so a libssh2.dll found earlier in the search order is loaded instead.
            pathEnv += ";" + libDir;
            Environment.SetEnvironmentVariable("PATH", pathEnv, EnvironmentVariableTarget.Process);
            // A resolver result of IntPtr.Zero lets the runtime fall back to its default probing.
            // A resolver can be registered only once per assembly, which the once-only static
            // constructor respects.
            if (!OperatingSystem.IsWindows())
                NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, (name, assembly, searchPath) => name == "libssh2.dll" && NativeLibrary.TryLoad("libssh2.so.1", out var handle) ? handle : IntPtr.Zero);

            // Flags 0 also asks libssh2 to initialise its crypto backend; this must precede any
            // session creation.
            libssh2_init(0);
        }

        /// <summary>
        /// Numbered as the SSH transport protocol's disconnect reason codes, for the reason
        /// argument of libssh2_session_disconnect_ex.
        /// </summary>
        public enum DisconnectReason : int
        {
            HostNotAllowedToConnect = 1,
            ProtocolError = 2,
            KeyExchangeFailed = 3,
            Reserved = 4,
            MacError = 5,
            CompressionError = 6,
            ServiceNotAvailable = 7,
            ProtocolVersionNotSupported = 8,
            HostKeyNotVerifiable = 9,
            ConnectionLost = 10,
            ByApplication = 11,
            TooManyConnections = 12,
            AuthCancelledByUser = 13,
            NoMoreAuthMethodsAvailable = 14,
            IllegalUserName = 15
        }

        /// <summary>
        /// Selects the digest libssh2_hostkey_hash returns: 16 bytes for MD5, 20 for SHA1. The
        /// native call gives no length, so the caller derives it from this choice.
        /// </summary>
        public enum HostKeyHash : int
        {
            MD5 = 1,
            SHA1 = 2
        }

        /// <summary>
        /// Combined bitwise for libssh2_sftp_open_ex; for example, Write | Create | Truncate = 2 +
        /// 8 + 16 = 0x1A.
        /// </summary>
        [Flags]
        public enum SftpFxf : int
        {
            Clear = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Append = 0x00000004,
            Create = 0x00000008,
            Truncate = 0x00000010,
            /// <summary>
            /// SFTP's SSH_FXF_EXCL: with Create, the open fails if the file already exists.
            /// </summary>
            Exclusive = 0x00000020
        }

        /// <summary>
        /// Field order, types and sequential layout must match libssh2's C struct. Its unsigned
        /// long fields are CULong: 4 bytes on Windows, 8 on 64-bit Linux. atime and mtime are Unix
        /// seconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SFTP_ATTRIBUTES
        {
            /// <summary>
            /// Holds LIBSSH2_SFTP_ATTR_* bits telling which of the later fields are meaningful.
            /// </summary>
            public CULong flags;
            /// <summary>
            /// A 64-bit size on every platform, unlike the CULong fields.
            /// </summary>
            public long filesize;
            public CULong uid;
            public CULong gid;
            /// <summary>
            /// Carries both the file-type bits tested with LIBSSH2_SFTP_S_IFMT and the permission
            /// bits.
            /// </summary>
            public CULong permissions;
            public CULong atime;
            public CULong mtime;
        }

        [DllImport("libssh2.dll", EntryPoint = "libssh2_init", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_init(int flags);

        /// <summary>
        /// Zero pointers for the allocator arguments select libssh2's default allocators; a zero
        /// result means no session was created.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_session_init_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libssh2_session_init_ex(IntPtr myalloc, IntPtr myfree, IntPtr myrealloc, IntPtr context);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_session_set_blocking", CallingConvention = CallingConvention.Cdecl)]
        public static extern void libssh2_session_set_blocking(IntPtr session, int blocking);

        /// <summary>
        /// The socket is passed as a pointer-sized native handle.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_session_handshake", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_session_handshake(IntPtr session, IntPtr socket);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_hostkey_hash", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libssh2_hostkey_hash(IntPtr session, HostKeyHash hash_type);

        /// <summary>
        /// Returns a comma-separated list of allowed methods, or zero when authentication already
        /// succeeded or an error occurred.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_userauth_list", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libssh2_userauth_list(IntPtr session, IntPtr user_name, uint username_len);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_userauth_password_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_userauth_password_ex(IntPtr session, IntPtr username, uint username_len, IntPtr password, uint password_len, IntPtr passwd_change_cb);

        /// <summary>
        /// The lengths are pointer-sized to match native size_t; the passphrase has no length
        /// argument, so it must be a null-terminated string.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_userauth_publickey_frommemory", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_userauth_publickey_frommemory(IntPtr session, IntPtr username, IntPtr username_len, IntPtr publickeydata, IntPtr publickeydata_len, IntPtr privatekeydata, IntPtr privatekeydata_len, IntPtr passphrase);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_init", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libssh2_sftp_init(IntPtr session);

        /// <summary>
        /// open_type 0 opens a file and 1 opens a directory; mode gives permissions for created
        /// files, e.g. octal 0644 passed as decimal 420.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_open_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libssh2_sftp_open_ex(IntPtr sftp, IntPtr filename, uint filename_len, SftpFxf flags, int mode, int open_type);

        /// <summary>
        /// Holds the SFTP status code of the last failed request on this SFTP session.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_last_error", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint libssh2_sftp_last_error(IntPtr sftp);

        /// <summary>
        /// The pointer-sized result is a signed byte count: 0 at end of file, negative on error.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_read", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libssh2_sftp_read(IntPtr handle, IntPtr buffer, IntPtr buffer_maxlen);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_write", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libssh2_sftp_write(IntPtr handle, IntPtr buffer, IntPtr count);

        /// <summary>
        /// The handle must not be used after this call.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_close_handle", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_close_handle(IntPtr handle);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_unlink_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_unlink_ex(IntPtr sftp, IntPtr filename, uint filename_len);

        /// <summary>
        /// libssh2_sftp_close is a header macro for libssh2_sftp_close_handle, which is what the
        /// library exports.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_close_handle", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_close(IntPtr handle);

        /// <summary>
        /// description and lang point to null-terminated strings.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_session_disconnect_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_session_disconnect_ex(IntPtr session, DisconnectReason reason, IntPtr description, IntPtr lang);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_session_free", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_session_free(IntPtr session);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_exit", CallingConvention = CallingConvention.Cdecl)]
        public static extern void libssh2_exit();

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_shutdown", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_shutdown(IntPtr sftp);

        /// <summary>
        /// setstat 0 reads into attrs and 1 writes from it; attrs must point to caller-allocated
        /// memory of Marshal.SizeOf&lt;SFTP_ATTRIBUTES&gt;() bytes, a size that differs between
        /// platforms.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_fstat_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_fstat_ex(IntPtr handle, IntPtr attrs, int setstat);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_tell64", CallingConvention = CallingConvention.Cdecl)]
        public static extern long libssh2_sftp_tell64(IntPtr handle);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_seek64", CallingConvention = CallingConvention.Cdecl)]
        public static extern void libssh2_sftp_seek64(IntPtr handle, long offset);

        /// <summary>
        /// Returns the length of the name written to buffer, 0 when no entries remain, or a
        /// negative error; attrs receives each entry's attributes.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_readdir_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_readdir_ex(IntPtr handle, IntPtr buffer, IntPtr buffer_maxlen, IntPtr longentry, IntPtr longentry_maxlen, IntPtr attrs);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_rename_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_rename_ex(IntPtr sftp, IntPtr source_filename, uint source_filename_len, IntPtr dest_filename, uint dest_filename_len, int flags);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_rmdir_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_rmdir_ex(IntPtr sftp, IntPtr path, uint path_len);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_mkdir_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_mkdir_ex(IntPtr sftp, IntPtr path, uint path_len, int mode);

        /// <summary>
        /// stat_type takes LIBSSH2_SFTP_STAT, LIBSSH2_SFTP_LSTAT or LIBSSH2_SFTP_SETSTAT from
        /// above.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_sftp_stat_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_sftp_stat_ex(IntPtr sftp, IntPtr path, uint path_len, int stat_type, IntPtr attrs);

        /// <summary>
        /// channel_type is marshalled as a null-terminated ANSI string, and its length must be
        /// passed as well, e.g. "session" with 7.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_channel_open_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libssh2_channel_open_ex(
            IntPtr session,
            [MarshalAs(UnmanagedType.LPStr)]string channel_type,
            uint channel_type_len,
            uint window_size,
            uint packet_size,
            IntPtr message,
            uint message_len);

        /// <summary>
        /// request names the process kind, such as "exec", with message carrying its bytes, such as
        /// the command text.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_channel_process_startup", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_channel_process_startup(
            IntPtr channel,
            [MarshalAs(UnmanagedType.LPStr)]string request,
            uint request_len,
            IntPtr message,
            uint message_len);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_channel_setenv_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_channel_setenv_ex(
            IntPtr channel,
            IntPtr varname,
            uint varname_len,
            IntPtr value,
            uint value_len);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_channel_free", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_channel_free(IntPtr channel);

        /// <summary>
        /// Tells which socket direction a non-blocking call that would block was waiting on, as
        /// SESSION_BLOCK_* bits.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_session_block_directions", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_session_block_directions(IntPtr session);

        /// <summary>
        /// Returns a negative LIBSSH2_ERROR_* code; in non-blocking mode -37 means the call would
        /// block and should be repeated.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_session_last_errno", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_session_last_errno(IntPtr session);

        /// <summary>
        /// With want_buf 0, errmsg points to a buffer libssh2 owns and may reuse on the next call,
        /// so it should be copied at once.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_session_last_error", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_session_last_error(IntPtr session, out IntPtr errmsg, out int errmsg_len, int want_buf);

        /// <summary>
        /// stream_id 0 reads standard output and 1 reads standard error; the result is a byte
        /// count, 0, or a negative error.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_channel_read_ex", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_channel_read_ex(IntPtr channel, int stream_id, IntPtr buf, IntPtr buflen);

        [DllImport("libssh2.dll", EntryPoint = "libssh2_channel_eof", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_channel_eof(IntPtr channel);

        /// <summary>
        /// Waits for the remote side to close the channel; the exit status is read reliably only
        /// after this.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_channel_wait_closed", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_channel_wait_closed(IntPtr channel);

        /// <summary>
        /// Returns 0 when no exit status was received, which looks the same as a successful exit.
        /// </summary>
        [DllImport("libssh2.dll", EntryPoint = "libssh2_channel_get_exit_status", CallingConvention = CallingConvention.Cdecl)]
        public static extern int libssh2_channel_get_exit_status(IntPtr channel);
    }
}
