using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using Privobex.Ssh.Libssh2;
using Privobex.Ssh.SshNet;

namespace Privobex.Ssh
{
    /// <summary>
    /// Provides methods for working with files on a remote system over an SFTP channel.
    /// </summary>
    public abstract class SftpChannel
    {
        /// <summary>
        /// Opens a file for reading or writing.
        /// </summary>
        /// <param name="fileName">The name of the file to open.</param>
        /// <param name="fileAccess">The file access mode indicating how to open the file.</param>
        /// <returns>Task which produces Stream of the specified file when complete.</returns>
        public Task<Stream> OpenAsync(string fileName, FileAccess fileAccess, FileMode fileMode) 
        {
            // The default permissions come from PosixFileMode.FromDecimal(755), so the digits are
            // read the way a chmod argument is written rather than as the number 755.
            return this.OpenAsync(fileName, fileAccess, fileMode, PosixFileMode.FromDecimal(755));
        }
        /// <summary>
        /// Opens a file for reading or writing.
        /// </summary>
        /// <param name="fileName">The name of the file to open.</param>
        /// <param name="fileAccess">The file access mode indicating how to open the file.</param>
        /// <param name="permissions">POSIX permissions to assign to the file if it is created new.</param>
        /// <returns>Task which produces Stream of the specified file when complete.</returns>
        public abstract Task<Stream> OpenAsync(string fileName, FileAccess fileAccess, FileMode fileMode, PosixFileMode permissions);
        /// <summary>
        /// Lists information about the specified directory's contents.
        /// </summary>
        /// <param name="directoryName">The name of the directory to list.</param>
        /// <returns>Task which produces list of file information objects upon completion.</returns>
        public abstract Task<IList<SftpFileInfo>> ListDirectoryAsync(string directoryName);
        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="fileName">The name of the file to delete.</param>
        /// <returns>Task which completes when the file is deleted.</returns>
        public abstract Task DeleteFileAsync(string fileName);
        /// <summary>
        /// Creates the specified directory using the default permissions.
        /// </summary>
        /// <param name="path">The path of the directory to create.</param>
        /// <returns>Task which completes when the directory is created.</returns>
        public Task CreateDirectoryAsync(string path)
        {
            // This uses the same FromDecimal(755) default as OpenAsync, so new directories and new
            // files get matching default permissions.
            return this.CreateDirectoryAsync(path, PosixFileMode.FromDecimal(755));
        }
        /// <summary>
        /// Creates the specified directory using the provided permissions.
        /// </summary>
        /// <param name="path">The path of the directory to create.</param>
        /// <param name="mode">The POSIX permissions to create the directory with.</param>
        /// <returns>Task which completes when the directory is created.</returns>
        public abstract Task CreateDirectoryAsync(string path, PosixFileMode mode);
        /// <summary>
        /// Deletes the specified directory.
        /// </summary>
        /// <param name="path">The name of the file or directory to delete.</param>
        /// <returns>Task which completes when the directory is deleted.</returns>
        public abstract Task DeleteDirectoryAsync(string path);
        /// <summary>
        /// Renames the specified file.
        /// </summary>
        /// <param name="sourceFileName">The name of the file to rename.</param>
        /// <param name="targetFileName">The new name of the file.</param>
        /// <param name="overwrite">Whether to replace an existing file with the new name.</param>
        /// <returns>Task which completes when the file is renamed.</returns>
        public abstract Task RenameAsync(string sourceFileName, string targetFileName, bool overwrite);
        /// <summary>
        /// Retrieves information about the specified file or directory.
        /// </summary>
        /// <param name="path">The path of the file or directory.</param>
        /// <returns>Task which produces file information object upon completion.</returns>
        public abstract Task<SftpFileInfo> GetFileInfoAsync(string path);
        /// <summary>
        /// Sets the modified time and/or mode of the specified file.
        /// </summary>
        /// <param name="path">The path of the file or directory.</param>
        /// <param name="modifiedTime">The modified time to set, or null to keep the current time.</param>
        /// <param name="mode">The POSIX file mode to set, or null to keep the current mode.</param>
        /// <returns>Task which completes when the file information has been set.</returns>
        public abstract Task SetFileInfoAsync(string path, DateTime? modifiedTime, PosixFileMode? mode);

        /// <summary>
        /// The internal constructor keeps callers outside this assembly from deriving their own
        /// channel types.
        /// </summary>
        internal SftpChannel() 
        { 
        }

        /// <summary>
        /// Returns the path up to its last slash, after trailing slashes are removed. For example
        /// "/a/b/" gives "/a" and "a/b" gives "a". A path with no slash, or with only a leading one
        /// such as "/a", gives null. A null path throws.
        /// </summary>
        protected static string GetParentDirectory(string path)
        {
            // Trailing slashes are trimmed first so that "/a/b/" resolves to "/a" rather than
            // "/a/b".
            path = path.TrimEnd('/');
            var index = path.LastIndexOf('/');
            if(index > 0)
                return path.Substring(0, index);
            else
                return null;
        }
        /// <summary>
        /// Joins two parts with exactly one slash when path1 does not already end in one. For
        /// example "/a" and "b" give "/a/b". A slash at the start of path2 is kept as it is.
        /// </summary>
        protected string CombinePath(string path1, string path2)
        {
            if(!path1.EndsWith("/"))
                return path1 + "/" + path2;
            else
                return path1 + path2;
        }
    }
}
