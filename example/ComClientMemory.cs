/*
 * Maps one anonymous read-write block with libc's mmap and hands out pieces of it front to back as
 * int addresses. String, Ints and Doubles copy managed data into a new piece, and ReadDoubles
 * copies doubles back out from any address. Dispose unmaps the whole block, after which no address
 * given out points at mapped memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EVDANO.Example
{
    /// <summary>
    /// Memory as a 32-bit COM client hands it to the wrapper: addresses below 2 GB, passed as int.
    /// One region from libc's mmap near a low hint address, given out from the front.
    /// </summary>
    public sealed class ComClientMemory : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr mmap(IntPtr pAddress, UIntPtr nLength, int iProt, int iFlags, int iFd, IntPtr nOffset);

        [DllImport("libc")]
        private static extern int munmap(IntPtr pAddress, UIntPtr nLength);

        private const int PROT_READ_WRITE = 3;
        private const int MAP_PRIVATE_ANONYMOUS = 0x22;

        private readonly IntPtr m_pRegion;
        private readonly long m_lSize;
        private long m_lUsed;

        public ComClientMemory(long lSize)
        {
            m_lSize = lSize;
            m_pRegion = mmap((IntPtr)0x20000000, (UIntPtr)(ulong)lSize, PROT_READ_WRITE, MAP_PRIVATE_ANONYMOUS, -1, IntPtr.Zero);
            // The requested address is only a hint, so the kernel may place the block elsewhere.
            // The constructor throws when mmap fails, which it signals with -1, or when the
            // block's end would pass int.MaxValue and so not fit an int address.
            if (m_pRegion == (IntPtr)(-1) || (long)m_pRegion + lSize > int.MaxValue)
                throw new InvalidOperationException("no memory below 2 GB");
        }

        private int take(long lBytes)
        {
            if (m_lUsed + lBytes > m_lSize)
                throw new InvalidOperationException("the region is full");
            int iAddress = (int)((long)m_pRegion + m_lUsed);
            // Sizes are rounded up to a multiple of 8, so 13 bytes advance the offset by 16. Every
            // later piece therefore starts on an 8-byte boundary of the page-aligned block.
            m_lUsed += (lBytes + 7) / 8 * 8;
            return iAddress;
        }

        /// <summary>A zero-terminated byte string, one byte a char.</summary>
        public int String(string s)
        {
            // The terminator is appended before encoding, so it is counted in the bytes taken and
            // copied.
            byte[] ab = Encoding.GetEncoding(28591).GetBytes(s + "\0");
            int iAddress = take(ab.Length);
            Marshal.Copy(ab, 0, (IntPtr)iAddress, ab.Length);
            return iAddress;
        }

        public int Ints(int[] ai)
        {
            int iAddress = take(ai.Length * 4L);
            Marshal.Copy(ai, 0, (IntPtr)iAddress, ai.Length);
            return iAddress;
        }

        public int Doubles(double[] ad)
        {
            int iAddress = take(ad.Length * 8L);
            Marshal.Copy(ad, 0, (IntPtr)iAddress, ad.Length);
            return iAddress;
        }

        public static double[] ReadDoubles(int iAddress, int nCount)
        {
            double[] ad = new double[nCount];
            Marshal.Copy((IntPtr)iAddress, ad, 0, nCount);
            return ad;
        }

        public void Dispose()
        {
            munmap(m_pRegion, (UIntPtr)(ulong)m_lSize);
        }
    }
}
