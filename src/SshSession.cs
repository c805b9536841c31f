using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Ssh.Libssh2;
using Privobex.Ssh.SshNet;

namespace Privobex.Ssh
{
    /// <summary>
    /// Represents a connection to a remote system, over which commands run and files are
    /// transferred.
    /// </summary>
    public abstract class SshSession : IDisposable
    {
        /// <summary>
        /// The internal constructor keeps callers outside this assembly from deriving their own
        /// session types.
        /// </summary>
        internal SshSession()
        {
        }

        /// <summary>
        /// Gets the SFTP channel of this session, opened on first use.
        /// </summary>
        public abstract SftpChannel Sftp { get; }

        /// <summary>
        /// Connects to a remote system and authenticates. The libssh2 back end is used; where the
        /// native libssh2 library cannot be loaded, the SSH.NET back end is used instead.
        /// </summary>
        /// <param name="host">The address of the remote system.</param>
        /// <param name="credentials">The credentials to authenticate with.</param>
        /// <param name="cancellationToken">Token to cancel connecting.</param>
        /// <returns>Task which produces the connected session when complete.</returns>
        public static async Task<SshSession> ConnectAsync(SshHostAddress host, SshCredentials credentials, CancellationToken cancellationToken)
        {
            try
            {
                return await Libssh2Session.ConnectAsync(host, credentials, cancellationToken).ConfigureAwait(false);
            }
            catch (TypeInitializationException ex) when (ex.InnerException is DllNotFoundException)
            {
                return await SshNetSession.ConnectAsync(host, credentials, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs a command on the remote system, handing on its output and error text line by line.
        /// </summary>
        /// <param name="command">The command line to run.</param>
        /// <param name="environmentVariables">Environment variables for the command, or null.</param>
        /// <param name="outputDataReceived">Called with each line of the command's output.</param>
        /// <param name="errorDataReceived">Called with each line of the command's error text.</param>
        /// <param name="cancellationToken">Token to stop the command.</param>
        /// <returns>Task which produces the command's exit code when complete.</returns>
        public abstract Task<int> ExecuteCommandAsync(
            string command,
            IReadOnlyDictionary<string, string> environmentVariables,
            Action<string> outputDataReceived,
            Action<string> errorDataReceived,
            CancellationToken cancellationToken);

        /// <summary>
        /// Runs a command on the remote system and collects its output and error text.
        /// </summary>
        /// <param name="command">The command line to run.</param>
        /// <param name="environmentVariables">Environment variables for the command, or null.</param>
        /// <param name="cancellationToken">Token to stop the command.</param>
        /// <returns>Task which produces the command's exit code, output and error lines.</returns>
        public async Task<SshCommandResult> ExecuteCommandAsync(string command, IReadOnlyDictionary<string, string> environmentVariables, CancellationToken cancellationToken)
        {
            var output = new List<string>();
            var error = new List<string>();
            var exitCode = await this.ExecuteCommandAsync(command, environmentVariables, output.Add, error.Add, cancellationToken).ConfigureAwait(false);

            return new SshCommandResult(exitCode, output, error);
        }

        /// <summary>
        /// Closes the session, its SFTP channel and its open streams.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
