/*
 * Exposes the native BI logging library's C functions to managed code through P/Invoke. The static
 * constructor first loads the 32-bit or 64-bit build of the library, so later extern calls bind to
 * that already loaded module. Callers work with a handle: BiLogger_Log returns an IntPtr that the
 * AddData functions and BiLogger_SendAndFree take as their logger argument. The Init, Flush,
 * Deinit and queue-query functions take no handle.
 */
using System;
using System.Runtime.InteropServices;

namespace CSBIClientPInvoke
{
    public class BI
    {
        /// <summary>
        /// Runs once, before the first call to any static member of BI, including the extern ones,
        /// so the preload below happens before any import is resolved.
        /// </summary>
        static BI()
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. A DLL of the other
            // bitness cannot load into the process, so the folder follows the process and not the
            // machine.
            if (IntPtr.Size == 8)
            {
                // Once a module named CSBIClientDLL.dll is loaded, the Windows loader reuses it
                // for the DllImport entries below instead of searching for the bare name. The
                // returned module handle is not kept.
                LoadLibrary("x64/CSBIClientDLL.dll");
            }
            else
            {
                LoadLibrary("x86/CSBIClientDLL.dll");
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Every import uses Cdecl, so the caller pops the arguments, which must match the native
        /// declarations on x86. The LPStr attributes override CharSet.Unicode, so each string is
        /// passed as a null-terminated ANSI copy. A bool return is read as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool BiLogger_Init(int version, [MarshalAs(UnmanagedType.LPStr)] string appId);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool BiLogger_Init2(int version, [MarshalAs(UnmanagedType.LPStr)] string appId, [MarshalAs(UnmanagedType.LPStr)] string path);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool BiLogger_Init3(int version, [MarshalAs(UnmanagedType.LPStr)] string appId, [MarshalAs(UnmanagedType.LPStr)] string path, [MarshalAs(UnmanagedType.LPStr)] string dbName);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr BiLogger_Log([MarshalAs(UnmanagedType.LPStr)] string category);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_AddDataInt(IntPtr logger, [MarshalAs(UnmanagedType.LPStr)] string key, int value);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_AddDataLong(IntPtr logger, [MarshalAs(UnmanagedType.LPStr)] string key, long value);

        /// <summary>
        /// A bool argument is also marshalled as a 4-byte value by default, not as a single byte.
        /// </summary>
        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_AddDataBool(IntPtr logger, [MarshalAs(UnmanagedType.LPStr)] string key, bool value);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_AddDataDouble(IntPtr logger, [MarshalAs(UnmanagedType.LPStr)] string key, double value);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_AddDataString(IntPtr logger, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_SendAndFree(IntPtr logger);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_Flush();

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_FlushAll();

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_Deinit();

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int BiLogger_GetVersion();

        /// <summary>
        /// [In, Out] copies the native writes back into buf. The size argument tells the native
        /// side how much it may write, so it should equal buf.Length, for example 64 for a 64-byte
        /// array.
        /// </summary>
        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_GetSerialNum([In, Out] byte[] buf, int size);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_SetEnvironment([MarshalAs(UnmanagedType.LPStr)] string env);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void BiLogger_SendErrorLog(int errorType, [MarshalAs(UnmanagedType.LPStr)] string errorMessage);

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int BiLogger_GetDBRemainRowCount();

        /// <summary>
        /// Uses the same 4-byte BOOL return marshalling as the Init functions, as does
        /// BiLogger_IsFlushQueueEmpty.
        /// </summary>
        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool BiLogger_IsSendQueueEmpty();

        [DllImport("CSBIClientDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool BiLogger_IsFlushQueueEmpty();
    }
}
