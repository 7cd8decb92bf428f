/*
 * Creates O365CSharp objects inside one separate AppDomain per tenant id, through a single shared
 * processor created on first use. getAppDomain creates a tenant's domain on its first request and
 * caches it. Every newO365CSharp overload builds the object inside that domain from the assembly
 * that holds O365CSharp, passing its constructor arguments as an object array. The callback
 * overloads first store the callback in a static slot of CppDelegateHandler, then call
 * createParentDelegateObject on the result. If any step throws, the exception is logged and an
 * O365CSharp built in the current domain is returned instead.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Security.Policy;

namespace O365Management
{
    public class AppDomainProcessor
    {
        /// <summary>
        /// Static because it guards the static instance field before any processor exists.
        /// </summary>
        private static readonly Object singletonLock = new Object();
        /// <summary>
        /// Serializes domain creation so that two threads asking for the same tenant id create only
        /// one domain.
        /// </summary>
        private readonly Object createAppDomainLock = new Object();
        /// <summary>
        /// Maps a tenant id string to its AppDomain; Hashtable supports many readers alongside a
        /// single writer, which is why getAppDomain reads it outside the lock.
        /// </summary>
        private Hashtable appDomainCache = null;
        private static AppDomainProcessor instance = null;

        private AppDomainProcessor()
        {
            appDomainCache = new Hashtable();

            // Registered once, because only the single instance ever runs this constructor.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// Returns the O365CSharp assembly for every failed load in the current domain, whatever
        /// args.Name asks for.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return typeof(O365CSharp).Assembly;
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops a second thread that passed the outer test from creating another.
        /// </summary>
        public static AppDomainProcessor getInstance()
        {
            if (instance == null)
            {
                lock (singletonLock)
                {
                    if (instance == null)
                    {
                        instance = new AppDomainProcessor();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Example: two threads both miss on "t1"; the first takes the lock, creates the domain
        /// named "t1" and caches it, and the second finds it on its re-check. A null tenantId makes
        /// the Hashtable indexer throw, which the callers catch.
        /// </summary>
        public AppDomain getAppDomain(String tenantId)
        {
            AppDomain appDomain = ((AppDomain)appDomainCache[tenantId]);

            if (appDomain != null)
            {
                return appDomain;
            }
            else
            {
                lock (createAppDomainLock)
                {
                    // Re-read under the lock because another thread may have stored the domain
                    // since the unlocked read.
                    appDomain = ((AppDomain)appDomainCache[tenantId]);
                    if (appDomain == null)
                    {
                        appDomain = AppDomain.CreateDomain(tenantId);
                        appDomainCache[tenantId] = appDomain;
                    }
                }
                return ((AppDomain)appDomainCache[tenantId]);
            }
        }

        public O365CSharp newO365CSharp(String tenantId)
        {
            O365CSharp o365CSharp;

            try
            {
                AppDomain appDomain = getAppDomain(tenantId);
                // The constructor run in the tenant domain is chosen by the argument array; an
                // empty array selects the parameterless one.
                o365CSharp = ((O365CSharp)appDomain.CreateInstanceFromAndUnwrap(typeof(O365CSharp).Assembly.Location, typeof(O365CSharp).FullName, false, BindingFlags.Default, null, new object[] { }, null, null));

                return o365CSharp;
            }
            catch (Exception e)
            {
                O365CSharp.log(e.Data.ToString());
                O365CSharp.log(e.Message);
                O365CSharp.log(e.StackTrace);
            }

            // Reached only after an exception; the object then lives in the calling domain rather
            // than the tenant's.
            return new O365CSharp();
        }

        public O365CSharp newO365CSharp(String tenantId, String tenantPass, bool connectToOffice365)
        {
            O365CSharp o365CSharp;

            try
            {
                AppDomain appDomain = getAppDomain(tenantId);
                o365CSharp = ((O365CSharp)appDomain.CreateInstanceFromAndUnwrap(typeof(O365CSharp).Assembly.Location, typeof(O365CSharp).FullName, false, BindingFlags.Default, null, new object[] { tenantId, tenantPass, connectToOffice365 }, null, null));

                return o365CSharp;
            }
            catch (Exception e)
            {
                O365CSharp.log(e.Data.ToString());
                O365CSharp.log(e.Message);
                O365CSharp.log(e.StackTrace);
            }

            return new O365CSharp(tenantId, tenantPass, connectToOffice365);
        }

        public O365CSharp newO365CSharp(String tenantId, CppDelegateHandler.CppAddUpdateDelegate addOrUpdateDelegate, bool isAdd)
        {
            O365CSharp o365CSharp;

            try
            {
                if (isAdd)
                {
                    // Static fields belong to each AppDomain, so this stores the callback in the
                    // calling domain only, and only if no add callback was set before.
                    CppDelegateHandler.setAddFuncDelegate(addOrUpdateDelegate);
                }
                else
                {
                    CppDelegateHandler.setUpdateFuncDelegate(addOrUpdateDelegate);
                }

                AppDomain appDomain = getAppDomain(tenantId);
                // The tenant-domain constructor receives the calling domain as its only argument.
                o365CSharp = ((O365CSharp)appDomain.CreateInstanceFromAndUnwrap(typeof(O365CSharp).Assembly.Location, typeof(O365CSharp).FullName, false, BindingFlags.Default, null, new object[] { AppDomain.CurrentDomain }, null, null));
                // Must come after construction, because it is a call on the object created in the
                // tenant domain.
                o365CSharp.createParentDelegateObject(isAdd);

                return o365CSharp;
            }
            catch (Exception e)
            {
                O365CSharp.log(e.Data.ToString());
                O365CSharp.log(e.Message);
                O365CSharp.log(e.StackTrace);
            }

            // The fallback object is built in this domain and linked to the callback like the
            // tenant-domain one.
            o365CSharp = new O365CSharp(AppDomain.CurrentDomain);
            // Made for the same reason as the call on the tenant-domain object.
            o365CSharp.createParentDelegateObject(isAdd);
            return o365CSharp;
        }

        public O365CSharp newO365CSharp(String tenantId, String tenantPass, CppDelegateHandler.CppAddUpdateDelegate addOrUpdateDelegate, bool isAdd)
        {
            O365CSharp o365CSharp;

            try
            {
                if (isAdd)
                {
                    CppDelegateHandler.setAddFuncDelegate(addOrUpdateDelegate);
                }
                else
                {
                    CppDelegateHandler.setUpdateFuncDelegate(addOrUpdateDelegate);
                }

                AppDomain appDomain = getAppDomain(tenantId);
                // Only the calling domain and tenantId reach the tenant-domain constructor;
                // tenantPass is used only by the fallback below.
                o365CSharp = ((O365CSharp)appDomain.CreateInstanceFromAndUnwrap(typeof(O365CSharp).Assembly.Location, typeof(O365CSharp).FullName, false, BindingFlags.Default, null, new object[] { AppDomain.CurrentDomain, tenantId }, null, null));
                o365CSharp.createParentDelegateObject(isAdd);

                return o365CSharp;
            }
            catch (Exception e)
            {
                O365CSharp.log(e.Data.ToString());
                O365CSharp.log(e.Message);
                O365CSharp.log(e.StackTrace);
            }

            // The fallback passes IntPtr.Zero because this overload receives no handle.
            o365CSharp = new O365CSharp(tenantId, tenantPass, AppDomain.CurrentDomain, IntPtr.Zero);
            o365CSharp.createParentDelegateObject(isAdd);
            return o365CSharp;
        }

        public O365CSharp newO365CSharp(String tenantId, String tenantPass, CppDelegateHandler.CppAddUpdateDelegate addOrUpdateDelegate, IntPtr javaObjHolder, bool isAdd)
        {
            O365CSharp o365CSharp;

            try
            {
                if (isAdd)
                {
                    CppDelegateHandler.setAddFuncDelegate(addOrUpdateDelegate);
                }
                else
                {
                    CppDelegateHandler.setUpdateFuncDelegate(addOrUpdateDelegate);
                }

                O365CSharp.log("About to create appdomain member..");
                AppDomain appDomain = getAppDomain(tenantId);
                // The handle is passed unchanged into the tenant-domain constructor.
                o365CSharp = ((O365CSharp)appDomain.CreateInstanceFromAndUnwrap(typeof(O365CSharp).Assembly.Location, typeof(O365CSharp).FullName, false, BindingFlags.Default, null, new object[] { tenantId, tenantPass, AppDomain.CurrentDomain, javaObjHolder }, null, null));
                o365CSharp.createParentDelegateObject(isAdd);
                O365CSharp.log("Appdomain member created..");

                return o365CSharp;
            }
            catch (Exception e)
            {
                O365CSharp.log(e.Data.ToString());
                O365CSharp.log(e.Message);
                O365CSharp.log(e.StackTrace);
            }

            // The fallback keeps the handle and is linked to the callback like the tenant-domain one.
            o365CSharp = new O365CSharp(tenantId, tenantPass, AppDomain.CurrentDomain, javaObjHolder);
            o365CSharp.createParentDelegateObject(isAdd);
            return o365CSharp;
        }

        public O365CSharp newO365CSharp(String tenantId, String tenantPass)
        {
            O365CSharp o365CSharp;

            try
            {
                AppDomain appDomain = getAppDomain(tenantId);
                o365CSharp = ((O365CSharp)appDomain.CreateInstanceFromAndUnwrap(typeof(O365CSharp).Assembly.Location, typeof(O365CSharp).FullName, false, BindingFlags.Default, null, new object[] { tenantId, tenantPass }, null, null));

                return o365CSharp;
            }
            catch (Exception e)
            {
                O365CSharp.log(e.Data.ToString());
                O365CSharp.log(e.Message);
                O365CSharp.log(e.StackTrace);
            }

            // Fallback with the same two arguments, built in the calling domain.
            return new O365CSharp(tenantId, tenantPass);
        }

        // Resource cleanup methods
        ~AppDomainProcessor()
        {
            // Unloads each cached domain; a failed unload is logged and the loop moves on to the
            // next one.
            if (appDomainCache != null && appDomainCache.Count > 0)
            {
                try
                {
                    foreach (Object appDomainObj in appDomainCache.Values)
                    {
                        try
                        {
                            AppDomain.Unload((AppDomain)appDomainObj);
                        }
                        catch (Exception e)
                        {
                            O365CSharp.log(e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    O365CSharp.log("Error occurred when unloading AppDomain:" + e.Message);
                }
            }
            // Dropping the reference after unloading means the cache no longer refers to the
            // domains.
            appDomainCache = null;
        }
    }
}
