/*
 * Base for the two ways of authenticating, each able to validate itself on a Libssh2Session or
 * produce an SSH.NET authentication method.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Ssh.Libssh2;
using SSHNet = Renci.SshNet;

namespace Privobex.Ssh
{
    /// <summary>
    /// Abstracts authentication information for an <see cref="SshSession"/>
    /// </summary>
    public abstract class SshCredentials
    {
        internal abstract Task ValidateAsync(Libssh2Session session, CancellationToken cancellationToken);
        internal abstract SSHNet.AuthenticationMethod GetAuthenticationMethod();

        internal SshCredentials(string userName)
        {
            // Empty user names are rejected together with null, both as ArgumentNullException.
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentNullException(nameof(userName));

            this.UserName = userName;
        }

        public string UserName { get; }
    }
}
