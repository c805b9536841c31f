using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Privobex.Ssh
{
    /// <summary>
    /// Represents the result of a remote ssh command
    /// </summary>
    [Serializable]
    public sealed class SshCommandResult
    {
        /// <summary>
        /// The lists are wrapped, not copied, so later changes to them by the creator would show
        /// through Output and Error. Null lists throw.
        /// </summary>
        internal SshCommandResult(int exitCode, List<string> output, List<string> error)
        {
            this.ExitCode = exitCode;
            this.Output = output.AsReadOnly();
            this.Error = error.AsReadOnly();
        }

        /// <summary>
        /// Gets the exit code of the remote ssh command
        /// </summary>
        public int ExitCode { get; }
        /// <summary>
        /// Gets an array of the remote ssh command's output
        /// </summary>
        public ReadOnlyCollection<string> Output { get; }
        /// <summary>
        /// Gets an array of the remote ssh command's error text
        /// </summary>
        public ReadOnlyCollection<string> Error { get; }
    }
}
