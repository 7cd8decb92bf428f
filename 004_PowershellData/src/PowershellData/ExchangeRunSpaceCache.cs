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
    /// <summary>
    /// Process-wide caches shared by every Exchange instance. sysobj guards userRunSpaceHash, and
    /// sysobjStop guards reportStopStatus.
    /// </summary>
    public class ExchangeRunSpaceCache : CommonUtil
    {
        public static object sysobj = new object();
        public static Hashtable userRunSpaceHash = new Hashtable();
        public static Object sysobjStop = new object();

        public static Hashtable reportStopStatus = new Hashtable(); 

        /// <summary>
        /// Returns null when the session has no entry.
        /// </summary>
        public static Hashtable getRunspaceHash(String sesssionId)
        {
            Hashtable returnObj = null;
            Hashtable obj = null;
            try
            {
                Monitor.Enter(sysobj);
                obj = (Hashtable)userRunSpaceHash[sesssionId];
                returnObj = obj;
            }
            catch (Exception) { }
            finally
            {
                Monitor.Exit(sysobj);
            }
            return returnObj;
        }

        /// <summary>
        /// Hashtable.Add throws on a duplicate key. That exception is swallowed, so the first
        /// runspace stays registered and the new one is not cached.
        /// </summary>
        public static void addRunSpaceHash(String sesssionId, Hashtable runSpaceHash)
        {
            try
            {
                Monitor.Enter(sysobj);
                userRunSpaceHash.Add(sesssionId, runSpaceHash);
            }
            catch (Exception) { }
            finally
            {
                Monitor.Exit(sysobj);
            }
        }

        /// <summary>
        /// Removing a key that is not there does nothing.
        /// </summary>
        public static void removeRunSpaceHash(String sesssionId)
        {
            try
            {
                Monitor.Enter(sysobj);
                userRunSpaceHash.Remove(sesssionId);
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

        /// <summary>
        /// Returns null when the session has no entry.
        /// </summary>
        public static Hashtable getRunspaceHash(String sesssionId)
        {
            lock (sysobj)
            {
                return (Hashtable)userRunSpaceHash[sesssionId];
            }
        }

        /// <summary>
        /// Removing a key that is not there does nothing.
        /// </summary>
        public static void removeRunSpaceHash(String sesssionId)
        {
            lock (sysobj)
            {
                userRunSpaceHash.Remove(sesssionId);
            }
        }
    }
}
