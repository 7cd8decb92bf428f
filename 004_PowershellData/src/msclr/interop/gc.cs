/*
 * Owns unmanaged copies of strings for marshal_context: NativeStringHolder keeps an ANSI copy and
 * HGlobalStringHolder a UTF-16 copy. Each allocates its copy in the constructor and writes the
 * pointer back through the caller's pointer argument. Dispose, or else the finalizer, frees the
 * buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class NativeStringHolder : context_node_base, IDisposable
    {
        /// <summary>
        /// Cleared after the buffer is freed.
        /// </summary>
        private unsafe sbyte* _ptr;

        /// <summary>
        /// Copies the string into unmanaged ANSI memory and hands the caller a pointer into it.
        /// </summary>
        public unsafe NativeStringHolder(sbyte** _to_object, String _from_object)
        {
            // The ANSI copy uses the system code page, so characters it cannot represent are
            // replaced.
            _ptr = (sbyte*)Marshal.StringToHGlobalAnsi(_from_object);
            *_to_object = _ptr;
        }

        private void Release()
        {
            FreeBuffer();
        }

        private unsafe void FreeBuffer()
        {
            // Freed through JniInterop rather than Marshal.FreeHGlobal, then the pointer is
            // cleared.
            JniInterop.FreeNativeMemory((void*)_ptr);
            _ptr = null;
        }

        ~NativeStringHolder()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Release();
            }
            else
            {
                FreeBuffer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from freeing the buffer a second time.
            GC.SuppressFinalize(this);
        }
    }

    internal class HGlobalStringHolder : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe HGlobalStringHolder(char** _to_object, String _from_object)
        {
            // The UTF-16 copy ends with a NUL, which the wcslen calls in FillError rely on.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void Release()
        {
            FreeBuffer();
        }

        private void FreeBuffer()
        {
            // The zero check makes a second Dispose a no-op.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        ~HGlobalStringHolder()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Release();
            }
            else
            {
                FreeBuffer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
