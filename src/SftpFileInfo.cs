using System;
using Privobex.Ssh.SshNet;

namespace Privobex.Ssh
{
    /// <summary>
    /// Contains information about a file or directory.
    /// </summary>
    [Serializable]
    public sealed class SftpFileInfo
    {
        /// <summary>
        /// Builds the record from raw libssh2 attributes, where permissions holds both the file
        /// type bits and the mode bits.
        /// </summary>
        internal SftpFileInfo(string fullName, Libssh2.NativeMethods.SFTP_ATTRIBUTES attrs)
        {
            var permissions = (int)attrs.permissions.Value;

            this.FullName = fullName;
            this.Size = attrs.filesize;
            this.Uid = (int)attrs.uid.Value;
            this.Gid = (int)attrs.gid.Value;
            // The mask 511 is octal 0777, so only the rwx bits for owner, group and other are
            // kept. Type bits and setuid, setgid and sticky bits are dropped.
            this.Mode = new PosixFileMode(permissions & 511);
            // The file type field is compared whole, as NativeMethods explains.
            this.IsDirectory = (permissions & Libssh2.NativeMethods.LIBSSH2_SFTP_S_IFMT) == Libssh2.NativeMethods.LIBSSH2_SFTP_S_IFDIR;
            this.IsRegularFile = (permissions & Libssh2.NativeMethods.LIBSSH2_SFTP_S_IFMT) == Libssh2.NativeMethods.LIBSSH2_SFTP_S_IFREG;
            // mtime is narrowed to int here, and FromUnixTime reads it back as unsigned.
            this.ModifiedTime = FromUnixTime((int)attrs.mtime.Value);
        }
        /// <summary>
        /// Mode is not set on this path, so it keeps the default value of PosixFileMode.
        /// </summary>
        internal SftpFileInfo(Renci.SshNet.Sftp.SftpFile file)
        {
            this.FullName = file.FullName;
            this.Size = file.Length;
            this.Uid =  file.UserId;
            this.Gid = file.GroupId;
            this.IsDirectory = file.IsDirectory;
            this.IsRegularFile = file.IsRegularFile;
            this.ModifiedTime = file.LastWriteTimeUtc;
            
        }

        /// <summary>
        /// Gets the full name of the file or directory.
        /// </summary>
        public string FullName { get; }
        /// <summary>
        /// Gets the size in bytes of the file.
        /// </summary>
        public long Size { get; }
        /// <summary>
        /// Gets the owner of the file.
        /// </summary>
        public int Uid { get; }
        /// <summary>
        /// Gets the group associated with the file.
        /// </summary>
        public int Gid { get; }
        /// <summary>
        /// Gets the POSIX file mode.
        /// </summary>
        public PosixFileMode Mode { get; }
        /// <summary>
        /// Gets a value indicating whether this information refers to a directory.
        /// </summary>
        public bool IsDirectory { get; }
        /// <summary>
        /// Gets a value indicating whether this information refers to regular file.
        /// </summary>
        public bool IsRegularFile { get; }
        /// <summary>
        /// Gets the UTC time that the file was last modified.
        /// </summary>
        public DateTime ModifiedTime { get; }

        /// <summary>
        /// Returns the full name of the file or directory.
        /// </summary>
        /// <returns>A string that represents the full name of the file or directory.</returns>
        public override string ToString()
        {
            return this.FullName;
        }
        /// <summary>
        /// Converts a Unix time value to a .NET DateTime instance.
        /// </summary>
        /// <param name="time">The Unix time to convert.</param>
        /// <returns>A DateTime value, specified as UTC.</returns>
        public static DateTime FromUnixTime(int time)
        {
            // The cast to uint treats negative values as times after 2038 instead of before 1970.
            // For example -1 becomes 4294967295 seconds.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((uint)time);
        }
        /// <summary>
        /// Converts a .NET DateTime value to a Unix time value.
        /// </summary>
        /// <param name="time">The DateTime value to convert.</param>
        /// <returns>The corresponding Unix time value.</returns>
        public static int ToUnixTime(DateTime time)
        {
            // This mirrors FromUnixTime. Times up to the year 2106 fit in uint and are stored in
            // the int bit pattern.
            return (int)(uint)time.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

    }
}
