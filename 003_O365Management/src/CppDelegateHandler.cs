/*
 * Keeps one add callback and one update callback in static fields and forwards data to one of
 * them, chosen per instance by isAdd.
 */
using System;
using System.Collections;
using System.Management.Automation;

namespace O365Management
{
    public class CppDelegateHandler : MarshalByRefObject
    {
        /// <summary>
        /// Callback that receives a table of data and the caller's handle and reports success as a
        /// bool.
        /// </summary>
        public delegate bool CppAddUpdateDelegate(Hashtable Arg, IntPtr javaObjHolder);

        public static CppAddUpdateDelegate addFuncDelegate = null;
        public static CppAddUpdateDelegate updateFuncDelegate = null;

        private bool isAdd = true;

        public CppDelegateHandler()
        {
        }

        public CppDelegateHandler(bool isAdd)
        {
            this.isAdd = isAdd;
        }

        public static void setAddFuncDelegate(CppAddUpdateDelegate funcDelegate)
        {
            // Only the first non-null assignment sticks; later calls are ignored until the slot is
            // cleared.
            if (addFuncDelegate == null)
                addFuncDelegate = funcDelegate;
        }

        public static void setUpdateFuncDelegate(CppAddUpdateDelegate funcDelegate)
        {
            if (updateFuncDelegate == null)
                updateFuncDelegate = funcDelegate;
        }

        /// <summary>
        /// If the chosen static slot was never set, calling it throws a NullReferenceException.
        /// </summary>
        public bool addOrUpdateData(Hashtable psoHash, IntPtr javaObjHandler)
        {
            if (isAdd)
            {
                return addFuncDelegate(psoHash, javaObjHandler);
            }
            else
            {
                return updateFuncDelegate(psoHash, javaObjHandler);
            }
        }
    }
}
