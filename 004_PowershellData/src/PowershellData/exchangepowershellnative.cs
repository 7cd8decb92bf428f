/*
 * Manages one remote Exchange PowerShell session per session id for calls that come from Java.
 * setCredentials reads the credential and checks the cache, prepareExchangeRemotePowerShell opens
 * and caches the session, checkSessionState tests it and removes it when it is not open,
 * removeRunSpace tears it down and stopExchangeOperation raises its stop flag. The open session's
 * PowerShell and host are shared through ExchangeRunSpaceCache, so another Exchange instance with
 * the same session id reuses them; the stop flag lives in reportStopStatus under sysobjStop.
 * setCredentials must run first, since the other methods work from the fields it sets.
 */
using msclr.interop;
using PowershellData;
using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management;
using System.Collections.ObjectModel;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Generic;
using System.Threading;

namespace PowershellData
{
    public partial class Exchange : CommonUtil
    {
        string sessionIdFinal = null;
        string exchangeUriFinal = null;
        /// <summary>
        /// The cached entry for sessionIdFinal: "powershell" holds the PowerShell bound to the
        /// session's runspace and "pshost" its CustomPSHost.
        /// </summary>
        Hashtable runSpaceHash;
        PSCredential creds = null;
        PowerShell ps = null;
        unsafe JNIEnv_* localEnv = null;
        unsafe _jobject* jCredentials = null;
        Runspace runSpace = null;
        /// <summary>
        /// True only when both userName and connectionUri were supplied;
        /// prepareExchangeRemotePowerShell returns false otherwise.
        /// </summary>
        Boolean isCredRcvd;
        Boolean changeUri = false;
        Boolean proxyAutoConfigUrlNotFound = false;
        Boolean usingProxy = false;
        Boolean proxyConfigured = false;
        Uri uri = null;
        /// <summary>
        /// True while runSpaceHash refers to a cached session; removeRunSpace and checkSessionState
        /// do nothing while it is false.
        /// </summary>
        Boolean useCachedRunSpace = false;
        Boolean reloadOnException = false;

        unsafe public void setCredentials(_jobject* domainCredentials)
        {
            setCredentials(domainCredentials, true);
        }

        /// <summary>
        /// Reads the session's credential from a java.util.Properties object (keys userName,
        /// password, sessionId, connectionUri and proxyConfigured). With useCache, a session that
        /// prepareExchangeRemotePowerShell opened earlier under the same session id is reused.
        /// </summary>
        unsafe public void setCredentials(_jobject* domainCredentials, Boolean useCache)
        {
            jCredentials = domainCredentials;
            // Uses the JNIEnv and getProperty ID that InitializeJNIIDs stored, so that must have
            // run on this object first.
            String userName = JniInterop.GetProperty(env, domainCredentials, propGetPropertyID, "userName");
            // A null password becomes empty, so the SecureString loop below gets a string to walk
            // and the credential has an empty password.
            String password = JniInterop.GetProperty(env, domainCredentials, propGetPropertyID, "password") ?? "";
            // Without a sessionId the user name becomes the cache key, e.g. userName "admin" and
            // no sessionId caches under "admin".
            sessionIdFinal = JniInterop.GetProperty(env, domainCredentials, propGetPropertyID, "sessionId") ?? userName;
            exchangeUriFinal = JniInterop.GetProperty(env, domainCredentials, propGetPropertyID, "connectionUri");
            // Only the exact lowercase string "true" turns the proxy on; "True" or a missing value
            // leaves it off, since Equals is case-sensitive.
            proxyConfigured = "true".Equals(JniInterop.GetProperty(env, domainCredentials, propGetPropertyID, "proxyConfigured"));
            System.Security.SecureString securePassword = new System.Security.SecureString();
            // SecureString has no constructor taking a string, so the password is appended one
            // character at a time.
            foreach (char c in password)
                securePassword.AppendChar(c);
            creds = new PSCredential(userName, securePassword);
            isCredRcvd = userName != null && exchangeUriFinal != null;
            // With useCache false the cache is not consulted, so the next prepare call opens a new
            // session.
            runSpaceHash = useCache ? ExchangeRunSpaceCache.getRunspaceHash(sessionIdFinal) : null;
            useCachedRunSpace = runSpaceHash != null;
            Log(1, "Exchange::Credentials received for session: " + sessionIdFinal + ", cached runspace: " + useCachedRunSpace);
        }

        /// <summary>
        /// Hands every error of the last command to the Java error handler, under the operation's
        /// name, and logs it; the error stream is then cleared.
        /// </summary>
        unsafe public void readError(String operation)
        {
            if (ps == null || ps.Streams.Error.Count == 0)
                return;
            // The context owns the ANSI copies of the operation name and "ERROR"; they stay valid
            // until it is disposed after the loop.
            marshal_context ctx = new marshal_context();
            // ReadAll drains the error buffer; each record is reported separately, with its
            // FullyQualifiedErrorId as the code and its category name as the category.
            foreach (ErrorRecord error in ps.Streams.Error.ReadAll())
            {
                Log(2, "Exchange::" + operation + ": " + error);
                FillError(ctx.MarshalAnsi(operation), ctx.MarshalAnsi("ERROR"), error.FullyQualifiedErrorId, ctx.MarshalAnsi("Exchange"), error.CategoryInfo.Category.ToString(), error.ToString());
            }
            ctx.Dispose();
            ps.Streams.ClearStreams();
        }

        /// <summary>
        /// Opens the Exchange remote session for the credential given to setCredentials, as the
        /// MailBox part does: a runspace on a CustomPSHost that answers credential prompts,
        /// New-PSSession to the connection URI (Basic authentication when the password is an
        /// Exchange Online token, Kerberos otherwise), then Import-PSSession. The session is cached
        /// under its id for checkSessionState, removeRunSpace and stopExchangeOperation. A cached
        /// session is reused unless reload is set, which replaces it.
        /// </summary>
        unsafe public Boolean prepareExchangeRemotePowerShell(Boolean isExoAuthToken, Boolean reload)
        {
            if (!isCredRcvd)
            {
                Log(2, "Exchange::No credentials received");
                return false;
            }
            // With a cached session and no reload the existing session is kept, whatever token
            // flag is passed now.
            if (useCachedRunSpace && !reload)
                return true;
            // Tears down a cached session for this id before opening another, so reload replaces
            // it; with nothing cached this does nothing.
            removeRunSpace();
            // The host's UI answers every credential prompt in the runspace with creds.
            CustomPSHost host = new CustomPSHost(creds);
            try
            {
                // A malformed connection URI throws here and the catch below returns false.
                uri = new Uri(exchangeUriFinal);
                runSpace = RunspaceFactory.CreateRunspace(host);
                runSpace.Open();
                ps = PowerShell.Create();
                ps.Runspace = runSpace;
                PSCommand psCommand = new PSCommand();
                psCommand.AddCommand("New-PSSession");
                psCommand.AddParameter("ConfigurationName", "Microsoft.Exchange");
                psCommand.AddParameter("ConnectionUri", uri);
                psCommand.AddParameter("Credential", creds);
                psCommand.AddParameter("Authentication", isExoAuthToken ? "Basic" : "Kerberos");
                System.Management.Automation.Remoting.PSSessionOption sessionOption = new System.Management.Automation.Remoting.PSSessionOption();
                // IEConfig makes the remoting connection use the machine's Internet Explorer proxy
                // settings.
                if (proxyConfigured)
                    sessionOption.ProxyAccessType = System.Management.Automation.Remoting.ProxyAccessType.IEConfig;
                psCommand.AddParameter("SessionOption", sessionOption);
                ps.Commands = psCommand;
                // Exactly one PSSession is expected; zero means New-PSSession failed, and its
                // error records go to Java before false is returned.
                Collection<PSSession> sessions = ps.Invoke<PSSession>();
                if (sessions.Count != 1)
                {
                    readError("prepareExchangeRemotePowerShell");
                    runSpace.Close();
                    return false;
                }
                psCommand = new PSCommand();
                // Storing the session in $session lets the later scripts here, Remove-PSSession
                // and the state check in checkSessionState, refer to it by name.
                psCommand.AddCommand("Set-Variable");
                psCommand.AddParameter("Name", "session");
                psCommand.AddParameter("Value", sessions[0]);
                ps.Commands = psCommand;
                ps.Invoke();
                psCommand = new PSCommand();
                // -AllowClobber lets the imported remote commands replace same-named local ones;
                // Out-String folds the import's output into discarded text. Import errors are
                // reported but do not fail the method.
                psCommand.AddScript("Import-PSSession -Session $session -AllowClobber");
                psCommand.Commands.Add("Out-String");
                ps.Commands = psCommand;
                ps.Invoke();
                readError("prepareExchangeRemotePowerShell");

                runSpaceHash = new Hashtable();
                runSpaceHash["powershell"] = ps;
                runSpaceHash["pshost"] = host;
                ExchangeRunSpaceCache.addRunSpaceHash(sessionIdFinal, runSpaceHash);
                lock (ExchangeRunSpaceCache.sysobjStop)
                {
                    // Each newly opened session starts with its stop flag false;
                    // stopExchangeOperation later sets it true.
                    ExchangeRunSpaceCache.reportStopStatus[sessionIdFinal] = false;
                }
                useCachedRunSpace = true;
                Log(2, "Exchange::Remote session opened for user: " + sessionIdFinal);
                return true;
            }
            catch (Exception e)
            {
                // Only the runspace is disposed here; the method returns false.
                Log(2, "Exchange::Unable to open the remote session: " + e.Message);
                if (runSpace != null)
                    runSpace.Dispose();
                return false;
            }
        }

        List<string> colList = new List<string>();

        unsafe _jobject* nativeListenerClass;
        unsafe _jmethodID* updateDataID = null;

        public void removeRunSpace()
        {
            PSCommand psCommand = null;
            CustomPSHost cphost = null;
            // Does nothing unless a cached session is known; the objects torn down come from
            // runSpaceHash, so this also works for a session another instance opened.
            if (useCachedRunSpace)
            {
                try
                {

                    ps = (PowerShell)runSpaceHash["powershell"];
                    cphost = (CustomPSHost)runSpaceHash["pshost"];
                    psCommand = new PSCommand();
                    // Closes the remote PSSession held in $session before the local runspace goes
                    // away.
                    psCommand.AddScript("Remove-PSSession $session");
                    psCommand.Commands.Add("Out-String");
                    ps.Commands = psCommand;
                    ps.Invoke();
                    // The runspace is taken from the cached PowerShell, so the one closed is the
                    // session's own runspace.
                    runSpace = ps.Runspace;
                    this.readError("removeRunSpace");
                    if (runSpace != null)
                    {
                        Log(2, "Exchange::Going to dispose runspace for user: " + this.sessionIdFinal);
                        runSpace.Close();
                        runSpace.Dispose();
                        runSpace = null;
                        Log(2, "Exchange::Session removed, runspace disposed for user:" + this.sessionIdFinal);
                    }
                    if (ps != null)
                    {
                        ps.Dispose();
                        ps = null;
                        Log(2, "Exchange::Session removed, powershell object disposed for user:" + this.sessionIdFinal);
                    }
                    if (cphost != null)
                    {
                        if (cphost is IDisposable) { ((IDisposable)cphost).Dispose(); }
                        cphost = null;
                        Log(2, "Exchange::Session removed, pshost object disposed for user:" + this.sessionIdFinal);
                    }
                    // The cache entry and stop flag are dropped only after the objects are
                    // disposed.
                    ExchangeRunSpaceCache.removeRunSpaceHash(sessionIdFinal);
                    try
                    {
                        Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
                        // The indexer returns null for a missing id, so the removal is skipped
                        // then.
                        if (ExchangeRunSpaceCache.reportStopStatus[sessionIdFinal] != null)
                        {
                            
                            ExchangeRunSpaceCache.reportStopStatus.Remove(sessionIdFinal);

                        }
                    }
                    catch (Exception e)
                    {
                        Log(2, "Exchange Stop object remove error: Message : " + e.Message + " .StackTrace : " + e.StackTrace);
                    }
                    finally
                    {
                        Monitor.Exit(ExchangeRunSpaceCache.sysobjStop);
                    }
                }catch(Exception){
                    ExchangeRunSpaceCache.removeRunSpaceHash(sessionIdFinal);
                }
            }
        }

        /// <summary>
        /// Keeps an open cached session rather than reloading it.
        /// </summary>
        unsafe public Boolean prepareExchangeRemotePowerShell(Boolean isExoAuthToken)
        {
            return prepareExchangeRemotePowerShell(isExoAuthToken, false);
        }

        /// <summary>
        /// Uses Kerberos and keeps an open cached session.
        /// </summary>
        unsafe public Boolean prepareExchangeRemotePowerShell()
        {
            return prepareExchangeRemotePowerShell(false, false);
        }

        unsafe public Boolean checkSessionState()
        {
            Boolean isSessionOpen = false;
            // With no cached session the result is false and nothing runs.
            if (useCachedRunSpace)
            {
                ps = (PowerShell)runSpaceHash["powershell"];
                PSCommand checkSessionCommand = new PSCommand();
                // The script emits one object whose isSessionOpen is the word true when
                // $session.State is Opened and false otherwise; in argument mode these bare words
                // are strings, which Convert.ToBoolean parses below.
                checkSessionCommand.AddScript("$pssession = @();" +
                                              "$pssessiontatus = New-Object PSObject; " +
                                              "if ($session.State -eq 'Opened') {$pssessiontatus | Add-Member NoteProperty -Name 'isSessionOpen' -Value true;} "+
                                              "else { $pssessiontatus | Add-Member NoteProperty -Name 'isSessionOpen' -Value false;}"+
                                              "$pssession += $pssessiontatus;" +
                                              "$pssession|select isSessionOpen");
                ps.Commands = checkSessionCommand;
                Collection<PSObject> psOutput = ps.Invoke();
                // More than one output object counts as not open, and no output at all also leaves
                // false.
                if (psOutput.Count > 1)
                    isSessionOpen = false;
                else
                    foreach (PSObject obj in psOutput)
                    {
                        Object value = obj.Properties["isSessionOpen"].Value;
                        if (value != null)
                        {
                            isSessionOpen = Convert.ToBoolean(value);
                            Log(1, "isSessionOpen:" + isSessionOpen);
                        }
                        else
                        {
                            Log(1, "session is invalid");
                            isSessionOpen = false;
                        }
                    }
                // Clears the streams so this check's errors do not reach the next command's
                // readError.
                ps.Streams.ClearStreams();
                // A session that is not open is torn down and removed from the cache.
                if (!isSessionOpen)
                    removeRunSpace();          
            }
            return isSessionOpen;
        }

        // Method to stop the report generation
        public void stopExchangeOperation()
        {
            try
            {
                Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
                // Only ids whose session prepareExchangeRemotePowerShell opened have an entry; for
                // any other id a message is only logged.
                if (ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] != null)
                {
                    
                    ExchangeRunSpaceCache.reportStopStatus[this.sessionIdFinal] = true;
                }
                else
                {
                    Log(2, "Could not stop report... username not exists in map");
                }
            }
            catch (Exception ex)
            {
                Log(2, "Exchange Stop error: Message : " + ex.Message + " .StackTrace : " + ex.StackTrace);
            }
            finally
            {
                Monitor.Exit(ExchangeRunSpaceCache.sysobjStop);
            }
 
        }
    }
}
