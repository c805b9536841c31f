/*
 * Runs each scenario against a test server through both back ends, libssh2 and SSH.NET, checking
 * login, refusal of a wrong password or host key, command output, error text, exit codes,
 * environment variables, cancellation and disposal. Two facts need no server: they load the native
 * imports and feed bytes to LineDecoder directly. Two tests race their task against a delay, so a
 * hang fails instead of stalling the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Ssh.Libssh2;
using Xunit;

namespace Privobex.Ssh.Tests
{
    public class SessionTests
    {
        [Theory]
        [InlineData(TestServer.Libssh2, "password")]
        [InlineData(TestServer.Libssh2, "key")]
        [InlineData(TestServer.Libssh2, "key with passphrase")]
        [InlineData(TestServer.SshNet, "password")]
        [InlineData(TestServer.SshNet, "key")]
        [InlineData(TestServer.SshNet, "key with passphrase")]
        public async Task ConnectAsync_LogsInWithEachKindOfCredentials(string backEnd, string kind)
        {
            var credentials = kind == "password" ? TestServer.Password() : TestServer.Key(kind == "key with passphrase");

            using (var session = await TestServer.ConnectAsync(backEnd, credentials))
            {
                var result = await session.ExecuteCommandAsync("id -un", null, CancellationToken.None);

                // The single expected line shows that the trailing newline of the output adds no
                // empty line: LineDecoder emits a line at each "\n", and Flush emits only a
                // non-empty rest.
                Assert.Equal(new[] { TestServer.UserName }, result.Output);
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task ConnectAsync_RefusesWrongPassword(string backEnd)
        {
            var refused = Assert.ThrowsAnyAsync<Exception>(() => TestServer.ConnectAsync(backEnd, TestServer.Password("not the password")));

            // If the 30-second delay finishes first, Assert.Same fails; awaiting refused
            // afterwards surfaces the assertion's own failure when no exception was thrown.
            Assert.Same(refused, await Task.WhenAny(refused, Task.Delay(TimeSpan.FromSeconds(30))));
            await refused;
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task ConnectAsync_ChecksHostKeyHash(string backEnd)
        {
            // The host key blob is the base64 field of the public key file.
            var blob = Convert.FromBase64String(File.ReadAllText(TestServer.KeyFile("ssh_host_ed25519_key.pub")).Split(' ')[1]);

            // MD5 gives 16 bytes and SHA-1 gives 20; the libssh2 back end picks MD5 for a hash
            // length of 16 and SHA-1 otherwise, so both hash types are checked.
            foreach (var hash in new[] { MD5.HashData(blob), SHA1.HashData(blob) })
            {
                // SSH.NET's SFTP channel is a connection of its own, checked the same way.
                using (var session = await TestServer.ConnectAsync(backEnd, hostKeyHash: hash))
                    await session.Sftp.GetFileInfoAsync("/");

                // Flipping the low bit of the first byte makes the expected hash differ from the
                // server's key, so connecting must fail with AuthenticationException.
                hash[0] ^= 1;
                await Assert.ThrowsAsync<AuthenticationException>(() => TestServer.ConnectAsync(backEnd, hostKeyHash: hash));
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task ExecuteCommandAsync_CollectsOutputErrorAndExitCode(string backEnd)
        {
            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                // In the libssh2 back end, exit code 3 is read only after the channel closes,
                // since the exit status may arrive after the end of the command's data.
                var result = await session.ExecuteCommandAsync("echo out; echo err >&2; exit 3", null, CancellationToken.None);

                Assert.Equal(new[] { "out" }, result.Output);
                Assert.Equal(new[] { "err" }, result.Error);
                Assert.Equal(3, result.ExitCode);
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task ExecuteCommandAsync_StreamsLinesInOrder(string backEnd)
        {
            var output = new List<string>();
            var error = new List<string>();

            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                // 3000 lines take many reads, so lines cut between reads must be rejoined, while
                // the error lines test the error stream beside a busy output stream.
                var exitCode = await session.ExecuteCommandAsync("seq 1 3000; echo e1 >&2; echo e2 >&2", null, output.Add, error.Add, CancellationToken.None);

                Assert.Equal(0, exitCode);
            }
            Assert.Equal(Enumerable.Range(1, 3000).Select(i => i.ToString()), output);
            Assert.Equal(new[] { "e1", "e2" }, error);
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task ExecuteCommandAsync_PassesEnvironmentVariables(string backEnd)
        {
            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                var variables = new Dictionary<string, string> { { "PRIVOBEX_X", "value 1" }, { "PRIVOBEX_Y", "it's $HOME" } };
                var result = await session.ExecuteCommandAsync("echo \"$PRIVOBEX_X\"; echo \"$PRIVOBEX_Y\"", variables, CancellationToken.None);

                // "it's $HOME" comes back literally: the value travels as an environment variable,
                // and expanding "$PRIVOBEX_Y" in double quotes does not expand the $HOME inside
                // it.
                Assert.Equal(new[] { "value 1", "it's $HOME" }, result.Output);
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task ExecuteCommandAsync_CancellationStopsCommand(string backEnd)
        {
            var session = await TestServer.ConnectAsync(backEnd);
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
            {
                var started = DateTime.UtcNow;
                // The token fires after 500 ms while sleep would take 60 s; ThrowsAnyAsync also
                // accepts a TaskCanceledException, which derives from OperationCanceledException.
                var cancelled = Assert.ThrowsAnyAsync<OperationCanceledException>(() => session.ExecuteCommandAsync("sleep 60", null, cancellation.Token));

                // A hang fails here rather than holding up the run.
                Assert.Same(cancelled, await Task.WhenAny(cancelled, Task.Delay(TimeSpan.FromSeconds(10))));
                await cancelled;

                // The session goes on working after a cancelled command.
                Assert.Equal(0, (await session.ExecuteCommandAsync("true", null, CancellationToken.None)).ExitCode);
                session.Dispose();
                // Ten seconds is far below the 60-second sleep, so neither the cancelled call, the
                // next command nor Dispose waited for the sleep to end.
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task Dispose_ClosesSftpAndIsRepeatable(string backEnd)
        {
            var session = await TestServer.ConnectAsync(backEnd);
            var sftp = session.Sftp;
            await sftp.ListDirectoryAsync("/");

            session.Dispose();
            session.Dispose();

            await Assert.ThrowsAsync<ObjectDisposedException>(() => sftp.ListDirectoryAsync("/"));
        }

        [Fact]
        public void NativeMethods_EveryImportResolves()
        {
            // The static constructor maps the library's name; an entry point libssh2 does not
            // export throws here.
            RuntimeHelpers.RunClassConstructor(typeof(NativeMethods).TypeHandle);
            // PrelinkAll binds each P/Invoke method of NativeMethods now, so an entry point
            // missing from the loaded library fails this test rather than a later call.
            Marshal.PrelinkAll(typeof(NativeMethods));
        }

        [Fact]
        public void LineDecoder_SplitsLinesAcrossWrites()
        {
            var lines = new List<string>();
            var decoder = new LineDecoder(lines.Add, Encoding.UTF8);
            var bytes = Encoding.UTF8.GetBytes("\u00e9a\r\nb\n\nlast");

            // The first write ends inside the two bytes of "\u00e9".
            decoder.Write(bytes, 0, 1);
            decoder.Write(bytes, 1, bytes.Length - 1);
            Assert.Equal(new[] { "\u00e9a", "b", "" }, lines);

            // Until Flush, "last" stays in the line buffer because no "\n" followed it.
            decoder.Flush();
            Assert.Equal(new[] { "\u00e9a", "b", "", "last" }, lines);
        }
    }
}
