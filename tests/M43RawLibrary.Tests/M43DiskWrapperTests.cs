/*
 * Exercises M43DiskWrapper and its directories against real folders built under a fresh temporary
 * disk path, with one clip per subfolder. MakeClip lays out each clip's frame files and optional
 * fps file. Each test then opens the disk and checks the clip list, file counts, frame rates and
 * frame bytes. The tests pin down one counting rule: fileCount includes the fps file, so a clip
 * that has one reports one more than its frames. xUnit builds a new instance per test and calls
 * Dispose afterwards, which removes that test's folder.
 */
using System;
using System.IO;
using M43RawLibrary;
using Xunit;

namespace M43RawLibrary.Tests
{
    /// <summary>
    /// The library's jobs as MainWindow runs them, on disk folders read by the stand-in under stubs/m43raw.
    /// </summary>
    public class M43DiskWrapperTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder keeps repeated or parallel runs from sharing disk contents. Nothing
        /// creates it until MakeClip runs.
        /// </summary>
        readonly string _diskPath = Path.Combine(Path.GetTempPath(), "m43disk-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Directory.Delete throws on a missing folder. The recursive delete removes the clip
            // folders together with their files.
            if (Directory.Exists(_diskPath))
            {
                Directory.Delete(_diskPath, true);
            }
        }

        /// <summary>
        /// Returns the clip folder path. A null fps writes no fps file, so a test can see the
        /// default rate. D4 padding keeps frame names in numeric order when they are sorted as
        /// text.
        /// </summary>
        string MakeClip(string name, string fps, params byte[][] frames)
        {
            var clipPath = Path.Combine(_diskPath, name);
            Directory.CreateDirectory(clipPath);
            for (var k = 0; k < frames.Length; k++)
            {
                File.WriteAllBytes(Path.Combine(clipPath, $"frame{k:D4}.raw"), frames[k]);
            }
            if (fps != null)
            {
                File.WriteAllText(Path.Combine(clipPath, "fps"), fps);
            }
            return clipPath;
        }

        [Fact]
        public void ListsClipsWithTheirFilesAndFrameRate()
        {
            MakeClip("B002", "23.976", new byte[] { 1 });
            // This clip is created after B002 and its fps has a trailing newline. The list must
            // still come back sorted, and the rate must still parse as 24.
            MakeClip("A001", "24\n", new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 });
            // A plain file at the disk root must not appear as a clip.
            File.WriteAllText(Path.Combine(_diskPath, "NOTE.TXT"), "not a clip");

            using (var disk = new M43DiskWrapper(_diskPath))
            {
                Assert.Equal(new[] { "A001", "B002" }, disk.DirectoryNameList());
                var first = disk.DirectoryNamed("A001");
                // Three frames plus the fps file give 4.
                Assert.Equal(4, first.fileCount());
                Assert.Equal(24.0, first.frameRate());
                var second = disk.DirectoryNamed("B002");
                Assert.Equal(2, second.fileCount());
                Assert.Equal(23.976, second.frameRate());
            }
        }

        [Fact]
        public void FileDataAtGivesEachFrameThenNothingPastTheLastFile()
        {
            var frames = new[] { new byte[] { 0, 1, 2 }, new byte[] { 255 }, new byte[1000] };
            frames[2][999] = 42;
            MakeClip("A001", "25", frames);

            using (var disk = new M43DiskWrapper(_diskPath))
            {
                var dir = disk.DirectoryNamed("A001");
                // The extra counted file is fps, so the frames are indices 0 to 2.
                for (var k = 0; k < dir.fileCount() - 1; k++)
                {
                    Assert.Equal(frames[k], dir.FileDataAt(k));
                }
                // Index fileCount is one past the end. Both it and -1 give null rather than
                // throwing.
                Assert.Null(dir.FileDataAt(dir.fileCount()));
                Assert.Null(dir.FileDataAt(-1));
            }
        }

        [Fact]
        public void FrameLargerThanTheBufferIsNotReturned()
        {
            var clipPath = MakeClip("A001", "25");
            using (var stream = File.Create(Path.Combine(clipPath, "frame0000.raw")))
            {
                // SetLength grows the empty file to one byte past the size the test treats as the
                // buffer's limit, without writing any data.
                stream.SetLength(0x2800000 + 1);
            }

            using (var disk = new M43DiskWrapper(_diskPath))
            {
                Assert.Null(disk.DirectoryNamed("A001").FileDataAt(0));
            }
        }

        [Fact]
        public void UnknownClipAndMissingDiskGiveNothing()
        {
            MakeClip("A001", "25", new byte[] { 1 });

            using (var disk = new M43DiskWrapper(_diskPath))
            {
                Assert.Null(disk.DirectoryNamed("Z999"));
            }
            // A path that does not exist still constructs. The wrapper then lists nothing and
            // finds no clip.
            using (var missing = new M43DiskWrapper(Path.Combine(_diskPath, "absent")))
            {
                Assert.Empty(missing.DirectoryNameList());
                Assert.Null(missing.DirectoryNamed("A001"));
            }
        }

        [Fact]
        public void MissingOrGarbledFpsGivesZeroFrameRate()
        {
            MakeClip("A001", null, new byte[] { 1 }, new byte[] { 2 });
            MakeClip("B002", "fast", new byte[] { 1 });

            using (var disk = new M43DiskWrapper(_diskPath))
            {
                var withoutFps = disk.DirectoryNamed("A001");
                Assert.Equal(0, withoutFps.frameRate());
                // Without an fps file, the count is the two frames alone.
                Assert.Equal(2, withoutFps.fileCount());
                Assert.Equal(0, disk.DirectoryNamed("B002").frameRate());
            }
        }

        [Fact]
        public void DisposedDiskAndDirectoryAnswerNothing()
        {
            MakeClip("A001", "25", new byte[] { 1 });

            var disk = new M43DiskWrapper(_diskPath);
            var dir = disk.DirectoryNamed("A001");
            // Only the directory is disposed here; the disk stays open until below.
            dir.Dispose();
            Assert.Equal(0, dir.fileCount());
            Assert.Equal(0, dir.frameRate());
            Assert.Null(dir.FileDataAt(0));

            disk.Dispose();
            Assert.Null(disk.DirectoryNamed("A001"));
            Assert.Empty(disk.DirectoryNameList());
            // A second Dispose must not throw.
            disk.Dispose();
        }
    }
}
