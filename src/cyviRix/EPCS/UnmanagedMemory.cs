/*
 * Thin checked wrappers over Marshal's HGlobal allocation and copying, used for the PKCS#11
 * attribute buffers. Allocate returns zero-filled memory, Write and Read copy byte arrays in and
 * out, and Free releases a block and clears the caller's pointer. Negative sizes, a zero pointer
 * or null content throw EPCSNetSignatureException.
 */
using System;
using System.Runtime.InteropServices;

namespace cyviRix.EPCS
{
    public static class UnmanagedMemory
    {
        public static IntPtr Allocate(int size)
        {
            if (size < 0)
            {
                throw new EPCSNetSignatureException("Invalid Allocate size");
            }
            IntPtr result = IntPtr.Zero;
            result = Marshal.AllocHGlobal(size);
            // Zero-fills the block, since AllocHGlobal leaves its contents undefined.
            Write(result, new byte[size]);
            return result;
        }

        public static void Free(ref IntPtr memory)
        {
            if (memory == IntPtr.Zero)
            {
                return;
            }

            Marshal.FreeHGlobal(memory);
            // Clearing the pointer through ref makes a second Free on the same variable do
            // nothing.
            memory = IntPtr.Zero;
        }

        public static void Write(IntPtr memory, byte[] content)
        {
            if (memory == IntPtr.Zero)
            {
                throw new EPCSNetSignatureException("Invalid Write memory");
            }
            if (content == null)
            {
                throw new EPCSNetSignatureException("Invalid Write content");
            }

            // Copies content.Length bytes, so the block must be at least that large.
            Marshal.Copy(content, 0, memory, content.Length);
        }

        public static byte[] Read(IntPtr memory, int size)
        {
            if (memory == IntPtr.Zero)
            {
                throw new EPCSNetSignatureException("Invalid Read memory");
            }
            if (size < 0)
            {
                throw new EPCSNetSignatureException("Invalid Read size");
            }
            byte[] result = new byte[size];
            Marshal.Copy(memory, result, 0, size);
            return result;
        }
    }
}
