using System;
using System.Reflection;
using ShortDskObjectId = System.UInt64;

namespace TorraVo
{
    public partial class CDotNetObject
    {
        /// <summary>
        /// List entry 0 is the member's name (with InvokeMethod's optional tail), entries 1 and 2 are
        /// the host's, and the arguments start at entry 3.
        /// </summary>
        public unsafe int Invoke(DskParam* pParams, DskParam* pRetn)
        {
            Object memberName = null;
            try
            {
                Convert converter = new Convert(CreateJomObject);
                converter.FromDskParam(ref memberName, typeof(String), *pParams->pval);
                return InvokeMethod(m_object, (String)memberName, converter, pParams, pRetn);
            }
            catch (Exception ex)
            {
                return ReportError(ex is TargetInvocationException ? ex.InnerException : ex, 14575, (String)memberName, null);
            }
        }

        /// <summary>
        /// pParams lists the events that the host's class implements; each is handled by the host
        /// method of the same name.
        /// </summary>
        public unsafe int ImplementedEvents(DskParam* pParams, DskParam* pRetn)
        {
            Convert converter = new Convert(CreateJomObject);
            for (int i = 0; i < pParams->parameterCount; i++)
            {
                Object eventName = null;
                try
                {
                    converter.FromDskParam(ref eventName, typeof(String), pParams->pval[i]);
                    RegisterForEvent((String)eventName, (String)eventName, true);
                }
                catch (Exception ex)
                {
                    return ReportError(ex, 14575, (String)eventName, null);
                }
            }
            return 0;
        }

        public Int32 ReportError(Exception ex, Int32 jadeError, String pItem, String extra)
        {
            Global.Log(String.Format("Error {0}: {1} {2} {3}", jadeError, pItem, extra, ex == null ? null : ex.Message));
            return jadeError;
        }

        /// <summary>
        /// Asks the host for an object of its own for obj and maps obj to it; the null oid when the
        /// host refuses.
        /// </summary>
        public unsafe ManagedShortOid CreateJomObject(Object obj)
        {
            // A short oid spans ten bytes.
            ShortDskObjectId* pOid = stackalloc ShortDskObjectId[2];
            if (CallBack((int)CALLBACK.HM_CREATE_OBJECT, null, null, obj.GetType().FullName, pOid) != 0)
            {
                return ManagedShortOid.NullOid();
            }
            Convert.AddMapping(obj, pOid);
            return new ManagedShortOid(pOid);
        }
    }
}
