/*
 * Tears down an Exchange Online module session kept in ExchangeModuleRunSpaceCache, from an object
 * that can be called across application domains, and checks whether a command exists in a given
 * PowerShell. removeRunSpace looks the session up by sessionId, disconnects, unloads the module,
 * drops the cache entry and then disposes the runspace and PowerShell object. Logging goes through
 * the static CommonLogger, which hasCmdlet replaces with a new CommonUtil bound to the caller's
 * JNIEnv, so removeRunSpace logs through whichever logger the latest hasCmdlet call set.
 */
using PowershellData;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.Mail;
using System.Security;

namespace PowershellData
{
    public class ExchangeModuleAppDomain : MarshalByRefObject
    {
        public AppDomain parentAppDomain;
        public String userName;
        public String password;
        public String azureEnvironment;
        public String sessionId;
        public String modulePath;
        public unsafe JNIEnv_* env;
        PowerShell ps = null;
        /// <summary>
        /// Static, so every instance in this application domain shares it; each hasCmdlet call
        /// overwrites it.
        /// </summary>
        public static CommonUtil CommonLogger;
        Hashtable runSpaceCache;
        Boolean useCachedRunSpace;
        Runspace runSpace;
        String sessionIdFinal;
        // proxy scenario
        Boolean proxyAutoConfigUrlNotFound = false;
        Boolean isProxyConfigured = false;
        Boolean reloadOnException;

        public List<string> colList;
        
        unsafe public _jobject* nativeListenerClass;
        unsafe public _jmethodID* updateDataID;

        public Boolean isReportStopping = false;    

        public ExchangeModuleAppDomain(AppDomain currentDomain, String userName, String password, 
                                        String sessionId, String azureEnvironment,
                                        String modulePath, Boolean isProxyConfigured)
        {
            this.parentAppDomain = currentDomain; this.userName = userName; this.password = password;
            this.sessionId = sessionId; this.azureEnvironment = azureEnvironment; this.isReportStopping = false;
            this.modulePath = modulePath; this.proxyAutoConfigUrlNotFound = false;
            this.isProxyConfigured = isProxyConfigured;
            this.reloadOnException = true;
        }

        public void removeRunSpace()
        {
            PSCommand psCommand = null;
            PowerShell process;
            // This lookup only decides whether there is anything to tear down; an id with no
            // cached session makes the method do nothing.
            useCachedRunSpace = ExchangeModuleRunSpaceCache.getRunspaceHash(sessionId) != null;
            if (useCachedRunSpace)
            {
                try
                {
                    // The entry's "powershell" key must hold the PowerShell that owns the session;
                    // a missing key ends in the catch below.
                    Hashtable sessionHash = ExchangeModuleRunSpaceCache.getRunspaceHash(sessionId);
                    process = (PowerShell)sessionHash["powershell"];
                    psCommand = new PSCommand();
                    // Disconnect runs while the module is still loaded, then the module is
                    // removed; -Confirm:$false suppresses the confirmation prompt.
                    psCommand.AddScript("DisConnect-ExchangeOnline -Confirm:$false");
                    process.Commands = psCommand;
                    process.Invoke();

                    psCommand = new PSCommand();
                    psCommand.AddScript("Remove-module ExchangeOnlineManagement");
                    // Out-String turns the removal's output into text, which is discarded.
                    psCommand.Commands.Add("Out-String");
                    CommonLogger.Log(1, "ExchangeModule::Grmcommands: " + psCommand);
                    process.Commands = psCommand;
                    process.Invoke();
                    // Taken from the PowerShell before disposal so the runspace can still be
                    // closed after the cache entry is gone.
                    runSpace = process.Runspace;

                    sessionIdFinal = sessionId;

                    // The cache entry goes first, so later lookups stop finding a session whose
                    // objects are about to be disposed.
                    ExchangeModuleRunSpaceCache.removeRunSpaceHash(sessionIdFinal);
                    if (runSpace != null)
                    {
                        CommonLogger.Log(1, "ExchangeModule::Going to dispose runspace for user: " + this.sessionIdFinal);
                        runSpace.Close();
                        runSpace.Dispose();
                        runSpace = null;
                        CommonLogger.Log(1, "ExchangeModule::Session removed, runspace disposed for user:" + sessionIdFinal);
                    }
                    if (process != null)
                    {
                        process.Dispose();
                        process = null;
                        CommonLogger.Log(1, "ExchangeModule::Session removed, powershell object disposed for user:" + this.sessionIdFinal);
                    }

                }
                catch (Exception e)
                {
                    // Any failure above ends here and skips the remaining steps, so a failure
                    // before the cache removal leaves the entry in place.
                    CommonLogger.Log(2, "Error occured while removing runspace" + e.StackTrace);
                }
            }
        }

        unsafe public void stopExchangeModuleOperation(JNIEnv_* jniEnv)
        {
            // Raises the flag on the shared static CommonLogger, not on this object's
            // isReportStopping.
            CommonLogger.isReportStopping = true;           
        }


        /// <summary>
        /// Works on the PowerShell the caller passes, not on a cached session.
        /// </summary>
        unsafe public Boolean hasCmdlet(JNIEnv_* env, PowerShell ps, String cmdletName, _jobject* nativeException)
        {
            PSCommand psCommand = null;
            Boolean hasCmd = false;
            Collection<ErrorRecord> psError = null;
            Collection<PSObject> psOutput = null;
            // Rebinds the shared logger and error handler to this JNIEnv and nativeException on
            // every call.
            CommonLogger = new CommonUtil();
            CommonLogger.InitializeJNIIDs(env);
            CommonLogger.setErrorObject(nativeException);
            try
            {


                psCommand = new PSCommand();
                // The name is passed as a script parameter rather than pasted into the script
                // text, so it is not parsed as PowerShell.
                psCommand.AddScript("param($cmdletName) Get-Command -Name $cmdletName;");
                psCommand.AddParameter("cmdletName", cmdletName);
                ps.Commands = psCommand;
                psOutput = ps.Invoke();
                psError = ps.Streams.Error.ReadAll();
                // Get-Command writes an error record when nothing matches, so any error means
                // absent; no error counts as present even when the output is empty.
                if (psError.Count > 0)
                {
                    hasCmd = false;
                }
                else
                {
                    hasCmd = true;
                }
                // Clears the streams so errors from this lookup are not read after the next
                // command on the same PowerShell.
                ps.Streams.ClearStreams();

            }
            catch (Exception ex)
            {
                // On an exception hasCmd stays false.
                CommonLogger.Log(2, "O365Powershell - Unable to execute hasCmdlet() : Message - " + ex.Message + " StackTrace - " + ex.StackTrace);
            }

            return hasCmd;
        }
    }
}
