/*
 * Builds password credentials from the command line, connects through SshSession.ConnectAsync,
 * prints a remote command's output lines and exit code, then writes a file and lists the home
 * directory over the session's SFTP channel. All remote work happens inside the session's using
 * block, so disposing the session at its end also closes the SFTP channel.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Ssh;

namespace Privobex.Ssh.Example
{
    /// <summary>
    /// Connects with a password, runs a command, writes a small file over SFTP and lists its
    /// directory. Arguments: host port user password.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example <host> <port> <user> <password>");
                // Exit code 2 marks wrong usage; failures after this point are not caught and
                // leave Main as exceptions.
                return 2;
            }

            var password = new SecureString();
            foreach (var c in args[3])
                password.AppendChar(c);

            var host = new SshHostAddress(args[0], int.Parse(args[1]));
            using (var session = await SshSession.ConnectAsync(host, new SshPasswordCredentials(args[2], password), CancellationToken.None))
            {
                // Only the output lines are printed; any error lines the command writes are
                // collected in result.Error and left unused.
                var result = await session.ExecuteCommandAsync("uname -a; echo home: $HOME", null, CancellationToken.None);
                foreach (var line in result.Output)
                    Console.WriteLine(line);
                Console.WriteLine("exit code: " + result.ExitCode);

                // Relative paths start in the user's home directory.
                var fileName = "privobex-example.txt";
                using (var stream = await session.Sftp.OpenAsync(fileName, FileAccess.Write, FileMode.Create))
                {
                    var bytes = Encoding.UTF8.GetBytes("written by the Privobex.Ssh example\n");
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }

                foreach (var file in await session.Sftp.ListDirectoryAsync("."))
                    Console.WriteLine(file.FullName + " " + file.Size + " bytes");
            }

            return 0;
        }
    }
}
