/*
 * Interop declarations of the host's parameter blocks. A DskParam is a header of eight bytes
 * (usage, format, flags) and a value area; a list keeps its count and up to 64 pointer-wide slots
 * there, each slot the address of an entry's DskParam. A ShortDskParam is the same header with a
 * value area of 24 bytes, which holds every value that Convert writes.
 */
using System;
using System.Runtime.InteropServices;

namespace TorraVo
{
    public enum DotNetObjectType
    {
        Object = 1
    }

    /// <summary>
    /// Usage of a parameter: pvar (io or output) and plst (an entry of a parameter list) are written
    /// back after a call.
    /// </summary>
    public enum DskParamTypes : short
    {
        pvar = 2,
        plst = 3
    }

    /// <summary>
    /// Formats of a value; the numbers of Object, Integer, Any, Boolean, Timestamp and StringUtf8 are
    /// the ones that Convert.JadeTypeString names.
    /// </summary>
    public enum VariantFormat : short
    {
        DSK_BINARY = 2,
        DSK_OBJECT = 3,
        DSK_INTEGER = 4,
        DSK_ANY = 5,
        DSK_CHARACTER = 6,
        DSK_BOOLEAN = 7,
        DSK_DECIMAL = 8,
        DSK_REAL = 9,
        DSK_STRING = 10,
        DSK_BYTE = 11,
        DSK_INTEGER64 = 12,
        DSK_TIMESTAMP = 18,
        DSK_LIST = 30,
        DSK_STRINGUTF8 = 51
    }

    /// <summary>
    /// Commands of the host's callback: call a host method by name, or create a host object for a
    /// .NET object whose type name is given.
    /// </summary>
    public enum CALLBACK
    {
        HM_CALL_METHOD = 1,
        HM_CREATE_OBJECT = 2
    }

    public unsafe struct DskList
    {
        public Int16 cElements;
        public fixed Int64 pElement[64];
    }

    /// <summary>
    /// A scalar takes val[0] (and val[1] for a second word); strings and binaries keep their address
    /// in val[0] and their length in val[1]; an oid takes the first ten bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct DskValue
    {
        [FieldOffset(0)] public DskList list;
        [FieldOffset(0)] fixed Int64 words[65];

        public Int64 this[int index]
        {
            get { return words[index]; }
            set { words[index] = value; }
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct DskParam
    {
        [FieldOffset(0)] public Int16 type;
        [FieldOffset(2)] public VariantFormat formatIndicator;
        [FieldOffset(4)] public Int32 flags;
        [FieldOffset(8)] public DskValue val;
        /// <summary>val.list.cElements under the name that a parameter list reads</summary>
        [FieldOffset(8)] public Int16 parameterCount;
        /// <summary>val.list.pElement under the name that a parameter list reads</summary>
        [FieldOffset(16)] public fixed Int64 pval[64];
    }

    public unsafe struct ShortDskParam
    {
        public fixed byte bytes[32];
    }

    /// <summary>
    /// The host context that a JadeGenericCallback runs in.
    /// </summary>
    public struct DskHandle
    {
        public IntPtr context;
    }

    public static unsafe class JomUtils
    {
        /// <summary>
        /// The host's memory is the COM task allocator, so either side frees what the other made.
        /// </summary>
        public static void* GetJomMemory(int nBytes)
        {
            byte* p = (byte*)Marshal.AllocCoTaskMem(nBytes);
            for (int i = 0; i < nBytes; i++)
            {
                p[i] = 0;
            }
            return p;
        }

        public static void FreeJomMemory(void* p)
        {
            Marshal.FreeCoTaskMem((IntPtr)p);
        }

        public static void paramCreateJadeAny(DskParam* p, Int16 usage)
        {
            p->type = usage;
            p->formatIndicator = VariantFormat.DSK_ANY;
            p->flags = 0;
            p->val[0] = 0;
            p->val[1] = 0;
            p->val[2] = 0;
        }
    }
}

namespace JadeDotNetUtils
{
    public static unsafe class DaveMem
    {
        public static void* dnew(int nBytes)
        {
            return TorraVo.JomUtils.GetJomMemory(nBytes);
        }

        public static void delete(void* p)
        {
            TorraVo.JomUtils.FreeJomMemory(p);
        }
    }
}
