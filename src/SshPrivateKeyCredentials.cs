using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Ssh.Libssh2;
using SSHNet = Renci.SshNet;

namespace Privobex.Ssh
{
    /// <summary>
    /// Defines authentication information for an <see cref="SshSession"/> using a public/private key-pair.
    /// </summary>
    public sealed class SshPrivateKeyCredentials : SshCredentials
    {
        /// <summary>
        /// Initializes a new <see cref="SshPrivateKeyCredentials"/> instance.
        /// </summary>
        /// <param name="userName">The remote user name.</param>
        /// <param name="privateKey">The contents of the SSH private key file.</param>
        /// <param name="passphrase">The SSH key file passphrase, or null if the key is unencrypted.</param>
        public SshPrivateKeyCredentials(string userName, byte[] privateKey, SecureString passphrase)
            : base(userName)
        {
            if (privateKey == null)
                throw new ArgumentNullException(nameof(privateKey));

            this.PrivateKey = privateKey;
            this.Passphrase = passphrase;
        }
        /// <summary>
        /// Initializes a new <see cref="SshPrivateKeyCredentials"/> instance.
        /// </summary>
        /// <param name="userName">The remote user name.</param>
        /// <param name="privateKey">The contents of the SSH private key file.</param>
        public SshPrivateKeyCredentials(string userName, byte[] privateKey)
            : this(userName, privateKey, null)
        {
        }

        /// <summary>
        /// Gets the contents of the SSH private key file.
        /// </summary>
        public byte[] PrivateKey { get; }
        /// <summary>
        /// Gets the SSH private key passphrase, or null if the key is unencrypted.
        /// </summary>
        public SecureString Passphrase { get; }

        internal override Task ValidateAsync(Libssh2Session session, CancellationToken cancellationToken)
        {
            return session.ValidateCredentialsAsync(this, cancellationToken);
        }
        unsafe internal override SSHNet.AuthenticationMethod GetAuthenticationMethod()
        {
            string passCode = null;

            // An empty passphrase is treated the same as none, and passCode stays null.
            if (this.Passphrase != null && this.Passphrase.Length > 0)
            {
                var bstr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(this.Passphrase);
                try
                {
                    // This creates a managed string copy of the passphrase, because PrivateKeyFile
                    // takes a string.
                    passCode = new string((char*)bstr.ToPointer(), 0, this.Passphrase.Length);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(bstr);
                }
            }

            // The key bytes are wrapped in a read-only stream, so PrivateKeyFile cannot change
            // them.
            return new SSHNet.PrivateKeyAuthenticationMethod(this.UserName, new SSHNet.PrivateKeyFile(new MemoryStream(this.PrivateKey, false), passCode));
        }
    }
}
