/*
 * Exposes unmanaged entry points for a native JNI bridge. Each one turns raw UTF-16 pointers into
 * managed strings, forwards to CommonUtil or to a held Exchange object, and hands back an int
 * flag, a Java handle or nothing. Calls that hold no state build a fresh CommonUtil around the
 * call's JNIEnv. Exchange calls resolve the GCHandle made by ExchangeNew and refresh that object's
 * JNI IDs and error handler before each use, because both belong to a single call. ExchangeNew
 * must therefore run before any other Exchange call.
 */
using msclr.interop;
using System;
using System.Runtime.InteropServices;

namespace PowershellData
{
    /// <summary>
    /// The entry points that the Java program's native bridge (004_PowershellData/java/bridge.c)
    /// calls, each with the JNIEnv of its call. Strings arrive as NUL-terminated UTF-16; the Java
    /// error handler comes with every call, since a local reference lasts only that call. An
    /// Exchange session is held for Java as a GCHandle.
    /// </summary>
    public static unsafe class JavaEntryPoints
    {
        /// <summary>
        /// Binds a new CommonUtil to this call's JNIEnv and error handler; Log, PutHashValue and
        /// EscapeString pass null for the handler.
        /// </summary>
        static CommonUtil Util(JNIEnv_* env, _jobject* errorHandler)
        {
            CommonUtil util = new CommonUtil(env);
            util.setErrorObject(errorHandler);
            return util;
        }

        static Exchange Session(JNIEnv_* env, long handle, _jobject* errorHandler)
        {
            // The handle is the IntPtr of the GCHandle returned by ExchangeNew, widened to long so
            // Java can hold it.
            Exchange exchange = (Exchange)GCHandle.FromIntPtr((IntPtr)handle).Target;
            // Re-run on every call because the JNIEnv passed in belongs only to the current call,
            // so IDs from an earlier call are not reused blindly.
            exchange.InitializeJNIIDs(env);
            exchange.setErrorObject(errorHandler);
            return exchange;
        }

        [UnmanagedCallersOnly]
        public static int CheckModule(JNIEnv_* env, char* moduleName)
        {
            // Booleans cross the native boundary as int: 1 for true and 0 for false, as in every
            // check below.
            return CommonUtil.checkModuleAvailable(new String(moduleName)) ? 1 : 0;
        }

        [UnmanagedCallersOnly]
        public static int CheckInternet(JNIEnv_* env, _jobject* errorHandler)
        {
            return Util(env, errorHandler).checkInternetConnection() ? 1 : 0;
        }

        [UnmanagedCallersOnly]
        public static void Log(JNIEnv_* env, int level, char* text)
        {
            Util(env, null).Log(level, new String(text));
        }

        [UnmanagedCallersOnly]
        public static void FillError(JNIEnv_* env, _jobject* errorHandler, char* key, char* severity, char* errorCode, char* module, char* category, char* message)
        {
            marshal_context ctx = new marshal_context();
            // The ANSI copies made through ctx are released by Dispose, so it comes only after
            // FillError returns; a null module stays null instead of becoming a string.
            Util(env, errorHandler).FillError(ctx.MarshalAnsi(new String(key)), ctx.MarshalAnsi(new String(severity)), new String(errorCode),
                module == null ? null : ctx.MarshalAnsi(new String(module)), new String(category), new String(message));
            ctx.Dispose();
        }

        [UnmanagedCallersOnly]
        public static _jobject* PutHashValue(JNIEnv_* env, _jobject* table, char* key, char* value)
        {
            marshal_context ctx = new marshal_context();
            // The key goes over as an ANSI copy and the value as a managed string; whatever
            // PutJNIHashValue returns is handed straight back to the bridge.
            _jobject* result = Util(env, null).PutJNIHashValue(table, new String(value), ctx.MarshalAnsi(new String(key)));
            ctx.Dispose();
            return result;
        }

        /// <summary>The escaped text as a Java string, or null.</summary>
        [UnmanagedCallersOnly]
        public static _jstring* EscapeString(JNIEnv_* env, char* text, char* escapeChar)
        {
            String escaped = Util(env, null).EscapeString(new String(text), new String(escapeChar));
            // A null from EscapeString becomes a Java null rather than an empty Java string.
            if (escaped == null)
                return null;
            // Pinning the string lets NewString copy exactly Length UTF-16 units, so no
            // terminating NUL is needed.
            fixed (char* chars = escaped)
                return JniInterop.Get_JStringUnicode(env, (ushort*)chars, escaped.Length);
        }

        [UnmanagedCallersOnly]
        public static long ExchangeNew(JNIEnv_* env)
        {
            // A normal GCHandle keeps the Exchange object reachable while only Java holds its
            // handle; the handle's pointer value is the session id that every other Exchange call
            // takes.
            return (long)GCHandle.ToIntPtr(GCHandle.Alloc(new Exchange()));
        }

        [UnmanagedCallersOnly]
        public static void ExchangeSetCredentials(JNIEnv_* env, long handle, _jobject* errorHandler, _jobject* credentials, int useCache)
        {
            // Any nonzero useCache counts as true, as do the int flags of ExchangePrepare.
            Session(env, handle, errorHandler).setCredentials(credentials, useCache != 0);
        }

        [UnmanagedCallersOnly]
        public static int ExchangePrepare(JNIEnv_* env, long handle, _jobject* errorHandler, int isExoAuthToken, int reload)
        {
            return Session(env, handle, errorHandler).prepareExchangeRemotePowerShell(isExoAuthToken != 0, reload != 0) ? 1 : 0;
        }

        [UnmanagedCallersOnly]
        public static int ExchangeCheckSession(JNIEnv_* env, long handle, _jobject* errorHandler)
        {
            return Session(env, handle, errorHandler).checkSessionState() ? 1 : 0;
        }

        [UnmanagedCallersOnly]
        public static void ExchangeRemove(JNIEnv_* env, long handle, _jobject* errorHandler)
        {
            Session(env, handle, errorHandler).removeRunSpace();
        }

        [UnmanagedCallersOnly]
        public static void ExchangeStop(JNIEnv_* env, long handle, _jobject* errorHandler)
        {
            Session(env, handle, errorHandler).stopExchangeOperation();
        }
    }
}
