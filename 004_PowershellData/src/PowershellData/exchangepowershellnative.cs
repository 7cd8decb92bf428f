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
        /// Per-session objects under the keys "powershell" and "pshost", shared through
        /// ExchangeRunSpaceCache.
        /// </summary>
        Hashtable runSpaceHash;
        PSCredential creds = null;
        PowerShell ps = null;
        unsafe JNIEnv_* localEnv = null;
        unsafe _jobject* jCredentials = null;
        Runspace runSpace = null;
        Boolean isCredRcvd;
        Boolean changeUri = false;
        Boolean proxyAutoConfigUrlNotFound = false;
        Boolean usingProxy = false;
        Boolean proxyConfigured = false;
        Uri uri = null;
        Boolean useCachedRunSpace = false;
        Boolean reloadOnException = false;

        unsafe public void setCredentials(_jobject* domainCredentials)
        {
            setCredentials(domainCredentials, true);
        }

        List<string> colList = new System.Collections.Generic.List<string>();

        unsafe _jobject* nativeListenerClass;
        unsafe _jmethodID* updateDataID = null;

        /// <summary>
        /// Runs only for cached runspaces. Removes the remote session, then closes and disposes the
        /// runspace, the PowerShell object and the host, and finally drops the session from both
        /// static caches. Any failure still removes the cache entry, so a broken session is not
        /// used again.
        /// </summary>
        public void removeRunSpace()
        {
            PSCommand psCommand;
            CustomPSHost cphost = null;
            psCommand = null;
            Exception ex = null;
            if (useCachedRunSpace)
            {
                try
                {

                    ps = (PowerShell)runSpaceHash["powershell"];
                    cphost = (CustomPSHost)runSpaceHash["pshost"];
                    psCommand = new PSCommand();
                    // This must run before the runspace closes, because $session only exists
                    // inside that runspace.
                    psCommand.AddScript("Remove-PSSession $session");
                    psCommand.Commands.Add("Out-String");
                    ps.Commands = psCommand;
                    ps.Invoke();
                    // The runspace comes from the PowerShell object, so it is captured before that
                    // object is disposed.
                    runSpace = ps.Runspace;
                    this.readError("removeRunSpace");
                    if (runSpace != null)
                    {
                        Log(2, "Exchange::Going to dispose runspace for user: " + this.sessionIdFinal);
                        runSpace.Close();
                        if (runSpace != null) { ((IDisposable)runSpace).Dispose(); }
                        runSpace = null;
                        Log(2, "Exchange::Session removed, runspace disposed for user:" + this.sessionIdFinal);
                    }
                    if (ps != null)
                    {
                        ((IDisposable)ps).Dispose();
                        ps = null;
                        Log(2, "Exchange::Session removed, powershell object disposed for user:" + this.sessionIdFinal);
                    }
                    if (cphost != null)
                    {
                        if (cphost is IDisposable) { ((IDisposable)cphost).Dispose(); }
                        cphost = null;
                        Log(2, "Exchange::Session removed, pshost object disposed for user:" + this.sessionIdFinal);
                    }
                    ExchangeRunSpaceCache.removeRunSpaceHash(sessionIdFinal);
                    try
                    {
                        Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
                        // Hashtable returns null for a missing key, so the stop flag is removed
                        // only when one exists.
                        if (ExchangeRunSpaceCache.reportStopStatus[sessionIdFinal] != null)
                        {
                            
                            ExchangeRunSpaceCache.reportStopStatus.Remove((String)sessionIdFinal);

                        }
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        Log(2, "Exchange Stop object remove error: Message : " + ex.Message + " .StackTrace : " + ex.StackTrace);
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

        unsafe public Boolean prepareExchangeRemotePowerShell(Boolean isExoAuthToken)
        {
            return prepareExchangeRemotePowerShell(isExoAuthToken, false);
        }

        unsafe public Boolean prepareExchangeRemotePowerShell()
        {
            return prepareExchangeRemotePowerShell(false, false);
        }

        /// <summary>
        /// Asks the cached runspace whether $session is in the Opened state. A session that is not
        /// open is removed right away, so the next call builds a new one. With no cached runspace,
        /// the result is false.
        /// </summary>
        unsafe public Boolean checkSessionState()
        {
            Boolean isSessionOpen = false;
            if (useCachedRunSpace)
            {
                ps = (PowerShell)runSpaceHash["powershell"];
                PSCommand checkSessionCommand = new PSCommand();
                checkSessionCommand.AddScript("$pssession = @();" +
                                              "$pssessiontatus = New-Object PSObject; " +
                                              "if ($session.State -eq 'Opened') {$pssessiontatus | Add-Member NoteProperty -Name 'isSessionOpen' -Value true;} "+
                                              "else { $pssessiontatus | Add-Member NoteProperty -Name 'isSessionOpen' -Value false;}"+
                                              "$pssession += $pssessiontatus;" +
                                              "$pssession|select isSessionOpen");
                ps.Commands = checkSessionCommand;
                Collection<PSObject> psOutput = ps.Invoke();
                // More than one output object counts as closed. No output also leaves false.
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
                ps.Streams.ClearStreams();
                if (!isSessionOpen)
                    removeRunSpace();          
            }
            return isSessionOpen;
        }

        // Method to stop the report generation
        public void stopExchangeOperation()
        {
            Exception excep = null;
            try
            {
                // The same lock as the entry removal in removeRunSpace, so a flag cannot be set on
                // an entry while it is being removed.
                Monitor.Enter(ExchangeRunSpaceCache.sysobjStop);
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
                excep = ex;
                Log(2, "Exchange Stop error: Message : " + (excep.Message) + " .StackTrace : " + excep.StackTrace);
            }
            finally
            {
                Monitor.Exit(ExchangeRunSpaceCache.sysobjStop);
            }
 
        }
    }
}
