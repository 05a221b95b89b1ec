using System;
using System.Runtime.InteropServices;

namespace M43RawLibrary
{	
    /// <summary>
    /// Wraps a native directory pointer. After Dispose the pointer is null, so every member returns
    /// 0 or null instead of calling native code.
    /// </summary>
    public unsafe class M43DirectoryWrapper : IDisposable
    {
        M43RawDir* _dir;

        public M43DirectoryWrapper(M43RawDir* dir)
        {
            this._dir = dir;
        }

        void releaseUnmanagedResources()
        {
            _dir = null;
        }

        public int fileCount()
        {
            if (_dir != null)
            {
                return M43Native.M43DirFileCount(_dir);
            }
            return 0;
        }

        public double frameRate()
        {
            if (_dir != null)
            {
                return M43Native.M43DirFrameRate(_dir);
            }
            return 0;
        }

        public byte[] FileDataAt(int index)
        {
            if (_dir == null) return null;

            const int bufferSize = 0x2800000;
            // The file is read into a fixed-size native buffer, so a file larger than bufferSize
            // cannot be returned.
            sbyte *buffer = (sbyte *)M43Native.malloc(bufferSize);
            if (buffer == null) return null;
            int size = M43Native.M43DirFileDataAt(_dir, buffer, index);
            
            // A negative result or one past the buffer marks failure. The buffer is freed on this
            // path, or else after the copy, so it never outlives the call.
            if (size < 0 || size > bufferSize)
            {
                M43Native.free(buffer);
                return null;
            }

            var buff = new byte[size];

            Marshal.Copy((IntPtr)buffer, buff, 0, size);
            M43Native.free(buffer);

            return buff;
        }

        protected virtual void Dispose(bool disposing)
        {
			// If disposing equals true, dispose all managed
			// and unmanaged resources.
			if(disposing)
			{
				_dir = null;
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
