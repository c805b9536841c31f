/*
 * Holds a user name and a SecureString password and turns them into a libssh2 validation or an
 * SSH.NET password method. The password is read only through a temporary unmanaged BSTR copy,
 * which is zeroed and freed once the conversion ends.
 */
using System;
using System.Security;
using System.Text;
using SSHNet = Renci.SshNet;
using Privobex.Ssh.Libssh2;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Ssh
{
    /// <summary>
    /// Defines authentication information for an <see cref="SshSession"/> using a non-empty password.
    /// </summary>
    public sealed class SshPasswordCredentials : SshCredentials
    {
        /// <summary>
        /// Initializes a new <see cref="SshPasswordCredentials"/> instance.
        /// </summary>
        /// <param name="userName">The remote user name.</param>
        /// <param name="password">The remote password.</param>
        public SshPasswordCredentials(string userName, SecureString password)
            : base(userName)
        {
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            this.Password = password;
        }

        /// <summary>
        /// Gets the remote password.
        /// </summary>
        public SecureString Password { get; }

        internal override Task ValidateAsync(Libssh2Session session, CancellationToken cancellationToken)
        {
            // Passes this object to the session's ValidateCredentialsAsync and returns its task.
            return session.ValidateCredentialsAsync(this, cancellationToken);
        }
        unsafe internal override SSHNet.AuthenticationMethod GetAuthenticationMethod()
        {
            var bstr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(this.Password);
            try
            {
                // Counts UTF-8 bytes for exactly Password.Length characters of the BSTR and
                // encodes into a buffer of that size; a one-character password é gives length 2.
                var length = System.Text.Encoding.UTF8.GetByteCount((char*)bstr.ToPointer(), this.Password.Length);
                var buffer = new byte[length];

                fixed (byte* pbuf = buffer)
                    System.Text.Encoding.UTF8.GetBytes((char*)bstr.ToPointer(), this.Password.Length, pbuf, length);

                return new SSHNet.PasswordAuthenticationMethod(this.UserName, buffer);
            }
            finally
            {
                // Runs even when encoding throws, so the unmanaged copy never outlives the call.
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(bstr);
            }
        }
    }
}
