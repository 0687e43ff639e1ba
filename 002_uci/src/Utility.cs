/*
 * Converts between byte arrays and marshaled structs by staging them in unmanaged memory. Session
 * uses StructToBytes for writes and BytesToStuct for typed reads, so the byte layout follows each
 * type's marshaling attributes.
 */
using System;
using System.Runtime.InteropServices;
using uci.Model;

namespace uci
{
    public class Utility
    {
        /// <summary>
        /// Returns false only for null or empty arrays, and true even when fewer elements fit. A
        /// 20-byte source with 8-byte elements fills two, since a third would need 24 bytes.
        /// </summary>
        public static bool ByteArrayToStructArray<T>(byte[] src,ref T[] des,int convertCount)
        {
            if (src == null || src.Length == 0 ||
                des == null || des.Length == 0)
            {
                return false;
            }
            int size = Marshal.SizeOf(des[0]);
            Pointer p_src = new Pointer(src);
            IntPtr ptr = p_src.Ptr;
            for (int i = 0; i < convertCount && i < des.Length && (i + 1) * size <= src.Length; i++)
            {
                des[i] = (T)Marshal.PtrToStructure(ptr, typeof(T));
                ptr = IntPtr.Add(ptr, size);
            }
            return true;
        }

        public static object BytesToStuct(byte[] bytes, Type type)
        {
            int size = Marshal.SizeOf(type);
            // A short buffer gives null, and bytes beyond the struct size are ignored.
            if (size > bytes.Length)
            {
                return null;
            }
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, 0, structPtr, size);
            object obj = Marshal.PtrToStructure(structPtr, type);
            Marshal.FreeHGlobal(structPtr);
            return obj;
        }

        public static byte[] StructToBytes(object structObj)
        {
            int size = Marshal.SizeOf(structObj);
            byte[] bytes = new byte[size];
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(structObj, structPtr, false);
            Marshal.Copy(structPtr, bytes, 0, size);
            Marshal.FreeHGlobal(structPtr);
            return bytes;
        }
    }
}
