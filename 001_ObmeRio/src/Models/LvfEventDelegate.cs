namespace ObmeRio.Models
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Delegate for Lvf Event Callback
    /// </summary>
    /// <param name="data">Pointer to callback data</param>
    /// <param name="length">Length of callback data</param>
    /// <returns>lvf no error</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int LvfEventCallback(
        [MarshalAs(UnmanagedType.LPWStr)] string data,
        int length);
}
