/*
 * Holds process-wide state in a single instance reached through GetGlobals: the id-to-proxy maps,
 * the object-to-oid mapper and the delegates through which the library calls into the host. The
 * host assigns the delegate fields after loading the library, and the static wrappers forward
 * straight to them. None of CallBack, CallBackGui, GetJadeThread, SetThreadToJadeThread or
 * RunOnJadeThread can be used before that, because an unset field gives a NullReferenceException.
 */
using System;
using System.Timers;
using System.Security;
using System.Security.Permissions;
using ShortDskObjectId = System.UInt64;

namespace TorraVo
{
    public class Global
    {
        /// <summary>
        /// The private constructor and the static initializer below make m_oneAndOnly the only
        /// instance.
        /// </summary>
        private Global()
        {

        }

        private static Global m_oneAndOnly = new Global();

        public static object syncObject = new Object();

        public static Global GetGlobals()
        {

            return Global.m_oneAndOnly;


        }

        public readonly ObjectIdMap g_Id2Proxy = new ObjectIdMap();
        public readonly ControlIdMap g_ControlId2Proxy = new ControlIdMap();

        public readonly Obj2Jom g_ObjectMapper = new Obj2Jom();

        // The host's entry points, handed in by the host when it loads the library.
        public unsafe delegate int HostCallBack(int id, int command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid);
        public unsafe delegate void* HostGetThread();
        public unsafe delegate void HostSetThread(void* thread);
        public unsafe delegate int HostRunOnThread(JadeGenericCallback callback, void* pParam);

        /// <summary>
        /// Each of these must be set by the host before its static wrapper is called.
        /// </summary>
        public HostCallBack g_CallBack;
        public HostCallBack g_CallBackGui;
        public HostGetThread g_GetJadeThread;
        public HostSetThread g_SetThreadToJadeThread;
        public HostRunOnThread g_RunOnJadeThread;

        public static unsafe int CallBack(int id, int command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid)
        {
            return m_oneAndOnly.g_CallBack(id, command, pParam, pRetn, name, pOid);
        }

        public static unsafe int CallBackGui(int id, int command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid)
        {
            return m_oneAndOnly.g_CallBackGui(id, command, pParam, pRetn, name, pOid);
        }

        public static unsafe void* GetJadeThread()
        {
            return m_oneAndOnly.g_GetJadeThread();
        }

        public static unsafe void SetThreadToJadeThread(void* thread)
        {
            m_oneAndOnly.g_SetThreadToJadeThread(thread);
        }

        /// <summary>
        /// Has the host run callback on its own thread; returns the host's result.
        /// </summary>
        public static unsafe int RunOnJadeThread(JadeGenericCallback callback, void* pParam)
        {
            return m_oneAndOnly.g_RunOnJadeThread(callback, pParam);
        }

        /// <summary>
        /// This is the managed thread id, not the operating-system thread id.
        /// </summary>
        public static UInt32 GetCurrentThreadId()
        {
            return (UInt32)System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Writes to standard error, prefixed with the library's tag.
        /// </summary>
        public static void Log(String text)
        {
            Console.Error.WriteLine("TorraVo: " + text);
        }
    }
}
