/*
 * Implements the SFTP channel over an SSH.NET SftpClient, which it keeps until Close disposes it.
 * Most operations call the client synchronously and return an already finished task; only
 * directory listing awaits the client's Begin/End pair. A missing path counts as success for
 * deletes, becomes FileNotFoundException for file info, and triggers creating parent directories
 * or setting permissions for create and open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SSHNet = Renci.SshNet;
using System.Threading.Tasks;

namespace Privobex.Ssh.SshNet
{
    internal sealed class SshNetSftpChannel : SftpChannel
    {
        private readonly SSHNet.SftpClient client;
        /// <summary>
        /// Finished task shared by the delete, rename and set methods, whose work is done before
        /// they return.
        /// </summary>
        private readonly Task complete = Task.FromResult<object>(null);

        public SshNetSftpChannel(SSHNet.SftpClient client)
        {
            this.client = client;
        }

        public override async Task CreateDirectoryAsync(string path, PosixFileMode mode)
        {
            if (string.IsNullOrEmpty(path))
                 throw new ArgumentNullException(nameof(path));
            // The root is never created, and an existing path returns early, so repeating the call
            // is harmless.
            if (path == "/")
                return;

            if(this.client.Exists(path))
                return;

            try
            {
                this.client.CreateDirectory(path);
            }
            catch(SSHNet.Common.SftpPathNotFoundException)
            {
                // A missing parent makes the create fail, so the parent chain is built recursively
                // and the create retried; for /a/b/c with only /a present, /a/b is created, then
                // /a/b/c.
                await this.CreateDirectoryAsync(GetParentDirectory(path)).ConfigureAwait(false);
                this.client.CreateDirectory(path);
            }
        }
        public override Task DeleteDirectoryAsync(string path)
        {
            try
            {
                // A directory that is already gone is ignored, so repeated deletes succeed.
                this.client.DeleteDirectory(path);
            }
            catch (SSHNet.Common.SftpPathNotFoundException)
            {
            }

            return this.complete;
        }
        public override Task DeleteFileAsync(string fileName)
        {
            try
            {
                this.client.DeleteFile(fileName);
            }
            catch (SSHNet.Common.SftpPathNotFoundException)
            {
            }

            return this.complete;
        }
        public async override Task<IList<SftpFileInfo>> ListDirectoryAsync(string directoryName)
        {
            // Wraps the client's Begin/End listing in a task, making this the one operation that
            // awaits rather than blocks.
            var listing = await Task.Factory.FromAsync(
                this.client.BeginListDirectory(directoryName, null, null, null), 
                this.client.EndListDirectory
            ).ConfigureAwait(false);
            
            // Drops the self and parent entries so only real children are returned.
            return listing.Where(f => f.Name != "." && f.Name != "..").Select(f => new SftpFileInfo(f)).ToList();
        }
        public override Task<SftpFileInfo> GetFileInfoAsync(string path)
        {
            try
            {
                // The client is called before any task exists, so FileNotFoundException is thrown
                // directly, not through the task.
                return Task.FromResult(
                    new SftpFileInfo(this.client.Get(path))
                );
            }
            catch (SSHNet.Common.SftpPathNotFoundException)
            {
                throw new FileNotFoundException();
            }
            
        }
        public override Task<Stream> OpenAsync(string fileName, FileAccess fileAccess, FileMode fileMode, PosixFileMode permissions)
        {
            SSHNet.Sftp.SftpFileAttributes origAttributes;
            // Attributes are read before opening; null afterwards marks a file that did not exist.
            try
            {
                origAttributes = this.client.GetAttributes(fileName);
            }
            catch (SSHNet.Common.SftpPathNotFoundException)
            {
                origAttributes = null;
            }

            var stream = this.client.Open(fileName, fileMode, fileAccess);

            if (origAttributes == null)
            {
                // Permissions are set after Open has created the file. An existing file's mode is
                // left unchanged. Where that fails, the opened stream is closed.
                try
                {
                    origAttributes = this.client.GetAttributes(fileName);
                    origAttributes.SetPermissions((short)permissions.DecimalValue);
                    this.client.SetAttributes(fileName, origAttributes);
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }
            
            return Task.FromResult<Stream>(stream);
        }
        public override Task RenameAsync(string sourceFileName, string targetFileName, bool overwrite)
        {
            // With overwrite, an existing target is deleted first; otherwise the rename is
            // attempted as is.
            if(overwrite)
                if(this.client.Exists(targetFileName))
                    this.client.Delete(targetFileName);       

            this.client.RenameFile(sourceFileName, targetFileName);

            return this.complete;
        }
        public override Task SetFileInfoAsync(string path, DateTime? modifiedTime, PosixFileMode? mode)
        {
            if (modifiedTime != null || mode != null)
            {
                // Only requested fields change, so the rest are written back as read; with both
                // arguments null the server is not contacted.
                var attributes = this.client.GetAttributes(path);
                if (modifiedTime != null)
                    attributes.LastWriteTime = modifiedTime.Value;
                if (mode != null)
                    attributes.SetPermissions((short)mode.Value.DecimalValue);

                this.client.SetAttributes(path, attributes);
            }

            return this.complete;
        }

        internal void Close()
        {
            this.client.Dispose();
        }
    }
}
