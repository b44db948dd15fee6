/*
 * Bridges host calls to .NET objects. Each CDotNetObject proxy has an integer id registered in the
 * global id map and wraps a target object, and the target's oid mapping lives in the global
 * Obj2Jom mapper. Convert moves values between DskParam slots and .NET values by format indicator.
 * For objects it uses that mapper, plus an optional delegate that mints oids for objects the
 * mapper does not know. InvokeMethod resolves a method by name and an optional type list or
 * metadata token, converts the arguments starting at the fourth parameter slot, and invokes the
 * method while saving and restoring the host thread. It then writes back by-reference arguments
 * and the return value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using ShortDskObjectId = System.UInt64;

namespace TorraVo
{
    /// <summary>
    /// Base of host-facing proxies: it remembers the managed thread that constructed it, and
    /// subclasses supply CallBack to reach the host.
    /// </summary>
    public abstract class Root
    {
        uint m_threadId;

       public unsafe abstract int CallBack(int command, DskParam * pParam, DskParam * pRetn, String name, ShortDskObjectId *pOid);

       
        public Root()
        {
            // Captured once at construction; GetCreatingThread returns this managed id and never
            // updates it.
            m_threadId = Global.GetCurrentThreadId();
        }

        public UInt32 GetCreatingThread()
        {
            return m_threadId;
        }

    }

    /// <summary>
    /// Thrown by FromDskParam when a format has no case or a value can't be turned into the
    /// requested type; inner holds the cast or overflow exception when there is one.
    /// </summary>
    public class DataConversionException : Exception
    {
        public DataConversionException(string message, Exception inner)
            : base(message, inner)
        {
        }
        public DataConversionException(string message)
            : base(message)
        {
        }
    }


    /// <summary>
    /// Converts between DskParam slots and .NET values. An instance holds the global object mapper
    /// and an optional delegate for creating host objects, and the delegate may be null when no new
    /// objects need oids.
    /// </summary>
    public class Convert 
    {
        public delegate ManagedShortOid CreateJomInstance(Object obj);

        Obj2Jom m_JomObjMappings;

        CreateJomInstance m_JomCreateDelegate;

        public Convert(CreateJomInstance jomCreateDelegate)
        {
            m_JomObjMappings = Global.GetGlobals().g_ObjectMapper;

            m_JomCreateDelegate = jomCreateDelegate;
        }

        /// <summary>
        /// Records obj against the oid at pOid in the global mapper, so later ToDskParam calls send
        /// that oid and FromDskParam on that oid returns obj.
        /// </summary>
        public unsafe static void AddMapping(Object obj, ShortDskObjectId* pOid)
        {
            Global.GetGlobals().g_ObjectMapper.Add(obj, new ManagedShortOid(pOid));
        }

        /// <summary>
        /// Names a format number for error messages only; for example, 51 gives "StringUtf8", and
        /// an unlisted number such as 99 prints as "99".
        /// </summary>
        String JadeTypeString(Int16 format)
        {
            String ret;
            switch (format)
            {
                case 3:
                    ret = "Object";
                    break;
                case 4:
                    ret = "Integer";
                    break;
                case 5:
                    ret = "Any";
                    break;
                case 7:
                    ret = "Boolean";
                    break;
                case 18:
                    ret = "Timestamp";
                    break;
                case 51:
                    ret = "StringUtf8";
                    break;
                default:
                    ret = format.ToString();
                    break;

            }

            return ret;
        }

        /// <summary>
        /// Reads val[0] as the enum's underlying integer type and boxes it as the enum; the format
        /// indicator is not checked, so any payload is taken as a number.
        /// </summary>
        unsafe Object EnumFromDskParam(Type enumType, DskParam* dp)
        {
            Object val = null;

            switch (Type.GetTypeCode(enumType))
            {
                case TypeCode.Byte:
                    val = (byte)dp->val[0];
                    break;
                case TypeCode.SByte:
                    val = (sbyte)dp->val[0];
                    break;
                case TypeCode.UInt16:
                    val = (ushort)dp->val[0];
                    break;
                case TypeCode.Int16:
                    val = (short)dp->val[0];
                    break;
                case TypeCode.UInt32:
                    val = (UInt32)dp->val[0];
                    break;
                case TypeCode.Int32:
                    val = (int)dp->val[0];
                    break;
                case TypeCode.Int64:
                    val = (Int64)dp->val[0];
                    break;
                case TypeCode.UInt64:
                    val = (UInt64)dp->val[0];
                    break;
            }
            // Enum.ToObject does not require a named member, so an undefined number still yields
            // an enum value.
            Object ret = Enum.ToObject(enumType, val);

            return ret;
        }

        /// <summary>
        /// Writes obj into *dp with its format. An object that is no value goes as an Object oid: the
        /// one that the mapping holds for it, else the one that the create delegate makes.
        /// </summary>
        public unsafe void ToDskParam(Object obj, DskParam* dp)
        {
            // Both words are cleared first, so a value that fills only val[0] leaves val[1] at
            // zero.
            dp->val[0] = 0;
            dp->val[1] = 0;
            if (obj is Enum)
            {
                // Enums travel as their underlying integer, so an Int32-based enum goes as
                // DSK_INTEGER and a UInt64-based one as DSK_INTEGER64.
                obj = System.Convert.ChangeType(obj, Enum.GetUnderlyingType(obj.GetType()));
            }
            // A null obj has TypeCode.Empty and falls to the default branch, where it is written
            // as DSK_OBJECT with whatever oid the mapping gives; the create delegate is not called
            // for null.
            switch (Type.GetTypeCode(obj == null ? null : obj.GetType()))
            {
                case TypeCode.Boolean:
                    dp->formatIndicator = VariantFormat.DSK_BOOLEAN;
                    dp->val[0] = (Boolean)obj ? 1 : 0;
                    break;
                case TypeCode.Byte:
                    dp->formatIndicator = VariantFormat.DSK_BYTE;
                    dp->val[0] = (Byte)obj;
                    break;
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                    dp->formatIndicator = VariantFormat.DSK_INTEGER;
                    dp->val[0] = System.Convert.ToInt32(obj);
                    break;
                // UInt32 goes as 64-bit because values above Int32.MaxValue, for example
                // 3000000000, would not fit DSK_INTEGER.
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    dp->formatIndicator = VariantFormat.DSK_INTEGER64;
                    dp->val[0] = System.Convert.ToInt64(obj);
                    break;
                // Single is widened to double and stored as raw IEEE bits in val[0], so 1.5f
                // arrives as the bits of the double 1.5.
                case TypeCode.Single:
                case TypeCode.Double:
                    dp->formatIndicator = VariantFormat.DSK_REAL;
                    dp->val[0] = BitConverter.DoubleToInt64Bits(System.Convert.ToDouble(obj));
                    break;
                case TypeCode.Decimal:
                    // The 16-byte Decimal is copied across both words of val.
                    dp->formatIndicator = VariantFormat.DSK_DECIMAL;
                    *(Decimal*)&dp->val = (Decimal)obj;
                    break;
                case TypeCode.Char:
                    dp->formatIndicator = VariantFormat.DSK_CHARACTER;
                    // Stores the UTF-16 code unit; for example, 'A' becomes 65.
                    dp->val[0] = (Char)obj;
                    break;
                case TypeCode.String:
                    // The characters are the host's from here on; it frees them as JomMemory.
                    StringConverter str = new StringConverter((String)obj);
                    dp->formatIndicator = VariantFormat.DSK_STRING;
                    dp->val[0] = (Int64)str.AsCharacter();
                    // val[1] carries the length in UTF-16 code units, for example 5 for "hello";
                    // the copied buffer is also null-terminated.
                    dp->val[1] = ((String)obj).Length;
                    break;
                case TypeCode.DateTime:
                    dp->formatIndicator = VariantFormat.DSK_TIMESTAMP;
                    // Only Ticks are sent, so DateTimeKind is lost; FromDskParam rebuilds a
                    // DateTime of kind Unspecified.
                    dp->val[0] = ((DateTime)obj).Ticks;
                    break;
                default:
                    // Byte arrays have TypeCode.Object, so they are picked out here, before the
                    // oid lookup, and sent as DSK_BINARY.
                    if (obj is Byte[])
                    {
                        ArrayToDskParam(obj, dp);
                        break;
                    }
                    ManagedShortOid oid = m_JomObjMappings.Get(obj);
                    // An oid is minted only for a non-null object that the mapping does not know,
                    // and only when the converter has a delegate; otherwise the oid returned by
                    // Get is sent as it is.
                    if (oid.IsNullOid() && obj != null && m_JomCreateDelegate != null)
                    {
                        oid = m_JomCreateDelegate(obj);
                    }
                    dp->formatIndicator = VariantFormat.DSK_OBJECT;
                    oid.GetShortDskOid((ShortDskObjectId*)&dp->val);
                    break;
            }
        }

        /// <summary>
        /// Copies the bytes into memory from JomUtils.GetJomMemory, then puts the pointer in val[0]
        /// and the byte count in val[1]; obj must be a Byte[], or the cast throws
        /// InvalidCastException.
        /// </summary>
        public unsafe void ArrayToDskParam(Object obj, DskParam* dp)
        {
            Byte[] bytes = (Byte[])obj;
            void* pBytes = JomUtils.GetJomMemory(bytes.Length);
            Marshal.Copy(bytes, 0, (IntPtr)pBytes, bytes.Length);
            dp->formatIndicator = VariantFormat.DSK_BINARY;
            dp->val[0] = (Int64)pBytes;
            dp->val[1] = bytes.Length;
        }

        /// <summary>
        /// Reads the param at address pParam into obj as a value of type, or of the param's own type
        /// when type is null.
        /// </summary>
        public unsafe void FromDskParam(ref Object obj, Type type, Int64 pParam)
        {
            // pParam is the address of a DskParam passed as an integer, as InvokeMethod reads it
            // from the pval table.
            DskParam* dp = (DskParam*)pParam;
            Object val;

            // Ref and out parameters report types such as Int32&, so the element type is the one
            // used for conversion.
            if (type != null && type.IsByRef)
            {
                type = type.GetElementType();
            }
            // Enums are decoded straight from val[0] and skip both the format switch and the type
            // test below.
            if (type != null && type.IsEnum)
            {
                obj = EnumFromDskParam(type, dp);
                return;
            }
            switch (dp->formatIndicator)
            {
                case VariantFormat.DSK_ANY:
                    // DSK_ANY yields null, which passes the type test below for any target type.
                    val = null;
                    break;
                case VariantFormat.DSK_OBJECT:
                    // Objects are looked up by oid in the same mapper that ToDskParam and
                    // AddMapping fill.
                    val = m_JomObjMappings.Get(new ManagedShortOid((ShortDskObjectId*)&dp->val));
                    break;
                case VariantFormat.DSK_BOOLEAN:
                    val = dp->val[0] != 0;
                    break;
                case VariantFormat.DSK_BYTE:
                    val = (Byte)dp->val[0];
                    break;
                case VariantFormat.DSK_INTEGER:
                    val = (Int32)dp->val[0];
                    break;
                case VariantFormat.DSK_INTEGER64:
                    val = dp->val[0];
                    break;
                case VariantFormat.DSK_REAL:
                    val = BitConverter.Int64BitsToDouble(dp->val[0]);
                    break;
                case VariantFormat.DSK_DECIMAL:
                    val = *(Decimal*)&dp->val;
                    break;
                case VariantFormat.DSK_CHARACTER:
                    val = (Char)dp->val[0];
                    break;
                case VariantFormat.DSK_STRING:
                    // Reads up to the first null character; val[1] is not consulted here.
                    val = StringConverter.CharacterToString((char*)dp->val[0]);
                    break;
                case VariantFormat.DSK_TIMESTAMP:
                    val = new DateTime(dp->val[0]);
                    break;
                case VariantFormat.DSK_BINARY:
                    // val[1] gives the byte count and val[0] the source pointer; a count of 0
                    // yields an empty array.
                    Byte[] bytes = new Byte[dp->val[1]];
                    Marshal.Copy((IntPtr)dp->val[0], bytes, 0, bytes.Length);
                    val = bytes;
                    break;
                default:
                    throw new DataConversionException(String.Format("Cannot convert a {0} value", JadeTypeString((Int16)dp->formatIndicator)));
            }

            // Null values, and values already of the target type, are assigned unchanged.
            if (type != null && val != null && !type.IsInstanceOfType(val))
            {
                Exception inner = null;
                // Only primitive or Decimal changes are attempted. For example, an Int32 of 7 for
                // a Double parameter becomes 7.0, while an Int32 of 300 for a Byte parameter
                // overflows and is kept as the inner exception.
                if ((type.IsPrimitive || type == typeof(Decimal)) && (val.GetType().IsPrimitive || val is Decimal))
                {
                    try
                    {
                        obj = System.Convert.ChangeType(val, type);
                        return;
                    }
                    catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException)
                    {
                        inner = ex;
                    }
                }
                // Also reached for non-numeric mismatches, such as a string for an Int32
                // parameter, in which case inner stays null.
                throw new DataConversionException(String.Format("Cannot convert a {0} value to {1}", JadeTypeString((Int16)dp->formatIndicator), type), inner);
            }
            obj = val;
        }


    }

    public partial class CDotNetObject : Root
    {
        int m_id;
        Object m_object;

        CDotNetObject m_owner;

        /// <summary>
        /// Holds at most one handler per event name; RegisterForEvent adds entries, and
        /// UnRegisterForEvent and EndAllEvents remove them.
        /// </summary>
        readonly Dictionary<String, EventHandler> m_eventHandlers = new Dictionary<string, EventHandler>();

        unsafe void* pProcessAgent;

        /// <summary>
        /// The id is registered in g_Id2Proxy at once, so a duplicate id makes the dictionary's Add
        /// throw ArgumentException and the constructor fails.
        /// </summary>
        public CDotNetObject(int oid)
        {
            m_id = oid;

            // AddToIdMap is virtual and called from this constructor, so an override runs before a
            // subclass's own constructor body has set its fields.
            AddToIdMap();
        }

        public virtual void AddToIdMap()
        {
            Global.GetGlobals().g_Id2Proxy.Add(m_id, this);
        }

        public override unsafe int CallBack(int command, DskParam* pParam, DskParam* pRetn, String name, ShortDskObjectId* pOid)
        {
            int ret;

            // Forwards to the host's main callback, with this proxy's id added as the first
            // argument.
            ret = Global.CallBack(GetId(), command, pParam, pRetn, name, pOid);

            return ret;
        }

        public virtual int DotNetType()
        {
            int iretn;

            iretn = (int)DotNetObjectType.Object;

            return iretn;
        }

        public virtual int GetId()
        {
            int iretn;
            iretn = m_id;

            return iretn;
        }

        public virtual void RemoveFromIdMap()
        {
            Global.GetGlobals().g_Id2Proxy.Remove(m_id);
        }

        public void DeleteJomObject()
        {

        }

        /// <summary>
        /// Drops the id mapping, then the target's oid mapping, then disposes the target. An
        /// exception in any step skips the remaining steps, is logged and is reported with code
        /// 14584. The proxy itself is still disposed afterwards if it implements IDisposable.
        /// </summary>
        public void DestroyObject()
        {
            Exception ex = null;

            try
            {

                RemoveFromIdMap();

                Object obj = m_object;

                Global.GetGlobals().g_ObjectMapper.Remove(obj);

                if (m_object is IDisposable)
                {
                    ((IDisposable)m_object).Dispose();
                }

            }
            catch (Exception exp)
            {
                ex = exp;

                Global.Log(String.Format("Failed to dispose .NET object. {0}", ex.Message));

                ReportError(ex, 14584, null, null);

            }

            if (this is IDisposable)
            {
                ((IDisposable)this).Dispose();
            }

        }

        /// <summary>
        /// Returns null when no handler is registered under key.
        /// </summary>
        public EventHandler FindEvent(String  key)
        {
            EventHandler ret = null;

            m_eventHandlers.TryGetValue(key, out ret);

            return ret;
        }

        public Int32 GetDotNetId()
        {
            int iretn;

            iretn = m_id;

            return iretn;
        }

        public Object GetTarget()
        {
            Object iretn;
            iretn = m_object;
            return iretn;
        }

        /// <summary>
        /// Casts the host's untyped pointers to DskParam and forwards them to the typed overload.
        /// </summary>
        public unsafe int ImplementedEvents(void * pParams, void * pRetn)
        {
            int ret;

            ret = ImplementedEvents((DskParam *) pParams, (DskParam *) pRetn);

            return ret;
        }

        public unsafe int Invoke(void *pParams, void *pRetn)
        {
            int ret;
            ret = Invoke((DskParam *) pParams, (DskParam *)pRetn);

            return ret;
        }

        /// <summary>
        /// Creates and initializes a handler only on the first call for an event name. Later calls
        /// just set enabled and ignore handlerName. It always returns 0.
        /// </summary>
        public Int32 RegisterForEvent(String eventName, String handlerName,[MarshalAs(UnmanagedType.U1)] bool enable)
        {
            EventHandler eventHandler = null;
            Int32 iretn;

            if (!m_eventHandlers.TryGetValue(eventName,out eventHandler ))
            {
                eventHandler = new EventHandler(this, eventName);
                eventHandler.jadeHandlerName = handlerName;
                eventHandler.Initialize();

                m_eventHandlers.Add(eventName, eventHandler);

            }

            eventHandler.enabled = enable;
            iretn = 0;
            return iretn;
        }

        public Int32 ReportError(Int32 jadeError, String pItem)
        {
            Int32 iretn;
            iretn = ReportError(null, jadeError, pItem, null);
            return iretn;
        }

        public void SetTarget(Object obj)
        {
            m_object = obj;

        }

        public void SetDotNetId(Int32 id)
        {
            m_id = id;
        }

        /// <summary>
        /// Maps the current target to the given oid, so SetTarget must be called first, or the
        /// mapping is made for the earlier or null target.
        /// </summary>
        public void SetJadeOid(ManagedShortOid pRuntimeOid)
        {            
            Global.GetGlobals().g_ObjectMapper.Add(m_object, pRuntimeOid);
        }

        /// <summary>
        /// Writes the target System.Drawing.Color as 0x00BBGGRR, dropping alpha; for example,
        /// R=0x12, G=0x34, B=0x56 gives 0x563412, and the method returns 0. A target that is not a
        /// Color makes the unbox throw, and ReportError's result is returned instead.
        /// </summary>
        public unsafe Int32 GetColor (UInt32 *color)
        {
            int iretn;
            System.SystemException exp = null;
            Object jObj = null;

            try
            {
                jObj = m_object;

                System.Drawing.Color col = (System.Drawing.Color) jObj;

                *color = (UInt32) (col.R | (col.G << 8) | col.B << 16);
            }
            catch(System.SystemException ex)
            {
                exp = ex;
                iretn = ReportError(exp, 14579, null, null);
                return iretn;
            }

            iretn = 0;
            return iretn;
        }

        /// <summary>
        /// Copies the target Font's properties into the ref arguments in order and returns 0. On a
        /// SystemException it returns ReportError's result: a non-Font target fails in the cast
        /// before any output is set, and a null target fails at font.Name.
        /// </summary>
        public Int32 GetFont(ref String fontName, ref float pointSize, ref Boolean bold, ref Boolean italic, ref Boolean strikeout, ref Boolean underline)
        {
            System.Drawing.Font font = null;
            Int32 iretn;
            System.SystemException err = null;
            Object jObj = null;

            try
            {      
                jObj = m_object;
                font = (System.Drawing.Font)jObj;                
                fontName = font.Name;
                pointSize = font.SizeInPoints;                
                bold = font.Bold;
                italic = font.Italic;
                strikeout = font.Strikeout;
                underline = font.Underline;

            }
            catch(System.SystemException ex)
            {
                err = ex;
                iretn = ReportError(err, 14579, null, null);
                return iretn;
            }
            iretn = 0;
            return iretn;
        }

        /// <summary>
        /// Sends the target as a plain value: primitives, DateTime, String and Decimal go through
        /// ToDskParam, and byte arrays go as DSK_BINARY. Anything else, enums included, returns
        /// 14579 without calling ReportError. A null target throws in GetType, and that exception
        /// is reported.
        /// </summary>
        public unsafe Int32 GetBoxed(DskParam * dp)
        {
            Type dotnetType;
            Int32 iretn;

            Object val = null;
            System.SystemException err = null;
            Convert converter = null;
            Convert byteConverter = null;
            try
            {
                val = m_object;
                dotnetType = val.GetType();

                if (dotnetType.IsPrimitive || dotnetType == typeof(System.DateTime) || dotnetType == typeof(String) || dotnetType == typeof(Decimal))
                {
                    converter = new Convert(null);
                    converter.ToDskParam(val, dp);
                    iretn = 0;
                    return iretn;
                }
                else if (dotnetType.IsArray && dotnetType.GetElementType() == typeof(Byte))
                {
                    byteConverter = new Convert(null);
                    byteConverter.ArrayToDskParam(val, dp);
                    iretn = 0;
                    return iretn;
                }
                else
                {
                    iretn = 14579;
                    return iretn;
                }
            }
            catch(System.SystemException ex)
            {
                err = ex;
                iretn = ReportError(err, 14579, null, null);
            }
            return iretn;
        }

        public Int32 EndAllEvents()
        {
            String eventName;
            Int32 iretn;
            List <string> keys = null;
            eventName = null;
            // The keys are copied first because UnRegisterForEvent removes entries, and changing a
            // Dictionary while enumerating it throws InvalidOperationException.
            keys = new List<string>(m_eventHandlers.Keys);

            foreach (String tmp in keys)
            {
                eventName = tmp;
                UnRegisterForEvent(eventName);
            }

            iretn = 0;
            return iretn;
        }

        public Int32 UnRegisterForEvent (String eventName)
        {
            EventHandler eventHandler = null;
            Int32 iretn;


            if (m_eventHandlers.TryGetValue(eventName, out eventHandler))
            {
                // The handler is disabled before its dynamic subscription is removed and its entry
                // dropped; an unknown name does nothing and still returns 0.
                eventHandler.enabled = false;
                eventHandler.RemoveDynamicEventHandler();
                m_eventHandlers.Remove(eventName);

            }

            iretn = 0;
            return iretn;
        }

        /// <summary>
        /// Resolves memberName on obj's runtime type and invokes it with arguments read from
        /// pParams. After its first space, memberName may carry a parenthesised list of type names
        /// or a metadata token; the token is used only when the plain name is ambiguous.
        /// </summary>
        unsafe int InvokeMethod(Object obj, string memberName, Convert converter, DskParam* pParams, DskParam* pRetn)
        {
            string typeNames = null;
            Type invocationType = null;
            Int32 iretn;

            MethodInfo theMethod = null;
            object[] arguments = null;
            Type[] argTypes = null;
            Int32 i;
            int nTypes;
            String[] typeNameArray;
            char[] semi = { ';' };
            char[] comma = { ',' };
            string tmpStrg;

            DskParam* pParam;
            Object retVal = null;
            MethodInfo[] methods = null;
            MethodInfo aMethod = null;

            invocationType = obj.GetType();

            // Look to see if we have a method of
            // this name and possible argument types
            int index = memberName.IndexOf(' ');

            // A space at index 0 does not count as a separator, so in that case the whole text is
            // used as the name.
            if (index > 0)
            {
                typeNames = memberName.Substring(index + 1);
                memberName = memberName.Substring(0, index);
            }

            // Public instance and static methods are both searched; for a static method, Invoke
            // ignores obj.
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Static |
                                        BindingFlags.Public | BindingFlags.InvokeMethod;


            // The first three parameter slots are not method arguments; with parameterCount 5
            // there are 2 arguments, read from pval[3] and pval[4].
            nTypes = (ushort)(pParams->parameterCount - 3);

            argTypes = new Type[nTypes];

            arguments = new object[nTypes];

            if (typeNames != null && typeNames.StartsWith("("))
            {
                // Strips the outer parentheses, so "(System.Int32;System.String)" becomes
                // "System.Int32;System.String".
                typeNames = typeNames.Substring(1, typeNames.Length - 2);
                if ((typeNames.Length > 0))
                {
                    // Names are split on semicolons, falling back to commas; if neither count
                    // matches nTypes, error 14576 is reported and its result returned.
                    typeNameArray = typeNames.Split(semi);
                    if (typeNameArray.Length != nTypes)
                    {
                        typeNameArray = typeNames.Split(comma);
                        if (typeNameArray.Length != nTypes)
                        {

                            iretn = ReportError(null, 14576, null, "Parameter type and number mismatch");
                            return iretn;
                        }
                    }
                    for (i = 0; i < nTypes; i++)
                    {
                        // Type.GetType without an assembly name resolves only core library and
                        // calling-assembly types. An unresolved name is read as a TypeCode number,
                        // so "9" gives TypeCode.Int32 and then System.Int32, and a non-numeric
                        // name throws FormatException from Int32.Parse.
                        argTypes[i] = Type.GetType(typeNameArray[i]);
                        if (argTypes[i] == null)
                        {
                            tmpStrg = "System." + Enum.GetName(typeof(TypeCode), Int32.Parse(typeNameArray[i]));
                            argTypes[i] = Type.GetType(tmpStrg);
                        }
                    }

                    for (i = 0; i < nTypes; i++)
                    {
                        // Each value is converted to its listed type, and argTypes then takes the
                        // converted value's runtime type, so GetMethod looks for exactly that
                        // signature; null values keep the listed type.
                        converter.FromDskParam(ref arguments[i], argTypes[i], (Int64)(*(pParams->pval + i + 3)));
                        if (arguments[i] != null)
                        {
                            argTypes[i] = arguments[i].GetType();
                        }
                    }
                }
                // GetMethod returns null when no overload matches, which leads to error 14574
                // below.
                theMethod = invocationType.GetMethod(memberName, bindingFlags, null, argTypes, null);
            }
            else
            {
                try
                {
                    // Without a type list the name alone must be unique, because GetMethod throws
                    // AmbiguousMatchException when there are overloads.
                    theMethod = invocationType.GetMethod(memberName, bindingFlags);
                }
                catch (AmbiguousMatchException)
                {
                    // With no text after the name, the ambiguity is rethrown to the caller.
                    // Otherwise that text must be a decimal MetadataToken, and a token that
                    // matches nothing leaves theMethod null.
                    if (typeNames == null)
                    {
                        throw;
                    }
                    Int32 metaDataToken = System.Convert.ToInt32(typeNames);
                    methods = invocationType.GetMethods(bindingFlags);
                    for (int ki = 0; ki < methods.Length; ki++)
                    {
                        aMethod = methods[ki];
                        if (aMethod.MetadataToken == metaDataToken)
                        {
                            theMethod = aMethod;
                            break;
                        }
                    }
                }

                if (theMethod != null)
                {
                    ParameterInfo[] theParams = null;
                    theParams = theMethod.GetParameters();
                    // The argument slot count must equal the method's parameter count, or error
                    // 14576 is reported.
                    if (theParams.Length != nTypes)
                    {
                        iretn = ReportError(null, 14576, null, "Parameter type and number mismatch");
                        return iretn;
                    }
                    for (i = 0; i < nTypes; i++)
                    {

                        // Values are converted to the declared parameter types, and FromDskParam
                        // unwraps ref types.
                        converter.FromDskParam(ref arguments[i], theParams[i].ParameterType, (Int64)(*(pParams->pval + i + 3)));
                    }
                }
            }

            if (theMethod == null)
            {
                iretn = ReportError(null, 14574, null, null);
                return iretn;
            }

            void* threadId = null;
            try
            {
                // The host's thread handle is saved before the call and restored in finally, so it
                // is put back even when the method throws; that exception still propagates,
                // wrapped in TargetInvocationException.
                threadId = Global.GetJadeThread();
                retVal = theMethod.Invoke(obj, arguments);
            }
            finally
            {
                Global.SetThreadToJadeThread(threadId);
            }


            // Only slots of type pvar or plst are written back, taking the values Invoke left in
            // arguments for ref and out parameters.
            for (i = 0; i < nTypes; i++)
            {
                pParam = (DskParam*)*(pParams->pval + i + 3);
                if ((pParam->type == (Int16)DskParamTypes.pvar) || (pParam->type == (Int16)DskParamTypes.plst))
                {
                    converter.ToDskParam(arguments[i], (DskParam*)*(pParams->pval + i + 3));
                }

            }

            if (pRetn != null)
            {
                // A void method gives a null retVal, which ToDskParam writes as DSK_OBJECT.
                converter.ToDskParam(retVal, pRetn);
            }

            iretn = 0;

            return iretn;
        }
    }
}
