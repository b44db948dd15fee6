/*
 * Two dictionaries keyed by integer id, one holding CDotNetObject proxies and one holding
 * CDotNetControl proxies, whose Add and Remove run under a Monitor lock. Each class has its own
 * static lock, shared by all its instances.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TorraVo
{
    [DefaultMember("Item")]
    public class ObjectIdMap : Dictionary<int, CDotNetObject>
    {
        static Object syncObject = new Object();
        /// <summary>
        /// This Add hides Dictionary.Add rather than overriding it, so only calls made through an
        /// ObjectIdMap reference take the lock, and reads through the indexer or TryGetValue are
        /// not locked. A duplicate key throws ArgumentException, and finally still releases the
        /// lock.
        /// </summary>
        public void Add(int key, CDotNetObject value)
        {
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                base.Add(key, value);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }
        /// <summary>
        /// Returns false for a missing key instead of throwing.
        /// </summary>
        public bool Remove(int key)
        {
            bool result;
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                result = base.Remove(key);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
            return result;
        }

    }
    [DefaultMember("Item")]
    public class ControlIdMap : Dictionary<int, CDotNetControl>
    {
        static Object syncObject = new Object();
        public void Add(int key, CDotNetControl value)
        {
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                base.Add(key, value);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }
        public bool Remove(int key)
        {
            bool result;
            try
            {
                System.Threading.Monitor.Enter(syncObject);
                result = base.Remove(key);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
            return result;
        }
    }
}
