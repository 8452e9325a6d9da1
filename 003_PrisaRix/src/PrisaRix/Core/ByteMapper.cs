using System;
using System.Runtime.InteropServices;

namespace PrisaRix.Core
{
    /// <summary>
    /// Copies between byte arrays and sequential structs for interop.
    /// </summary>
    public static class ByteMapper
    {
        // For mapping bytes received from PInvokes
        public static T BytesToStruct<T>(byte[] bytes, int offset = 0)
        {
            // The byte count comes from the marshalled size of T, not its managed size.
            int len = Marshal.SizeOf(typeof(T));

            // Rejects a read past the end. For example, offset 4 with a 16-byte struct needs at
            // least 20 bytes.
            if (offset + len > bytes.Length)
            {
                throw new ArgumentException("Index out of range", "offset");
            }

            // Pinned so the garbage collector cannot move the array while it is read through a raw
            // pointer.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T) Marshal.PtrToStructure(handle.AddrOfPinnedObject() + offset, typeof (T));
            }
            finally
            {
                // Always freed, even when PtrToStructure throws, so the array is not left pinned.
                handle.Free();
            }
        }

        // For mapping a struct to bytes to be passed to PInvokes
        public static byte[] StructToBytes<T>(T msg) where T : struct
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                int len = Marshal.SizeOf(typeof(T));
                byte[] bytes = new byte[len];
                // Unmanaged memory is needed because StructureToPtr writes to a raw pointer. It is
                // fresh, so StructureToPtr has no old structure in it to free.
                ptr = Marshal.AllocHGlobal(len);
                Marshal.StructureToPtr(msg, ptr, false);
                Marshal.Copy(ptr, bytes, 0, len);
                return bytes;
            }
            finally
            {
                // FreeHGlobal with IntPtr.Zero does nothing, so this is harmless if the allocation
                // failed.
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
