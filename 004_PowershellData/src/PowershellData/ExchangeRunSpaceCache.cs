/*
 * Keeps process-wide tables keyed by session id. userRunSpaceHash maps an id to the Hashtable that
 * holds that session's PowerShell objects, and reportStopStatus maps it to a stop flag. The
 * lookup, add and remove methods take sysobj around each access to userRunSpaceHash and swallow
 * any exception, while callers take sysobjStop themselves around reportStopStatus.
 * ExchangeModuleRunSpaceCache gives the same lookup and removal for its own table, with lock
 * statements.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management.Automation.Host;
using System.Threading;

namespace PowershellData
{
    public class ExchangeRunSpaceCache : CommonUtil
    {
        /// <summary>
        /// Lock object for userRunSpaceHash; the Monitor.Enter and Exit pairs below keep concurrent
        /// lookups and updates from interleaving.
        /// </summary>
        public static object sysobj = new object();
        public static Hashtable userRunSpaceHash = new Hashtable();
        public static Object sysobjStop = new object();

        /// <summary>
        /// Session id to a Boolean stop flag: false once a session is opened, true after a stop is
        /// requested.
        /// </summary>
        public static Hashtable reportStopStatus = new Hashtable(); 

        public static Hashtable getRunspaceHash(String sessionId)
        {
            Hashtable returnObj = null;
            try
            {
                Monitor.Enter(sysobj);
                // A missing id gives null, because the Hashtable indexer returns null for absent
                // keys; a swallowed exception also leaves null.
                returnObj = (Hashtable)userRunSpaceHash[sessionId];
            }
            catch (Exception) { }
            finally
            {
                Monitor.Exit(sysobj);
            }
            return returnObj;
        }

        public static void addRunSpaceHash(String sessionId, Hashtable runSpaceHash)
        {
            try
            {
                Monitor.Enter(sysobj);
                // Hashtable.Add throws on a duplicate id and the exception is swallowed, so the
                // existing entry is kept and the new one is dropped.
                userRunSpaceHash.Add(sessionId, runSpaceHash);
            }
            catch (Exception) { }
            finally
            {
                Monitor.Exit(sysobj);
            }
        }

        public static void removeRunSpaceHash(String sessionId)
        {
            try
            {
                Monitor.Enter(sysobj);
                // Removing an id that is not present does nothing.
                userRunSpaceHash.Remove(sessionId);
            }
            catch (Exception) { }
            finally
            {
                Monitor.Exit(sysobj);
            }
        }
    }
}

namespace PowershellData
{
    /// <summary>
    /// Process-wide cache of the Exchange Online module sessions, by session id, shaped like
    /// ExchangeRunSpaceCache. sysobj guards userRunSpaceHash.
    /// </summary>
    public class ExchangeModuleRunSpaceCache
    {
        public static object sysobj = new object();
        public static Hashtable userRunSpaceHash = new Hashtable();

        public static Hashtable getRunspaceHash(String sessionId)
        {
            lock (sysobj)
            {
                // Unlike ExchangeRunSpaceCache, an exception here, such as a failed cast, reaches
                // the caller.
                return (Hashtable)userRunSpaceHash[sessionId];
            }
        }

        public static void removeRunSpaceHash(String sessionId)
        {
            lock (sysobj)
            {
                userRunSpaceHash.Remove(sessionId);
            }
        }
    }
}
