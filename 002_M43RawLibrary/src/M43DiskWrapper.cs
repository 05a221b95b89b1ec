/*
 * Wraps a native disk handle: the constructor allocates it with the native allocator and
 * initializes it from an ANSI copy of the name, the lookup methods pass it to native calls, and
 * Dispose destroys and deletes it. Directory lookups return wrappers around the raw directory
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace M43RawLibrary
{
    public unsafe partial class M43DiskWrapper : IDisposable
    {
        M43RawDisk* _disk;
        
        public M43DiskWrapper(String name)
        {
            M43RawDisk* disk = (M43RawDisk*)M43Native.@new(52u);
            try
            {
                // If allocation returned null, _disk stays null, and every method then returns
                // null or an empty list.
                _disk = (disk != null) ? M43Native.M43DiskCreateWithNameCap(disk, (sbyte*)Marshal.StringToHGlobalAnsi(name).ToPointer()) : null;
            }
            catch
            {
                // The raw allocation is freed only when initialization throws, and the exception
                // is rethrown.
                M43Native.delete(disk);
                throw;
            }
        }

        public M43DirectoryWrapper DirectoryNamed(string name)
        {
            if (_disk == null) return null;

            IntPtr nameAnsi = Marshal.StringToHGlobalAnsi(name);
            M43RawDir* dir = M43Native.M43DiskDirectoryNamed(_disk, (sbyte*)nameAnsi.ToPointer());
            Marshal.FreeHGlobal(nameAnsi);
            if (dir == null)
            {
                return null;
            }

            return new M43DirectoryWrapper(dir);
        }

        public string[] DirectoryNameList()
        {
            // A disk that failed to open yields an empty array, not null.
            if (_disk == null) return new string[0];

            int count = M43Native.M43DiskDirectoryCount(_disk);
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = Marshal.PtrToStringAnsi((IntPtr)M43Native.M43DiskDirectoryNameAt(_disk, i));
            }
            return names;
        }

        void releaseUnmanagedResources()
        {
            if (_disk == null) return;

            // Destroy runs before delete. Nulling the pointer makes a second Dispose do nothing.
            M43Native.M43DiskDestroy(_disk);
            M43Native.delete(_disk);
            _disk = null;
        }

        protected virtual void Dispose(bool disposing)
        {
			// If disposing equals true, dispose all managed
			// and unmanaged resources.
			if(disposing)
			{
				releaseUnmanagedResources();
			}
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
		GC.SuppressFinalize(this);
        }

        #endregion
    }
}
