/*
 * Pairs a .NET string with a pointer to null-terminated UTF-16 text. Built from a pointer, it only
 * reads the text and owns no memory; built from a String, it allocates a COM task-memory copy that
 * Dispose frees.
 */
using System;
using System.Runtime.InteropServices;

namespace TorraVo
{
    public class StringConverter : IDisposable
    {
        IntPtr globalHeap = IntPtr.Zero;
        IntPtr ptrStr;
        String sysStr;

        /// <summary>
        /// Dispose on an instance built this way frees nothing, since globalHeap stays zero and
        /// FreeCoTaskMem ignores a zero pointer.
        /// </summary>
        public unsafe StringConverter(char* pStr)
        {

            ptrStr = (IntPtr)pStr;
            sysStr = Marshal.PtrToStringUni(ptrStr);

        }

        public StringConverter(String str)
        {
            sysStr = str;

            globalHeap = Marshal.StringToCoTaskMemUni(str);
            ptrStr = globalHeap;
        }

        public static unsafe String CharacterToString(char *pInStr)
        {
            return Marshal.PtrToStringUni((IntPtr)pInStr);
        }
        void Destroy()
        {
            Marshal.FreeCoTaskMem(globalHeap);
        }

        public unsafe char* AsCharacter()
        {
            return (char *)ptrStr;
        }

        public String AsString()
        {
            return sysStr;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool managed)
        {
            if (managed)
            {
                Marshal.FreeCoTaskMem(globalHeap);
                // Zeroing the field makes a second Dispose free nothing.
                globalHeap = IntPtr.Zero;
            }
        }
    }
}
