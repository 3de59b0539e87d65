// Stand-in for the Vanara.PInvoke.Pdh package (not served): the performance data helper functions
// of pdh.dll, declared as Windows defines them.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class Pdh
    {
        [Flags]
        public enum PDH_FMT : uint
        {
            PDH_FMT_LONG = 0x00000100,
            PDH_FMT_DOUBLE = 0x00000200,
            PDH_FMT_LARGE = 0x00000400,
            PDH_FMT_NOSCALE = 0x00001000,
            PDH_FMT_1000 = 0x00002000,
            PDH_FMT_NOCAP100 = 0x00008000
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct PDH_FMT_COUNTERVALUE
        {
            [FieldOffset(0)] public uint CStatus;
            [FieldOffset(8)] public int longValue;
            [FieldOffset(8)] public double doubleValue;
            [FieldOffset(8)] public long largeValue;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PDH_FMT_COUNTERVALUE_ITEM
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string szName;
            public PDH_FMT_COUNTERVALUE FmtValue;
        }

        public class SafePDH_HQUERY : SafeHandle
        {
            public SafePDH_HQUERY() : base(IntPtr.Zero, true)
            {
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => PdhCloseQuery(handle) == 0;
        }

        /// <summary>Counters are freed with their query.</summary>
        public class SafePDH_HCOUNTER : SafeHandle
        {
            public SafePDH_HCOUNTER() : base(IntPtr.Zero, true)
            {
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => true;
        }

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
        public static extern Win32Error PdhOpenQuery(string szDataSource, IntPtr dwUserData, out SafePDH_HQUERY phQuery);

        [DllImport("pdh.dll")]
        public static extern Win32Error PdhCloseQuery(SafePDH_HQUERY hQuery);

        [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
        private static extern uint PdhCloseQuery(IntPtr hQuery);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
        public static extern Win32Error PdhAddEnglishCounter(SafePDH_HQUERY hQuery, string szFullCounterPath, IntPtr dwUserData, out SafePDH_HCOUNTER phCounter);

        [DllImport("pdh.dll")]
        public static extern Win32Error PdhCollectQueryData(SafePDH_HQUERY hQuery);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
        public static extern Win32Error PdhGetFormattedCounterArray(SafePDH_HCOUNTER hCounter, PDH_FMT dwFormat, ref uint lpdwBufferSize, out uint lpdwItemCount, IntPtr ItemBuffer);
    }
}
