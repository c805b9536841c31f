/*
 * Gives the tests connection settings and helpers read from environment variables whose names
 * start with PRIVOBEX_SSH_, failing with InvalidOperationException when one is unset. Host,
 * Password and Key build the address and credentials from those settings, ConnectAsync picks the
 * back end by name, and Stat runs the local stat command so tests can compare server results with
 * the disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Ssh.SshNet;

namespace Privobex.Ssh.Tests
{
    /// <summary>
    /// The sshd that tests/start-sshd.sh starts, found through the settings the README's test
    /// command exports.
    /// </summary>
    internal static class TestServer
    {
        /// <summary>
        /// ConnectAsync sends any value other than SshNet through SshSession, so these two names
        /// pick the back end.
        /// </summary>
        public const string Libssh2 = "libssh2";
        public const string SshNet = "SSH.NET";

        public static string UserName => Setting("USER");

        public static SshHostAddress Host(byte[] hostKeyHash = null)
        {
            // PORT must hold an integer, or int.Parse throws FormatException.
            return new SshHostAddress(Setting("HOST"), int.Parse(Setting("PORT")), hostKeyHash);
        }

        public static SshCredentials Password(string password = null)
        {
            // A null argument falls back to the PASSWORD setting; any other value is used as
            // given.
            return new SshPasswordCredentials(UserName, Secure(password ?? Setting("PASSWORD")));
        }

        public static SshCredentials Key(bool withPassphrase)
        {
            var privateKey = File.ReadAllBytes(KeyFile(withPassphrase ? "id_ed25519_passphrase" : "id_ed25519"));
            // Only the passphrase-protected key gets a passphrase, taken from the PASSWORD
            // setting; the plain key passes null.
            return new SshPrivateKeyCredentials(UserName, privateKey, withPassphrase ? Secure(Setting("PASSWORD")) : null);
        }

        public static string KeyFile(string name)
        {
            return Path.Combine(Setting("KEYS"), name);
        }

        /// <summary>
        /// Connects through the public entry point (libssh2 here) or straight to the SSH.NET back end.
        /// </summary>
        public static Task<SshSession> ConnectAsync(string backEnd, SshCredentials credentials = null, byte[] hostKeyHash = null)
        {
            if (backEnd == SshNet)
                return SshNetSession.ConnectAsync(Host(hostKeyHash), credentials ?? Password(), CancellationToken.None);
            else
                return SshSession.ConnectAsync(Host(hostKeyHash), credentials ?? Password(), CancellationToken.None);
        }

        /// <summary>
        /// What the local stat command prints for the path in the given format.
        /// </summary>
        public static string Stat(string format, string path)
        {
            // The arguments go as a list, so a path with spaces stays one argument.
            using (var stat = Process.Start(new ProcessStartInfo("stat", new[] { "-c", format, path }) { RedirectStandardOutput = true }))
            {
                // Output is read to the end before WaitForExit so a full pipe cannot stall stat,
                // and Trim drops the trailing newline.
                var output = stat.StandardOutput.ReadToEnd().Trim();
                stat.WaitForExit();
                return output;
            }
        }

        private static string Setting(string name)
        {
            return Environment.GetEnvironmentVariable("PRIVOBEX_SSH_" + name)
                ?? throw new InvalidOperationException("PRIVOBEX_SSH_" + name + " is not set; run the tests with the README's test command.");
        }

        private static SecureString Secure(string value)
        {
            var secure = new SecureString();
            // Each character is appended in turn; an empty value gives an empty SecureString.
            foreach (var c in value)
                secure.AppendChar(c);
            return secure;
        }
    }
}
