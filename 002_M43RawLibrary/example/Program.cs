using System;
using M43RawLibrary;

namespace M43RawExample
{
    /// <summary>
    /// Prints one line per clip of a disk: its name, frames, frame rate and first frame's size.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: M43RawExample DISK");
                return 2;
            }

            using (var disk = new M43DiskWrapper(args[0]))
            {
                foreach (var name in disk.DirectoryNameList())
                {
                    var dir = disk.DirectoryNamed(name);
                    var firstFrame = dir.FileDataAt(0);
                    Console.WriteLine("{0}: {1} frames, {2} fps, first frame {3} bytes",
                        name, dir.fileCount() - 1, dir.frameRate(), firstFrame == null ? 0 : firstFrame.Length);
                }
            }
            return 0;
        }
    }
}
