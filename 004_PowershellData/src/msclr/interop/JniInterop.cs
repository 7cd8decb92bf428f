using System;
using System.Runtime.InteropServices;
using PowershellData;

namespace msclr.interop
{
    /// <summary>
    /// Calls into the JVM through the JNIEnv function table. The indexes are those of
    /// JNINativeInterface_ in jni.h; the variadic Call* functions are reached through their
    /// jvalue-array (A) forms. A jvalue is 8 bytes: an object handle or an int in its low half.
    /// </summary>
    internal static unsafe class JniInterop
    {
        const int FindClass = 6, NewGlobalRef = 21, DeleteLocalRef = 23, GetMethodID = 33, CallObjectMethodA = 36,
            CallVoidMethodA = 63, GetStaticMethodID = 113, CallStaticVoidMethodA = 143, NewString = 163, GetStringLength = 164,
            GetStringChars = 165, ReleaseStringChars = 166, NewStringUTF = 167;

        public static _jstring* Get_JString(JNIEnv_* env, sbyte* utf)
        {
            return ((delegate* unmanaged<JNIEnv_*, sbyte*, _jstring*>)env->functions[NewStringUTF])(env, utf);
        }

        public static _jstring* Get_JStringUnicode(JNIEnv_* env, ushort* chars, int length)
        {
            return ((delegate* unmanaged<JNIEnv_*, ushort*, int, _jstring*>)env->functions[NewString])(env, chars, length);
        }

        /// <summary>The number of UTF-16 units before the terminating NUL.</summary>
        public static long wcslen(char* chars)
        {
            long length = 0;
            while (chars[length] != '\0') length++;
            return length;
        }

        /// <summary>Calls a static void method taking (int, String), as the Java logger is.</summary>
        public static void InvokeVoidMethod(JNIEnv_* env, _jclass* cls, _jmethodID* method, int level, _jstring* text)
        {
            long* args = stackalloc long[] { level, (long)text };
            ((delegate* unmanaged<JNIEnv_*, _jclass*, _jmethodID*, long*, void>)env->functions[CallStaticVoidMethodA])(env, cls, method, args);
        }

        public static void Release_Object(JNIEnv_* env, _jobject* obj)
        {
            ((delegate* unmanaged<JNIEnv_*, _jobject*, void>)env->functions[DeleteLocalRef])(env, obj);
        }

        /// <summary>Hands one error, as six strings, to the Java error handler.</summary>
        public static void AddError(JNIEnv_* env, _jobject* handler, _jmethodID* method, _jstring* key, _jstring* severity, _jstring* errorCode,
            _jstring* module, _jstring* category, _jstring* message)
        {
            long* args = stackalloc long[] { (long)key, (long)severity, (long)errorCode, (long)module, (long)category, (long)message };
            ((delegate* unmanaged<JNIEnv_*, _jobject*, _jmethodID*, long*, void>)env->functions[CallVoidMethodA])(env, handler, method, args);
        }

        /// <summary>Hashtable.put(key, value); the previous value it returns is released.</summary>
        public static void PutJNIHashValue(JNIEnv_* env, _jobject* table, _jmethodID* put, _jstring* key, _jstring* value)
        {
            long* args = stackalloc long[] { (long)key, (long)value };
            _jobject* previous = ((delegate* unmanaged<JNIEnv_*, _jobject*, _jmethodID*, long*, _jobject*>)env->functions[CallObjectMethodA])(env, table, put, args);
            if (previous != null) Release_Object(env, previous);
        }

        public static void FreeNativeMemory(void* memory)
        {
            Marshal.FreeHGlobal((IntPtr)memory);
        }

        public static String CharPtrToString(char** chars)
        {
            return new String(*chars);
        }

        /// <summary>A class by its JNI name, held as a global reference so that it outlives the call.</summary>
        public static _jclass* FindGlobalClass(JNIEnv_* env, String name)
        {
            IntPtr utf = Marshal.StringToHGlobalAnsi(name);
            _jclass* local = ((delegate* unmanaged<JNIEnv_*, IntPtr, _jclass*>)env->functions[FindClass])(env, utf);
            Marshal.FreeHGlobal(utf);
            if (local == null) return null;
            _jclass* global = ((delegate* unmanaged<JNIEnv_*, _jclass*, _jclass*>)env->functions[NewGlobalRef])(env, local);
            Release_Object(env, (_jobject*)local);
            return global;
        }

        public static _jmethodID* GetMethod(JNIEnv_* env, _jclass* cls, String name, String signature, bool isStatic)
        {
            IntPtr utfName = Marshal.StringToHGlobalAnsi(name), utfSignature = Marshal.StringToHGlobalAnsi(signature);
            _jmethodID* method = ((delegate* unmanaged<JNIEnv_*, _jclass*, IntPtr, IntPtr, _jmethodID*>)env->functions[isStatic ? GetStaticMethodID : GetMethodID])(env, cls, utfName, utfSignature);
            Marshal.FreeHGlobal(utfName);
            Marshal.FreeHGlobal(utfSignature);
            return method;
        }

        /// <summary>The String value of a java.util.Properties key, or null.</summary>
        public static String GetProperty(JNIEnv_* env, _jobject* properties, _jmethodID* getProperty, String key)
        {
            IntPtr utf = Marshal.StringToHGlobalAnsi(key);
            _jstring* javaKey = Get_JString(env, (sbyte*)utf);
            Marshal.FreeHGlobal(utf);
            long* args = stackalloc long[] { (long)javaKey };
            _jstring* value = (_jstring*)((delegate* unmanaged<JNIEnv_*, _jobject*, _jmethodID*, long*, _jobject*>)env->functions[CallObjectMethodA])(env, properties, getProperty, args);
            Release_Object(env, (_jobject*)javaKey);
            if (value == null) return null;
            String result = JStringToString(env, value);
            Release_Object(env, (_jobject*)value);
            return result;
        }

        public static String JStringToString(JNIEnv_* env, _jstring* text)
        {
            int length = ((delegate* unmanaged<JNIEnv_*, _jstring*, int>)env->functions[GetStringLength])(env, text);
            char* chars = ((delegate* unmanaged<JNIEnv_*, _jstring*, byte*, char*>)env->functions[GetStringChars])(env, text, null);
            String result = new String(chars, 0, length);
            ((delegate* unmanaged<JNIEnv_*, _jstring*, char*, void>)env->functions[ReleaseStringChars])(env, text, chars);
            return result;
        }
    }
}
