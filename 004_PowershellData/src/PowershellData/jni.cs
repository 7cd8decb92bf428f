namespace PowershellData
{
    /// <summary>
    /// The JNI types as jni.h lays them out: a JNIEnv holds a pointer to the table of JNI
    /// functions; objects, classes, strings and method IDs are opaque handles.
    /// </summary>
    public unsafe struct JNIEnv_
    {
        public void** functions;
    }

    public struct _jobject { }

    public struct _jclass { }

    public struct _jstring { }

    public struct _jmethodID { }
}
