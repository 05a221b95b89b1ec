using System;
using System.Runtime.InteropServices;

namespace M43RawLibrary
{
    /// <summary>
    /// Opaque native disk object, only ever used through a pointer.
    /// </summary>
    public struct M43RawDisk
    {
    }

    /// <summary>
    /// Opaque native clip directory, owned by its disk, only ever used through a pointer.
    /// </summary>
    public struct M43RawDir
    {
    }

    /// <summary>
    /// The native calls of the camera disk's raw reader (M43Raw.dll on Windows, libM43Raw.so
    /// elsewhere) and the raw native memory that the wrappers own.
    /// </summary>
    public static unsafe class M43Native
    {
        const string Library = "M43Raw";

        #region Native memory

        public static void* @new(uint size)
        {
            return Marshal.AllocHGlobal((int)size).ToPointer();
        }

        public static void delete(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        public static void* malloc(uint size)
        {
            return @new(size);
        }

        public static void free(void* p)
        {
            delete(p);
        }

        #endregion

        #region Disk

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern M43RawDisk* M43DiskCreateWithNameCap(M43RawDisk* storage, sbyte* name);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void M43DiskDestroy(M43RawDisk* disk);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int M43DiskDirectoryCount(M43RawDisk* disk);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern sbyte* M43DiskDirectoryNameAt(M43RawDisk* disk, int index);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern M43RawDir* M43DiskDirectoryNamed(M43RawDisk* disk, sbyte* name);

        #endregion

        #region Directory

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int M43DirFileCount(M43RawDir* dir);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern double M43DirFrameRate(M43RawDir* dir);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int M43DirFileDataAt(M43RawDir* dir, sbyte* buffer, int index);

        #endregion
    }
}
