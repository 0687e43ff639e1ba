/*
 * Owns a block of unmanaged memory from AllocHGlobal, filled from an array or a marshaled object,
 * and frees it only in the finalizer. There is no Dispose, so a caller handing Ptr to native code
 * must keep the Pointer referenced, as QueryAllConnections does with GC.KeepAlive.
 */
using System;
using System.Runtime.InteropServices;

namespace uci.Model
{
    public class Pointer
    {
        IntPtr _ptr=new IntPtr();
        public Pointer(int size)
        {
            Size = size;
            _ptr = Marshal.AllocHGlobal(size);
        }
        public Pointer(byte[] data) :
            this(data.Length*Marshal.SizeOf(typeof(byte)))
        {
            Marshal.Copy(data, 0, _ptr, data.Length);
        }
        /// <summary>
        /// Allocates room for the whole array but copies only cnt elements starting at iStart,
        /// placing them at the start of the block.
        /// </summary>
        public Pointer(int[] data,int iStart ,int cnt):
            this(data.Length*Marshal.SizeOf(typeof(int)))
        {
            Marshal.Copy(data, iStart, _ptr, cnt);
        }

        public Pointer(Type ty, int count) :
            this(count*Marshal.SizeOf(ty))
        {
        }

        public Pointer(object obj,bool needCopy)
        {
            Size = Marshal.SizeOf(obj);
            _ptr = Marshal.AllocHGlobal(Size);
            if (needCopy)
            {
                Marshal.StructureToPtr(obj,_ptr,false);
            }          
        }

        public static explicit operator IntPtr(Pointer p)
        {
            return p.Ptr;
        }

        ~Pointer()
        {
            Marshal.FreeHGlobal(_ptr);
        }

        public object ToObject(object obj)
        {
            Marshal.PtrToStructure(_ptr, obj);
            return obj;
        }

        public IntPtr Ptr { get { return _ptr; } }
        public int Size
        {
            get;
            set;
        }
    }
}
