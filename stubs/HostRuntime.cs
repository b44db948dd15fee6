/*
 * STAND-IN of the host runtime that loads TorraVo, which these machines lack; not the real runtime.
 * It hands Global the host's entry points, runs host methods that its caller registers by name,
 * gives new host objects their oids, runs thread jumps on one host thread of its own, and builds
 * and reads the DskParam layout itself (never through TorraVo.Convert).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using TorraVo;

namespace Stubs
{
    /// <summary>A host object's oid: class number and instance number.</summary>
    public struct HostOid
    {
        public UInt16 classNo;
        public Int64 instance;

        public override string ToString()
        {
            return "oid " + classNo + "." + instance;
        }
    }

    /// <summary>An argument of io usage, written back by the call.</summary>
    public class Io
    {
        public object value;
    }

    public unsafe class HostRuntime
    {
        /// <summary>The host's answer when no method is registered under a name.</summary>
        public const int NoSuchMethod = 1090;

        readonly Dictionary<string, Func<object[], object>> m_methods = new Dictionary<string, Func<object[], object>>();
        readonly Dictionary<string, HostOid> m_lastOids = new Dictionary<string, HostOid>();
        readonly BlockingCollection<Action> m_jumps = new BlockingCollection<Action>();

        [ThreadStatic]
        static IntPtr t_context;

        public Thread hostThread { get; }

        public HostRuntime()
        {
            Global globals = Global.GetGlobals();
            globals.g_CallBack = CallBack;
            globals.g_CallBackGui = CallBack;
            globals.g_GetJadeThread = () => (void*)t_context;
            globals.g_SetThreadToJadeThread = context => t_context = (IntPtr)context;
            globals.g_RunOnJadeThread = RunOnHostThread;

            hostThread = new Thread(() =>
            {
                t_context = (IntPtr)Thread.CurrentThread.ManagedThreadId;
                foreach (Action jump in m_jumps.GetConsumingEnumerable())
                {
                    jump();
                }
            });
            hostThread.IsBackground = true;
            hostThread.Start();
        }

        /// <summary>The host method name of the object with host id id.</summary>
        public void Register(int id, string name, Func<object[], object> method)
        {
            lock (m_methods)
            {
                m_methods[id + ":" + name] = method;
            }
        }

        int CallBack(int id, int command, DskParam* pParam, DskParam* pRetn, string name, UInt64* pOid)
        {
            if (command == (int)CALLBACK.HM_CREATE_OBJECT)
            {
                HostOid oid;
                lock (m_lastOids)
                {
                    if (!m_lastOids.TryGetValue(name, out oid))
                    {
                        oid.classNo = (UInt16)(m_lastOids.Count + 1);
                    }
                    oid.instance++;
                    m_lastOids[name] = oid;
                }
                WriteOid(pOid, oid);
                return 0;
            }

            Func<object[], object> method;
            lock (m_methods)
            {
                if (!m_methods.TryGetValue(id + ":" + name, out method))
                {
                    return NoSuchMethod;
                }
            }
            object[] args = new object[pParam == null ? 0 : pParam->val.list.cElements];
            for (int i = 0; i < args.Length; i++)
            {
                args[i] = ReadEntry(pParam, i);
            }
            object result = method(args);
            if (pRetn != null)
            {
                Write(pRetn, result);
            }
            return 0;
        }

        int RunOnHostThread(JadeGenericCallback callback, void* pParam)
        {
            IntPtr param = (IntPtr)pParam;
            int result = 0;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                m_jumps.Add(() =>
                {
                    DskHandle handle;
                    handle.context = t_context;
                    result = callback(&handle, (void*)param);
                    done.Set();
                });
                done.WaitOne();
            }
            return result;
        }

        /// <summary>A zeroed block that holds one DskParam.</summary>
        public DskParam* NewParam()
        {
            return (DskParam*)JomUtils.GetJomMemory(sizeof(DskParam));
        }

        /// <summary>The list that Invoke takes: the member's name, two host entries, the arguments.</summary>
        public DskParam* InvokeList(string member, params object[] args)
        {
            object[] values = new object[args.Length + 3];
            values[0] = member;
            args.CopyTo(values, 3);
            return List(values);
        }

        public DskParam* List(params object[] values)
        {
            DskParam* list = NewParam();
            list->formatIndicator = VariantFormat.DSK_LIST;
            list->val.list.cElements = (Int16)values.Length;
            for (int i = 0; i < values.Length; i++)
            {
                DskParam* entry = NewParam();
                Write(entry, values[i]);
                list->val.list.pElement[i] = (Int64)entry;
            }
            return list;
        }

        public object ReadEntry(DskParam* list, int index)
        {
            return Read((DskParam*)list->val.list.pElement[index]);
        }

        public void Write(DskParam* p, object value)
        {
            if (value is Io)
            {
                p->type = (Int16)DskParamTypes.pvar;
                value = ((Io)value).value;
            }
            if (value == null)
            {
                p->formatIndicator = VariantFormat.DSK_ANY;
            }
            else if (value is Int32)
            {
                p->formatIndicator = VariantFormat.DSK_INTEGER;
                p->val[0] = (Int32)value;
            }
            else if (value is string)
            {
                p->formatIndicator = VariantFormat.DSK_STRING;
                p->val[0] = (Int64)Marshal.StringToCoTaskMemUni((string)value);
                p->val[1] = ((string)value).Length;
            }
            else if (value is HostOid)
            {
                p->formatIndicator = VariantFormat.DSK_OBJECT;
                WriteOid(&p->val, (HostOid)value);
            }
            else if (value is Boolean)
            {
                p->formatIndicator = VariantFormat.DSK_BOOLEAN;
                p->val[0] = (Boolean)value ? 1 : 0;
            }
            else
            {
                throw new NotSupportedException("The stand-in writes no " + value.GetType());
            }
        }

        /// <summary>Ten bytes: the class number, then the instance number.</summary>
        static void WriteOid(void* p, HostOid oid)
        {
            *(UInt16*)p = oid.classNo;
            *(Int64*)((byte*)p + 2) = oid.instance;
        }

        public object Read(DskParam* p)
        {
            switch (p->formatIndicator)
            {
                case VariantFormat.DSK_ANY:
                    return null;
                case VariantFormat.DSK_OBJECT:
                    HostOid oid;
                    oid.classNo = *(UInt16*)&p->val;
                    oid.instance = *(Int64*)((byte*)&p->val + 2);
                    return oid;
                case VariantFormat.DSK_BOOLEAN:
                    return p->val[0] != 0;
                case VariantFormat.DSK_BYTE:
                    return (Byte)p->val[0];
                case VariantFormat.DSK_INTEGER:
                    return (Int32)p->val[0];
                case VariantFormat.DSK_INTEGER64:
                    return p->val[0];
                case VariantFormat.DSK_REAL:
                    return BitConverter.Int64BitsToDouble(p->val[0]);
                case VariantFormat.DSK_DECIMAL:
                    return *(Decimal*)&p->val;
                case VariantFormat.DSK_CHARACTER:
                    return (Char)p->val[0];
                case VariantFormat.DSK_STRING:
                    return new string((char*)p->val[0], 0, (int)p->val[1]);
                case VariantFormat.DSK_TIMESTAMP:
                    return new DateTime(p->val[0]);
                case VariantFormat.DSK_BINARY:
                    byte[] bytes = new byte[p->val[1]];
                    Marshal.Copy((IntPtr)p->val[0], bytes, 0, bytes.Length);
                    return bytes;
            }
            throw new NotSupportedException("The stand-in reads no format " + p->formatIndicator);
        }
    }
}
