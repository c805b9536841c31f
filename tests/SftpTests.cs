/*
 * Runs each SFTP operation test once per back end name from TestServer against an sshd on this
 * machine, then checks the result straight on the local disk with File, Directory and the stat
 * command. xUnit builds a new instance for every test, so the constructor gives each test its own
 * empty temp folder, opened to every user, and Dispose removes it with all contents afterwards.
 * Tests set up files either locally or through the session, then compare bytes, sizes, modes and
 * times from both sides. Where the two back ends behave differently, the test branches on the back
 * end name.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Privobex.Ssh.Tests
{
    /// <summary>
    /// Each SFTP job over both back ends. The server runs on this machine, so each test checks
    /// the local file system in a fresh folder that the test user may write to.
    /// </summary>
    public class SftpTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (32 hex digits, no dashes) keeps separate test instances and
        /// leftover runs from sharing a folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "privobex-" + Guid.NewGuid().ToString("N"));

        public SftpTests()
        {
            Directory.CreateDirectory(this.folder);
            // Convert.ToInt32 with base 8 reads "777" as octal, which is 511: read, write and
            // search for owner, group and others, so the login used over SSH can write here.
            File.SetUnixFileMode(this.folder, (UnixFileMode)Convert.ToInt32("777", 8));
        }

        public void Dispose()
        {
            // The recursive delete also removes whatever the test left inside, such as the "-new"
            // file or the a/b tree.
            Directory.Delete(this.folder, true);
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task OpenAsync_WritesReadsAndAppends(string backEnd)
        {
            var path = Path.Combine(this.folder, "file");

            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                // FromDecimal(640) takes the octal digits as written, so stat's %a, which prints
                // the mode in octal, should give "640" back.
                using (var stream = await session.Sftp.OpenAsync(path, FileAccess.Write, FileMode.Create, PosixFileMode.FromDecimal(640)))
                {
                    // The sync and async writes are mixed so both paths of the stream are covered,
                    // and disposing the stream must leave all five bytes on disk.
                    stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    await stream.WriteAsync(new byte[] { 4, 5 }, 0, 2);
                }
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(path));
                Assert.Equal("640", TestServer.Stat("%a", path));

                using (var stream = await session.Sftp.OpenAsync(path, FileAccess.Read, FileMode.Open))
                {
                    var buffer = new byte[5];
                    // The five bytes are read in two steps of 2 and 3 into one buffer, so each
                    // call must return exactly the count asked for.
                    Assert.Equal(2, stream.Read(buffer, 0, 2));
                    Assert.Equal(3, await stream.ReadAsync(buffer, 2, 3));
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, buffer);
                }

                using (var stream = await session.Sftp.OpenAsync(path, FileAccess.Write, FileMode.Append))
                    stream.Write(new byte[] { 6 }, 0, 1);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, File.ReadAllBytes(path));

                // CreateNew refuses a file that exists and leaves it whole.
                await Assert.ThrowsAnyAsync<Exception>(() => session.Sftp.OpenAsync(path, FileAccess.Write, FileMode.CreateNew));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, File.ReadAllBytes(path));
                (await session.Sftp.OpenAsync(path + "-new", FileAccess.Write, FileMode.CreateNew)).Dispose();
                Assert.True(File.Exists(path + "-new"));
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task Stream_SeekLengthAndSetLengthAgreeWithDisk(string backEnd)
        {
            var path = Path.Combine(this.folder, "file");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5 });
            // Mode 666 lets the server side open this file for both reading and writing.
            File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32("666", 8));

            using (var session = await TestServer.ConnectAsync(backEnd))
            using (var stream = await session.Sftp.OpenAsync(path, FileAccess.ReadWrite, FileMode.Open))
            {
                Assert.Equal(5, stream.Length);
                // SSH.NET 2020.0.2's own stream counts an offset from the end the wrong way.
                Assert.Equal(3, backEnd == TestServer.Libssh2 ? stream.Seek(-2, SeekOrigin.End) : stream.Seek(3, SeekOrigin.Begin));
                // Offset 3 holds the fourth byte, value 4, and reading it moves Position to 4.
                Assert.Equal(4, stream.ReadByte());
                Assert.Equal(4, stream.Position);

                stream.Position = 1;
                stream.WriteByte(9);
                // After writing 9 at offset 1 the content is 1,9,3,4,5; SetLength(3) cuts it to
                // 1,9,3.
                stream.SetLength(3);
                Assert.Equal(3, stream.Length);
                // Flush comes before the local read so any data the stream still holds reaches the
                // file while it is open.
                stream.Flush();
                Assert.Equal(new byte[] { 1, 9, 3 }, File.ReadAllBytes(path));
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task ListDirectoryAsync_ListsFilesAndFolders(string backEnd)
        {
            // A seven-byte file with octal mode 604 and an empty subfolder give two entries of
            // known size, kind and mode.
            File.WriteAllBytes(Path.Combine(this.folder, "file"), new byte[7]);
            File.SetUnixFileMode(Path.Combine(this.folder, "file"), (UnixFileMode)Convert.ToInt32("604", 8));
            Directory.CreateDirectory(Path.Combine(this.folder, "sub"));

            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                // Sorting by FullName fixes the order whatever order the server lists in; "file"
                // sorts before "sub".
                var entries = (await session.Sftp.ListDirectoryAsync(this.folder)).OrderBy(e => e.FullName).ToList();

                // Exactly two names are expected, so the listing must leave out "." and "..", and
                // FullName must join folder and name with "/".
                Assert.Equal(new[] { this.folder + "/file", this.folder + "/sub" }, entries.Select(e => e.FullName));
                Assert.Equal(7, entries[0].Size);
                Assert.True(entries[0].IsRegularFile && !entries[0].IsDirectory);
                Assert.True(entries[1].IsDirectory && !entries[1].IsRegularFile);

                // SSH.NET's file information carries no mode, and it reports a missing folder in
                // its own exception.
                if (backEnd == TestServer.Libssh2)
                {
                    // DecimalValue reads the octal mode digits as a decimal number, so the file's
                    // octal 604 shows as 604.
                    Assert.Equal(604, entries[0].Mode.DecimalValue);
                    await Assert.ThrowsAsync<DirectoryNotFoundException>(() => session.Sftp.ListDirectoryAsync(this.folder + "/missing"));
                }
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task GetFileInfoAsync_MatchesStat(string backEnd)
        {
            var path = Path.Combine(this.folder, "file");
            File.WriteAllBytes(path, new byte[300]);
            // The time has whole seconds only, so the exact compare below does not depend on
            // sub-second precision.
            File.SetLastWriteTimeUtc(path, new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc));

            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                var info = await session.Sftp.GetFileInfoAsync(path);

                // stat's "%s %u %g" prints size, owner uid and group gid joined by spaces, and the
                // SFTP attributes are joined the same way.
                Assert.Equal(TestServer.Stat("%s %u %g", path), info.Size + " " + info.Uid + " " + info.Gid);
                Assert.Equal(new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc), info.ModifiedTime);
                if (backEnd == TestServer.Libssh2)
                    Assert.Equal(TestServer.Stat("%a", path), info.Mode.DecimalValue.ToString());
                // A missing path must surface as FileNotFoundException from both back ends.
                await Assert.ThrowsAsync<FileNotFoundException>(() => session.Sftp.GetFileInfoAsync(path + "-missing"));
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task SetFileInfoAsync_SetsModifiedTimeAndMode(string backEnd)
        {
            var path = Path.Combine(this.folder, "file");

            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                (await session.Sftp.OpenAsync(path, FileAccess.Write, FileMode.Create)).Dispose();
                // The file is created empty, then time and mode are set together in one call.
                await session.Sftp.SetFileInfoAsync(path, new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), PosixFileMode.FromDecimal(751));
            }

            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(path));
            // Mode 751 must reach the disk for both back ends, even though SSH.NET's mode is not
            // read back in the listing test.
            Assert.Equal("751", TestServer.Stat("%a", path));
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task CreateAndDelete_DirectoriesAndFiles(string backEnd)
        {
            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                await session.Sftp.CreateDirectoryAsync(this.folder + "/default");
                await session.Sftp.CreateDirectoryAsync(this.folder + "/private", PosixFileMode.FromDecimal(700));
                // A folder made without a mode must end up as 755 on both back ends.
                Assert.Equal("755", TestServer.Stat("%a", this.folder + "/default"));

                // SSH.NET passes no mode and creates missing parents; libssh2 refuses those.
                if (backEnd == TestServer.SshNet)
                {
                    await session.Sftp.CreateDirectoryAsync(this.folder + "/a/b");
                    Assert.True(Directory.Exists(this.folder + "/a/b"));
                }
                else
                {
                    // libssh2 must keep the explicit 700, and it fails with SftpException when the
                    // parent "a" is missing.
                    Assert.Equal("700", TestServer.Stat("%a", this.folder + "/private"));
                    await Assert.ThrowsAsync<SftpException>(() => session.Sftp.CreateDirectoryAsync(this.folder + "/a/b"));
                }

                File.WriteAllText(this.folder + "/default/file", "x");
                // The file goes first because a folder must be empty before it can be deleted.
                await session.Sftp.DeleteFileAsync(this.folder + "/default/file");
                await session.Sftp.DeleteDirectoryAsync(this.folder + "/default");
                Assert.False(Directory.Exists(this.folder + "/default"));

                // Deleting what is not there completes without error.
                await session.Sftp.DeleteFileAsync(this.folder + "/default/file");
                await session.Sftp.DeleteDirectoryAsync(this.folder + "/default");
            }
        }

        [Theory]
        [InlineData(TestServer.Libssh2)]
        [InlineData(TestServer.SshNet)]
        public async Task RenameAsync_MovesAndOverwrites(string backEnd)
        {
            File.WriteAllText(this.folder + "/a", "a");
            File.WriteAllText(this.folder + "/b", "b");
            File.SetUnixFileMode(this.folder + "/b", (UnixFileMode)Convert.ToInt32("666", 8));

            using (var session = await TestServer.ConnectAsync(backEnd))
            {
                // With the overwrite flag false and no "c" yet, the rename is a plain move.
                await session.Sftp.RenameAsync(this.folder + "/a", this.folder + "/c", false);
                Assert.Equal("a", File.ReadAllText(this.folder + "/c"));
                Assert.False(File.Exists(this.folder + "/a"));

                // With the flag true, the existing "b" is replaced by "c", whose content is "a".
                await session.Sftp.RenameAsync(this.folder + "/c", this.folder + "/b", true);
                Assert.Equal("a", File.ReadAllText(this.folder + "/b"));
                Assert.False(File.Exists(this.folder + "/c"));
            }
        }

        [Fact]
        public async Task Dispose_ClosesOpenStreams()
        {
            // Only the libssh2 back end is tested here, through the public entry point.
            var session = await TestServer.ConnectAsync(TestServer.Libssh2);
            var stream = await session.Sftp.OpenAsync(this.folder + "/file", FileAccess.Write, FileMode.Create);

            // The session is disposed, not the stream, yet the stream must become unusable.
            session.Dispose();

            Assert.Throws<ObjectDisposedException>(() => stream.Write(new byte[1], 0, 1));
            // The Sftp property itself also throws once the session is disposed.
            Assert.Throws<ObjectDisposedException>(() => session.Sftp);
        }
    }
}
