// Stand-in for the Vanara.PInvoke.Ole32 package (not served): the COM types (PROPERTYKEY, CLSCTX,
// PROPVARIANT) that the Core Audio and property-store interfaces use, as Windows defines them.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class Ole32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct PROPERTYKEY
        {
            public Guid fmtid;
            public uint pid;

            public PROPERTYKEY(Guid fmtid, uint pid)
            {
                this.fmtid = fmtid;
                this.pid = pid;
            }
        }

        [Flags]
        public enum CLSCTX : uint
        {
            CLSCTX_INPROC_SERVER = 0x1,
            CLSCTX_INPROC_HANDLER = 0x2,
            CLSCTX_LOCAL_SERVER = 0x4,
            CLSCTX_REMOTE_SERVER = 0x10,
            CLSCTX_ALL = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER
        }

        /// <summary>A PROPVARIANT passed by pointer: its type tag and the first words of its value.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PROPVARIANT
        {
            public ushort vt;
            public ushort wReserved1;
            public ushort wReserved2;
            public ushort wReserved3;
            public IntPtr p;
            public IntPtr p2;

            /// <summary>The value of the types the callers read: a wide string, a GUID, or a 32-bit number.</summary>
            public object Value
            {
                get
                {
                    switch (vt)
                    {
                        case 31: // VT_LPWSTR
                            return Marshal.PtrToStringUni(p);
                        case 72: // VT_CLSID
                            return Marshal.PtrToStructure<Guid>(p);
                        case 19: // VT_UI4
                        case 3: // VT_I4
                            return (int)p.ToInt64();
                        default:
                            return null;
                    }
                }
            }
        }

        [DllImport("ole32.dll")]
        public static extern HRESULT PropVariantClear([In, Out] PROPVARIANT pvar);
    }
}
