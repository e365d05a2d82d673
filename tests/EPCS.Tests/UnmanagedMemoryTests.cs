/*
 * Checks that UnmanagedMemory rejects negative sizes and zero pointers with
 * EPCSNetSignatureException, and that a block goes through allocate, write, read and free as
 * expected.
 */
using System;
using cyviRix.EPCS;
using Xunit;

namespace EPCS.Tests
{
    public class UnmanagedMemoryTests
    {
        [Fact]
        public void RefusesNegativeSizesAndZeroPointers()
        {
            Assert.Throws<EPCSNetSignatureException>(() => UnmanagedMemory.Allocate(-1));
            Assert.Throws<EPCSNetSignatureException>(() => UnmanagedMemory.Read(IntPtr.Zero, 4));
            Assert.Throws<EPCSNetSignatureException>(() => UnmanagedMemory.Write(IntPtr.Zero, new byte[1]));
        }

        [Fact]
        public void AllocatedBlockIsZeroFilledAndFreeResetsThePointer()
        {
            // Writing two bytes and reading four shows the allocation starts zero-filled. The
            // remaining 60 bytes at offset 4 (4 + 60 = 64) are zero as well.
            IntPtr block = UnmanagedMemory.Allocate(64);
            UnmanagedMemory.Write(block, new byte[] { 7, 8 });
            Assert.Equal(new byte[] { 7, 8, 0, 0 }, UnmanagedMemory.Read(block, 4));
            Assert.Equal(new byte[60], UnmanagedMemory.Read(IntPtr.Add(block, 4), 60));
            // Free takes the pointer by ref and zeroes it, and a second Free on a zero pointer
            // neither throws nor changes it.
            UnmanagedMemory.Free(ref block);
            Assert.Equal(IntPtr.Zero, block);
            UnmanagedMemory.Free(ref block);
            Assert.Equal(IntPtr.Zero, block);
        }
    }
}
