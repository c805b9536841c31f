using System;
using System.IO;

namespace Privobex.Ssh
{
    /// <summary>
    /// The exception thrown when the SFTP server answers a request with an error status.
    /// </summary>
    public sealed class SftpException : IOException
    {
        internal SftpException(string message, int sftpErrorCode)
            : base(message + " (SFTP status " + sftpErrorCode.ToString() + ")")
        {
            this.SftpErrorCode = sftpErrorCode;
        }

        /// <summary>
        /// Gets the SFTP status code of the failed request, for example 2 for no such file.
        /// </summary>
        public int SftpErrorCode { get; }
    }
}
