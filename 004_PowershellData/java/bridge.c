/* The native side of the Java program's bridge to 004 PowershellData: JNI natives of
 * powershelldata.Bridge that start .NET through hostfxr and call the [UnmanagedCallersOnly]
 * entry points of PowershellData.JavaEntryPoints with the JNIEnv they were called with.
 * Java strings go to .NET as NUL-terminated UTF-16. */
#include <jni.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <nethost.h>
#include <hostfxr.h>
#include <coreclr_delegates.h>

static const char *names[] = { "CheckModule", "CheckInternet", "Log", "FillError", "PutHashValue", "EscapeString", "ExchangeNew",
    "ExchangeSetCredentials", "ExchangePrepare", "ExchangeCheckSession", "ExchangeRemove", "ExchangeStop" };
enum { CHECK_MODULE, CHECK_INTERNET, LOG, FILL_ERROR, PUT_HASH_VALUE, ESCAPE_STRING, EXCHANGE_NEW,
    EXCHANGE_SET_CREDENTIALS, EXCHANGE_PREPARE, EXCHANGE_CHECK_SESSION, EXCHANGE_REMOVE, EXCHANGE_STOP, COUNT };
static void *entry[COUNT];

static void fail(JNIEnv *env, const char *what, int code) {
    char message[256];
    snprintf(message, sizeof message, "%s failed: 0x%x", what, code);
    (*env)->ThrowNew(env, (*env)->FindClass(env, "java/lang/IllegalStateException"), message);
}

JNIEXPORT void JNICALL Java_powershelldata_Bridge_start(JNIEnv *env, jclass cls, jstring assembly) {
    char hostfxr_path[4096];
    size_t size = sizeof hostfxr_path;
    int rc = get_hostfxr_path(hostfxr_path, &size, NULL);
    if (rc != 0) { fail(env, "get_hostfxr_path", rc); return; }
    void *lib = dlopen(hostfxr_path, RTLD_NOW | RTLD_GLOBAL);
    hostfxr_initialize_for_dotnet_command_line_fn init = (hostfxr_initialize_for_dotnet_command_line_fn)dlsym(lib, "hostfxr_initialize_for_dotnet_command_line");
    hostfxr_get_runtime_delegate_fn get_delegate = (hostfxr_get_runtime_delegate_fn)dlsym(lib, "hostfxr_get_runtime_delegate");
    const char *path = (*env)->GetStringUTFChars(env, assembly, NULL);
    const char *argv[] = { path };
    hostfxr_handle context = NULL;
    rc = init(1, argv, NULL, &context);
    (*env)->ReleaseStringUTFChars(env, assembly, path);
    if (rc != 0) { fail(env, "hostfxr_initialize_for_dotnet_command_line", rc); return; }
    get_function_pointer_fn get_function = NULL;
    rc = get_delegate(context, hdt_get_function_pointer, (void **)&get_function);
    if (rc != 0) { fail(env, "hostfxr_get_runtime_delegate", rc); return; }
    for (int i = 0; i < COUNT; i++) {
        rc = get_function("PowershellData.JavaEntryPoints, 004_PowershellData", names[i], UNMANAGEDCALLERSONLY_METHOD, NULL, NULL, &entry[i]);
        if (rc != 0) { fail(env, names[i], rc); return; }
    }
}

/* A NUL-terminated UTF-16 copy of a Java string (NULL for null), to free() after the call. */
static jchar *chars(JNIEnv *env, jstring text) {
    if (text == NULL) return NULL;
    jsize length = (*env)->GetStringLength(env, text);
    jchar *copy = calloc(length + 1, sizeof(jchar));
    (*env)->GetStringRegion(env, text, 0, length, copy);
    return copy;
}

JNIEXPORT jboolean JNICALL Java_powershelldata_Bridge_checkModule(JNIEnv *env, jclass cls, jstring name) {
    jchar *n = chars(env, name);
    int result = ((int (*)(JNIEnv *, jchar *))entry[CHECK_MODULE])(env, n);
    free(n);
    return result != 0;
}

JNIEXPORT jboolean JNICALL Java_powershelldata_Bridge_checkInternet(JNIEnv *env, jclass cls, jobject errors) {
    return ((int (*)(JNIEnv *, jobject))entry[CHECK_INTERNET])(env, errors) != 0;
}

JNIEXPORT void JNICALL Java_powershelldata_Bridge_log(JNIEnv *env, jclass cls, jint level, jstring text) {
    jchar *t = chars(env, text);
    ((void (*)(JNIEnv *, int, jchar *))entry[LOG])(env, level, t);
    free(t);
}

JNIEXPORT void JNICALL Java_powershelldata_Bridge_fillError(JNIEnv *env, jclass cls, jobject errors, jstring key, jstring severity,
        jstring code, jstring module, jstring category, jstring message) {
    jchar *s[] = { chars(env, key), chars(env, severity), chars(env, code), chars(env, module), chars(env, category), chars(env, message) };
    ((void (*)(JNIEnv *, jobject, jchar *, jchar *, jchar *, jchar *, jchar *, jchar *))entry[FILL_ERROR])(env, errors, s[0], s[1], s[2], s[3], s[4], s[5]);
    for (int i = 0; i < 6; i++) free(s[i]);
}

JNIEXPORT jobject JNICALL Java_powershelldata_Bridge_putHashValue(JNIEnv *env, jclass cls, jobject table, jstring key, jstring value) {
    jchar *k = chars(env, key), *v = chars(env, value);
    jobject result = ((jobject (*)(JNIEnv *, jobject, jchar *, jchar *))entry[PUT_HASH_VALUE])(env, table, k, v);
    free(k); free(v);
    return result;
}

JNIEXPORT jstring JNICALL Java_powershelldata_Bridge_escape(JNIEnv *env, jclass cls, jstring text, jstring escapeChar) {
    jchar *t = chars(env, text), *e = chars(env, escapeChar);
    jstring result = ((jstring (*)(JNIEnv *, jchar *, jchar *))entry[ESCAPE_STRING])(env, t, e);
    free(t); free(e);
    return result;
}

JNIEXPORT jlong JNICALL Java_powershelldata_Bridge_exchangeNew(JNIEnv *env, jclass cls) {
    return ((int64_t (*)(JNIEnv *))entry[EXCHANGE_NEW])(env);
}

JNIEXPORT void JNICALL Java_powershelldata_Bridge_exchangeSetCredentials(JNIEnv *env, jclass cls, jlong session, jobject errors, jobject credentials, jboolean useCache) {
    ((void (*)(JNIEnv *, int64_t, jobject, jobject, int))entry[EXCHANGE_SET_CREDENTIALS])(env, session, errors, credentials, useCache);
}

JNIEXPORT jboolean JNICALL Java_powershelldata_Bridge_exchangePrepare(JNIEnv *env, jclass cls, jlong session, jobject errors, jboolean isExoAuthToken, jboolean reload) {
    return ((int (*)(JNIEnv *, int64_t, jobject, int, int))entry[EXCHANGE_PREPARE])(env, session, errors, isExoAuthToken, reload) != 0;
}

JNIEXPORT jboolean JNICALL Java_powershelldata_Bridge_exchangeCheckSession(JNIEnv *env, jclass cls, jlong session, jobject errors) {
    return ((int (*)(JNIEnv *, int64_t, jobject))entry[EXCHANGE_CHECK_SESSION])(env, session, errors) != 0;
}

JNIEXPORT void JNICALL Java_powershelldata_Bridge_exchangeRemove(JNIEnv *env, jclass cls, jlong session, jobject errors) {
    ((void (*)(JNIEnv *, int64_t, jobject))entry[EXCHANGE_REMOVE])(env, session, errors);
}

JNIEXPORT void JNICALL Java_powershelldata_Bridge_exchangeStop(JNIEnv *env, jclass cls, jlong session, jobject errors) {
    ((void (*)(JNIEnv *, int64_t, jobject))entry[EXCHANGE_STOP])(env, session, errors);
}
