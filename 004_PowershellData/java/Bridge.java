// The Java caller's part of 004 PowershellData: it holds the native methods (bridge.c), supplies the
// logger and the error handler that the C# code calls back, runs the job named on its command line
// and prints what comes back. These small classes stand in for the product's Java classes.
package powershelldata;

import java.util.Hashtable;
import java.util.Properties;

public class Bridge {
    static native void start(String assemblyPath);
    static native boolean checkModule(String moduleName);
    static native boolean checkInternet(NativeError errors);
    static native void log(int level, String text);
    static native void fillError(NativeError errors, String key, String severity, String errorCode, String module, String category, String message);
    static native Hashtable<Object, Object> putHashValue(Hashtable<Object, Object> table, String key, String value);
    static native String escape(String text, String escapeChar);
    static native long exchangeNew();
    static native void exchangeSetCredentials(long session, NativeError errors, Properties credentials, boolean useCache);
    static native boolean exchangePrepare(long session, NativeError errors, boolean isExoAuthToken, boolean reload);
    static native boolean exchangeCheckSession(long session, NativeError errors);
    static native void exchangeRemove(long session, NativeError errors);
    static native void exchangeStop(long session, NativeError errors);

    public static void main(String[] args) {
        String dir = System.getProperty("powershelldata.dir");
        System.load(dir + "/libpsbridge.so");
        start(dir + "/004_PowershellData.dll");
        NativeError errors = new NativeError();
        switch (args[0]) {
            case "module":
                System.out.println("checkModuleAvailable " + args[1] + " = " + checkModule(args[1]));
                break;
            case "internet":
                System.out.println("checkInternetConnection = " + checkInternet(errors));
                break;
            case "log":
                log(Integer.parseInt(args[1]), args[2]);
                break;
            case "error":
                fillError(errors, args[1], args[2], args[3], args[4], args[5], args[6]);
                break;
            case "hash": {
                Hashtable<Object, Object> table = new Hashtable<>();
                for (int i = 1; i + 1 < args.length; i += 2)
                    table = putHashValue(table, args[i], args[i + 1]);
                System.out.println("hashtable = " + table);
                break;
            }
            case "escape":
                System.out.println("escaped = " + escape(args[1], args[2]));
                break;
            case "exchange": {
                Properties credentials = new Properties();
                credentials.setProperty("userName", args[1]);
                credentials.setProperty("password", args[2]);
                credentials.setProperty("sessionId", args[3]);
                credentials.setProperty("connectionUri", args[4]);
                long session = exchangeNew();
                exchangeSetCredentials(session, errors, credentials, true);
                System.out.println("prepareExchangeRemotePowerShell = " + exchangePrepare(session, errors, false, false));
                System.out.println("checkSessionState = " + exchangeCheckSession(session, errors));
                exchangeStop(session, errors);
                exchangeRemove(session, errors);
                System.out.println("removed");
                break;
            }
            default:
                System.out.println("jobs: module <name> | internet | log <level> <text> | error <key> <severity> <code> <module> <category> <message> | hash <key> <value>... | escape <text> <char> | exchange <user> <password> <sessionId> <connectionUri>");
        }
    }
}

/** The logger that the C# code calls: a static (int, String) method. */
class NativeLogger {
    public static void log(int level, String message) {
        System.out.println("log[" + level + "] " + message);
    }
}

/** The error handler that the C# code hands each error to, as six strings. */
class NativeError {
    public void addError(String key, String severity, String errorCode, String module, String category, String message) {
        System.out.println("error key=" + key + " severity=" + severity + " code=" + errorCode + " module=" + module + " category=" + category + " message=" + message);
    }
}
