using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Privobex.Ssh.SshNet
{
    internal sealed class SshNetSession : SshSession
    {
        private SshClient client;
        private Lazy<SshNetSftpChannel> sftp;
        private bool disposed;
        private byte[] hostKeyHash;

        internal SshNetSession(SshClient client, byte[] hostKeyHash)
        {
            this.client = client;
            this.hostKeyHash = hostKeyHash;
            // The transfer channel opens on first access to Sftp; Lazy's default mode opens it
            // only once even under concurrent access, and rethrows a cached exception if opening
            // failed.
            this.sftp = new Lazy<SshNetSftpChannel>(this.OpenSftpChannel);
        }

        public override SftpChannel Sftp => this.sftp.Value;

        public static Task<SshSession> ConnectAsync(SshHostAddress host, SshCredentials credentials, CancellationToken cancellationToken)
        {
            var client = new SshClient(new ConnectionInfo(host.HostName, host.Port, credentials.UserName, credentials.GetAuthenticationMethod()));
            var hostKeyRefused = false;
            client.HostKeyReceived += (sender, e) => hostKeyRefused = !CheckHostKey(host.HostKeyHash, e);

            try
            {
                client.Connect();
                return Task.FromResult<SshSession>(new SshNetSession(client, host.HostKeyHash));
            }
            catch (SshConnectionException ex) when (hostKeyRefused)
            {
                client.Dispose();
                throw new AuthenticationException("The host key of " + host.ToString() + " does not match the expected hash.", ex);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        public override async Task<int> ExecuteCommandAsync(
            string command,
            IReadOnlyDictionary<string, string> environmentVariables,
            Action<string> outputDataReceived,
            Action<string> errorDataReceived,
            CancellationToken cancellationToken)
        {
            // SSH.NET's command sends no environment requests, so the variables are exported by
            // the remote shell ahead of the command, each quoted as one word.
            if (environmentVariables != null)
                command = string.Concat(environmentVariables.Select(v => "export '" + (v.Key + "=" + v.Value).Replace("'", "'\\''") + "'; ")) + command;

            using (var sshCommand = this.client.CreateCommand(command))
            {
                var executing = sshCommand.BeginExecute();
                var drainStandardTask = DrainPipeAsync(executing, sshCommand.OutputStream, outputDataReceived);
                var drainErrorTask = DrainPipeAsync(executing, sshCommand.ExtendedOutputStream, errorDataReceived);

                // Cancellation calls CancelAsync only while the command and both drains are being
                // awaited; ExitStatus is read after the registration is gone. The cancelled token
                // also ends the wait, since the drains need not end once the channel is cancelled;
                // leaving the command's using then disposes its pipes, which wakes them.
                using (cancellationToken.Register(sshCommand.CancelAsync))
                {
                    await Task.WhenAll(drainStandardTask, drainErrorTask).WaitAsync(cancellationToken).ConfigureAwait(false);
                }

                // EndExecute reads what is left of OutputStream into its result, so it is called
                // only after both drains, which end once the command has.
                sshCommand.EndExecute(executing);

                return sshCommand.ExitStatus;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing.
            if (this.disposed)
                return;

            if (disposing)
            {
                try
                {
                    this.client.Disconnect();
                    this.client.Dispose();
                }
                catch
                {
                }

                try
                {
                    if (this.sftp.IsValueCreated)
                        this.sftp.Value.Close();
                }
                catch
                {
                }
            }

            this.disposed = true;

            base.Dispose(disposing);
        }

        private static Task DrainPipeAsync(IAsyncResult executing, Stream stream, Action<string> lineDecoded)
        {
            // Each drain blocks in Read and Sleep for the whole command, so it asks for a
            // dedicated thread rather than a pool thread.
            return Task.Factory.StartNew(
                () => DrainPipe(executing, stream, lineDecoded),
                TaskCreationOptions.LongRunning);
        }

        private static void DrainPipe(IAsyncResult executing, Stream stream, Action<string> lineDecoded)
        {
            var decoder = new LineDecoder(lineDecoded, Encoding.UTF8);
            var buffer = new byte[1024];
            bool executionCompleted;
            int byteCount;
            while (true)
            {
                // we have to check the executing Task's status to determine when to stop, but we still need
                // read from the stream buffer until it's empty before exiting the loop;
                // so save state of the Task before reading from the buffer:
                executionCompleted = executing.IsCompleted;

                // Read returns 0 whenever the pipe is empty for now, so this inner loop only
                // drains what has arrived; the outer loop keeps polling until the completion state
                // saved beforehand shows the command had already ended.
                while ((byteCount = stream.Read(buffer, 0, buffer.Length)) > 0)
                    decoder.Write(buffer, 0, byteCount);

                if (executionCompleted)
                    break;

                // Output can reach the callback up to 100 ms after it arrives.
                Thread.Sleep(100);
            }

            decoder.Flush();
        }

        /// <summary>
        /// Trusts the host key where it has the expected hash, of 16 bytes for MD5 or 20 for SHA-1,
        /// or where none is expected, and tells whether it did.
        /// </summary>
        private static bool CheckHostKey(byte[] hostKeyHash, HostKeyEventArgs e)
        {
            if (hostKeyHash != null)
                e.CanTrust = (hostKeyHash.Length == 16 ? MD5.HashData(e.HostKey) : SHA1.HashData(e.HostKey)).SequenceEqual(hostKeyHash);
            return e.CanTrust;
        }

        private SshNetSftpChannel OpenSftpChannel()
        {
            // The transfer channel is a connection of its own, so its host key is checked too.
            var sftp = new SftpClient(this.client.ConnectionInfo);
            sftp.HostKeyReceived += (sender, e) => CheckHostKey(this.hostKeyHash, e);

            sftp.Connect();
            return new SshNetSftpChannel(sftp);
        }
    }
}
