/*
 * Tracks unmanaged string copies for one marshalling scope. Each MarshalAnsi or MarshalUnicode
 * call wraps its copy in a holder added to _clean_up_list, and Dispose walks the list and disposes
 * every holder, so pointers handed out stay valid only until the context is disposed.
 * ConvertToString goes the other way and adds nothing to the list.
 */
using System;
using System.Collections.Generic;

namespace msclr.interop
{
    public partial class marshal_context : IDisposable
    {
        /// <summary>
        /// Holders are kept in creation order and none is removed, so the list grows as long as the
        /// context lives.
        /// </summary>
        internal readonly LinkedList<Object> _clean_up_list = new LinkedList<Object>();

        public marshal_context()
        {
        }

        private void CleanUp()
        {
            IDisposable disp;
            Object obj = null;
            var enumerator = _clean_up_list.GetEnumerator();
            while (enumerator.MoveNext())
            {
                obj = enumerator.Current;
                // Entries that are not IDisposable are skipped.
                if ((disp = obj as IDisposable) != null)
                    disp.Dispose();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose cleans up; the context has no finalizer, so without Dispose
            // the holders' own finalizers free the buffers.
            if (disposing)
            {
                this.CleanUp();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public unsafe String ConvertToString(char** _from)
        {
            return StringMarshaller.marshal_as(_from, _clean_up_list);
        }

        /// <summary>
        /// An ANSI copy of the string, freed when this context is disposed.
        /// </summary>
        public unsafe sbyte* MarshalAnsi(String _from)
        {
            sbyte* _to = null;
            _clean_up_list.AddLast(new NativeStringHolder(&_to, _from));
            return _to;
        }

        /// <summary>
        /// A NUL-terminated UTF-16 copy of the string, freed when this context is disposed.
        /// </summary>
        public unsafe char* MarshalUnicode(String _from)
        {
            char* _to = null;
            _clean_up_list.AddLast(new HGlobalStringHolder(&_to, _from));
            return _to;
        }

        public class ContextStateHolder
        {
        }

        public class StringMarshaller
        {
            public static unsafe String marshal_as(char** _from, LinkedList<Object> _clean_up_list)
            {
                // Reads the native string through JniInterop; nothing is added to the cleanup
                // list.
                return JniInterop.CharPtrToString(_from);
            }
        }

        public class ContextFlagHolder
        {
        }
    }
}
