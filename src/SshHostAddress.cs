using System;

namespace Privobex.Ssh
{
    /// <summary>
    /// Represents an address for a remote system accessed via an <see cref="SshSession"/>.
    /// </summary>
    [Serializable]
    public sealed class SshHostAddress
    {
        /// <summary>
        /// Initializes a new <see cref="SshHostAddress"/> instance.
        /// </summary>
        /// <param name="hostName">The host name or IP address of the remote system.</param>
        /// <param name="port">The ssh connection port.</param>
        /// <param name="hostKeyHash">The expected MD5 or SHA1 hash of the remote system's 
        /// SSH host key, or null to not perform host key validation.</param>
        public SshHostAddress(string hostName, int port, byte[] hostKeyHash)
        {
            // Blank host names are rejected as well as null ones.
            if (string.IsNullOrWhiteSpace(hostName))
                throw new ArgumentNullException(nameof(hostName));
            // The valid port range is 1 to 65535.
            if (port <= 0 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port));

            this.HostName = hostName;
            this.Port = port;

            if (hostKeyHash != null)
            {
                // Only MD5 (16 bytes) and SHA-1 (20 bytes) digest lengths are accepted. The array
                // is stored by reference, not copied.
                if (hostKeyHash.Length != 16 && hostKeyHash.Length != 20)
                    throw new ArgumentException("Host key hash must be either 16 bytes (for MD5) or 20 bytes (for SHA1).");

                this.HostKeyHash = hostKeyHash;
            }
        }
        /// <summary>
        /// Initializes a new <see cref="SshHostAddress"/> instance using the default ssh port.
        /// </summary>
        /// <param name="hostName">The host name or IP address of the remote system.</param>
        /// <param name="hostKeyHash">The expected MD5 or SHA1 hash of the remote system's 
        /// SSH host key, or null to not perform host key validation.</param>
        public SshHostAddress(string hostName, byte[] hostKeyHash)
            : this(hostName, 22, hostKeyHash)
        {
        }
        /// <summary>
        /// Initializes a new <see cref="SshHostAddress"/> instance without host key validation.
        /// </summary>
        /// <param name="hostName">The host name or IP address of the remote system.</param>
        /// <param name="port">The ssh connection port.</param>
        public SshHostAddress(string hostName, int port)
            : this(hostName, port, null)
        {
        }
        /// <summary>
        /// Initializes a new <see cref="SshHostAddress"/> without host key validation, using the default ssh port.
        /// </summary>
        /// <param name="hostName">The host name or IP address of the remote system.</param>
        public SshHostAddress(string hostName)
            : this(hostName, 22, null)
        {
        }

        /// <summary>
        /// Gets the remote system's host name.
        /// </summary>
        public string HostName { get; }
        /// <summary>
        /// Gets the remote system's ssh port.
        /// </summary>
        public int Port { get; }
        /// <summary>
        /// Gets the expected host key hash (a 16-byte MD5 hash or a 20-byte SHA-1 hash) of the remote system,
        /// or null if no host key validation will be performed.
        /// </summary>
        public byte[] HostKeyHash { get; }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // The default port 22 is left out, so the string stays short. Any other port is shown
            // as "host:port".
            if (this.Port == 22)
                return this.HostName;
            else
                return this.HostName + ":" + this.Port.ToString();
        }
    }
}
