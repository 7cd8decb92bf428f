using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text;

namespace Migration
{
    /// <summary>
    /// Wraps PowerShell execution for the migration. It holds one credential built at construction,
    /// and every command run through this instance uses it.
    /// </summary>
    public class MigrateCSharp
    {
        #region variables

        private Runspace r;

        // This is used to store the username, password and the computer name for
        // accessing the remote computers using powershell
        private string domainName = "";
        private string userName = "";
        private string password = "";
        private string serverName = "";

        // This will create the credentials based on the domain name, username and password
        PSCredential creds = null;
        #endregion
        /// <summary>
        /// The constructor. This will take 3 parameters: domain name, username and password
        /// and build the credentials that will be used to run the powershell commands
        /// on remote computers
        /// </summary>
        /// <param name="domainName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public MigrateCSharp(string domainName, string userName, string password)
        {
            log("DomainName: " + domainName + ", User name: " + userName);

            // If the user name is empty, or the domain or password is null, creds stays null and
            // scripts receive a null credential argument.
            if (userName != null && userName != "" && domainName != null && password != null)
            {
                SecureString secpasswd = stringToSecureString(password);

                string domainAndUser = domainName + "\\" + userName;
                if (userName.Contains("\\") || userName.Contains("@"))
                    domainAndUser = userName;

                creds = new PSCredential(domainAndUser, secpasswd);

            }
        }

        /// <summary>
		/// Convert a string to a secure string
		/// </summary>
		/// <param name="password"></param>
		/// <returns></returns>
		private SecureString stringToSecureString(string password)
        {
            SecureString sec = new SecureString();
            for (int i = 0; i < password.Length; i++)
            {
                // The password is copied one character at a time into the SecureString, because
                // SecureString has no constructor that takes a string.
                sec.AppendChar(password[i]);
            }
            return sec;
        }

        #region Helper functions to build JSon formatted strings from Hashtables

        private static string serializeToJsonArray(Object[] list)
        {
            // build JSON arraylist, with quotes around each string value, and commas in between strings
            string jsonStr = "[";
            int i = 0;
            int len = list.Length;
            for (i = 0; list != null && i < len; i++)
            {
                jsonStr = jsonStr + "\"" + escapeStringForJson(list[i].ToString()) + "\"";
                // The separator goes between items only, with no trailing comma. For example,
                // three items give ["a", "b", "c"].
                if (i < (len - 1)) jsonStr += ", ";
            }
            jsonStr += "]";
            return jsonStr;
        }

        private static string escapeStringForJson(string inputStr)
        {
            // Backslashes must be escaped before quotes. Otherwise the backslash added in front of
            // each quote would be doubled again. For example a"b\ becomes a\"b\\.
            inputStr = inputStr.Replace("\\", "\\\\");
            inputStr = inputStr.Replace("\"", "\\\"");
            inputStr = inputStr.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");

            return inputStr;
        }

        /// <summary>
        /// Helper function to parse ArrayList and create a JSon formatted string
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private static string serializeToJsonString(ArrayList list)
        {
            string jsonString = "[";
            int i = 0;
            int len = list.Count;
            for (i = 0; list != null && i < len; i++)
            {
                jsonString += serializeToJsonString(((Hashtable)list[i]));
                // Each element is cast to Hashtable, so an element of any other type throws
                // InvalidCastException.
                if (i < (len - 1)) jsonString += ", ";
            }
            jsonString += "]";
            return jsonString;
        }

        /// <summary>
        /// Helper function to parse a hashtable and return the data in the hashtable
        /// in the JSon format
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        private static string serializeToJsonString(Hashtable hash)
        {
            string jsonString = "{";

            // Get all the key/value pairs in the hashtable
            // Here we are assuming only a String or a Hashtable or an ArrayList can be the 
            //	data types of the values for the key/value pairs in the hasthable. This
            //	will work for what we need now in the migration.
            try
            {

                // Keys are copied to an array first, so the output follows the hashtable's
                // enumeration order, not the order in which the keys were inserted.
                string[] keys = new string[hash.Keys.Count];
                hash.Keys.CopyTo(keys, 0);

                int i = 0;
                int len = keys.Length;
                for (i = 0; i < len; i++)
                {
                    string key = keys[i];
                    Object val = hash[key];
                    jsonString = jsonString + "\"" + key + "\":";

                    // A string that starts with "[" and ends with "]" is taken to be JSON that is
                    // already formatted, such as the output of serializeToJsonArray, and is
                    // inserted without quotes.
                    if (val == null)
                        jsonString += "null";
                    else if (val.GetType().ToString().EndsWith(".String") && val.ToString().StartsWith("[") && val.ToString().EndsWith("]"))
                        jsonString += val.ToString();
                    else if (val.GetType().ToString().EndsWith(".String"))
                        jsonString = jsonString + "\"" + escapeStringForJson(hash[key].ToString()) + "\"";
                    else if (val.GetType().ToString().EndsWith(".Hashtable"))
                        jsonString += serializeToJsonString((Hashtable)val);
                    else if (val.GetType().ToString().EndsWith(".ArrayList"))
                    {
                        jsonString += serializeToJsonString((ArrayList)val);
                    }

                    if (i < (len - 1)) jsonString += ", ";
                }
            }
            catch (Exception te)
            {
                // After an exception the pairs written so far are kept, and the closing brace is
                // still appended below.
                log("Error when serializing: " + te.Message);
            }

            jsonString += "}";
            return jsonString;
        }

        #endregion

        #region PowerShell execution
        /// <summary>
        /// Runs the given script with the credentials as argument and collects the errors
        /// </summary>
        /// <param name="shellCommand"></param>
        /// <param name="errorString"></param>
        /// <returns></returns>
        private ICollection<PSObject> pipelineInvoke(Object shellCommand, ref string errorString)
        {
            log("Executing command with EMS...");
            //creates the runspace
            r = RunspaceFactory.CreateRunspace();
            r.Open();
            StringBuilder errors = new StringBuilder(); //get the errors that are returned for the powershell we are executing

            //creates the powershell process to do the work
            using PowerShell ps = PowerShell.Create();
            //add the powershell to run and the credentials we will run it as
            ps.AddScript((string)shellCommand).AddArgument(creds);

            ICollection<PSObject> results = null;

            //execute the runspace
            try
            {
                results = ps.Invoke();

                // Non-terminating errors do not throw. They are gathered from the error stream, so
                // an empty errorString means none were written.
                foreach (ErrorRecord record in ps.Streams.Error)
                    errors.Append(record.ToString());
                errorString = errors.ToString();
            }
            catch (Exception ex)
            {
                log(ex.ToString());
				// A terminating error replaces errorString with the exception message, and results
				// stays null.
				errorString = ex.Message;
            }
            finally
            {
                r.Dispose();
            }

            return results;
        }

        private ICollection<PSObject> executeCommand(Object shellCommand, ref string errorString)
        {

            ICollection<PSObject> results = pipelineInvoke(shellCommand, ref errorString);
            log("Powershell result :" + errorString);

            return results;
        }

        // Execute the shell command passed in and return the status and data in the data portion of the JSON
        // string
        public Hashtable executePowershellCMD(string shellCmdlet, bool usingADMT)
        {

            string statusOut = "";
            ICollection<PSObject> results = null;
            Hashtable resultsHash = new Hashtable();
            try
            {
                // The UI culture is set to en-US before the caller's script runs, so the status
                // text that callers read comes back in English regardless of the machine's
                // language.
                shellCmdlet = "[Threading.Thread]::CurrentThread.CurrentUICulture = 'en-US';" + shellCmdlet;


                log("Cmdlet :" + shellCmdlet);
                results = executeCommand(shellCmdlet, ref statusOut);

                StringBuilder psResult = new StringBuilder();

                if (results != null)
                {

                    foreach (PSObject resultPSObject in results)
                    {
                        psResult.Append(resultPSObject.ToString());
                    }
                    statusOut = statusOut + psResult.ToString();

                }
                // ADMT calls always report STATUS "0" with the text. Otherwise STATUS "1" means
                // there were no errors and no pipeline output at all, and STATUS "2" means either
                // errors or output. Any output text alone also gives "2".
                if (usingADMT)
                {
                    resultsHash.Add("STATUS", "0");
                    resultsHash.Add("statusDescription", statusOut);
                }
                else if (!usingADMT && statusOut == "")
                {

                    resultsHash.Add("STATUS", "1");

                }
                else
                {
                    resultsHash.Add("STATUS", "2");
                    resultsHash.Add("statusDescription", statusOut);
                }

                log("Result :" + statusOut);
            }
            catch (Exception ex)
            {
                log(ex.ToString());
                statusOut = ex.Message;

                // The status is only added if the try block did not already add it, because
                // Hashtable.Add throws on a duplicate key.
                if (!resultsHash.ContainsKey("STATUS"))
                {
                    resultsHash.Add("STATUS", "2");
                    resultsHash.Add("statusDescription", statusOut);
                }
            }

            return resultsHash;
        }

        public static void log(string message)
        {
            StreamWriter fileWriter = null;

            try
            {
                // The relative path resolves against the process's current directory. Write
                // failures go to the console and are never thrown to the caller.
                fileWriter = File.AppendText("../logs/ADMigrationLogs.txt");
                fileWriter.WriteLine(DateTime.Now + ":" + message);
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if(fileWriter != null)
                    fileWriter.Close();
            }
        }

        #endregion
        ~MigrateCSharp()
        {
        }

        public string getRIDMaster(string domainName)
        {
            ICollection<PSObject> results = null;
            // Single quotes are doubled so the domain name stays inside one PowerShell
            // single-quoted literal, and a null name becomes an empty literal.
            string powerShellCommand = "Get-ADDomain '" + (domainName ?? "").Replace("'", "''") + "'| Select RIDMaster";
            string RIDMaster = "";
          
            string statusOut = "";

            try
            {
                results = executeCommand(powerShellCommand, ref statusOut);

                // The member is read only when no errors were reported. If several objects come
                // back, the last non-empty one wins.
                if (statusOut.Length == 0 && results != null)
                {
                    foreach (PSObject ridMasters in results)
                    {
                        if (ridMasters != null && ridMasters.ToString() != "")
                        {
                            RIDMaster = getPSObjectMemberAsString(ridMasters, "RIDMaster");

                        }

                    }
                }


            }
            catch (Exception ex)
            {
                log("Error " + ex.Message);

            }

            log("RID Master for domain" + domainName + " is - " + RIDMaster);
            return RIDMaster;
        }

        public string getPSObjectMemberAsString(PSObject psobject, string key)
        {
            string str = "";

            // A missing member or a null value yields an empty string.
            if (psobject.Members[key] != null && psobject.Members[key].Value != null)
            {
                str = psobject.Members[key].Value.ToString();
            }

            return str;
        }

    }
}
