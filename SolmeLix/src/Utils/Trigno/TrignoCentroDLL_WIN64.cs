/*
 * Binds each device function to its export of the same name in CentroUSB_64.dll; TrignoCentro uses
 * this class only in a 64-bit process on Windows, where the 32-bit DLL cannot be loaded.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace SolmeLix.Utils.Trigno
{
        internal class TrignoCentroDLL_WIN64
        {
                /// <summary>
                /// On x64 Windows there is only one native calling convention, so the Cdecl setting
                /// has no effect there; it keeps these declarations the same as the 32-bit ones.
                /// </summary>
                [DllImport("CentroUSB_64.dll", EntryPoint = "GetNumDevices",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int GetNumDevices(ref int numDevices);

                /// <summary>
                /// Without a CharSet setting, the StringBuilder goes to native code as an ANSI
                /// buffer whose size comes from its capacity.
                /// </summary>
                [DllImport("CentroUSB_64.dll", EntryPoint = "GetProductString",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int GetProductString(int dwDeviceNum, StringBuilder lpvDeviceString, int dwFlags);

                [DllImport("CentroUSB_64.dll", EntryPoint = "Open",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int Open(int deviceIndex);

                [DllImport("CentroUSB_64.dll", EntryPoint = "Close",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int Close(int deviceIndex);

                /// <summary>
                /// The byte array is pinned for the length of the call, so the DLL fills the
                /// caller's array directly and bytesReturned comes back by reference.
                /// </summary>
                [DllImport("CentroUSB_64.dll", EntryPoint = "Read",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int Read(int deviceIndex, byte endpointIndex, byte[] rxBuffer, int bytesToRead, ref int bytesReturned);

                [DllImport("CentroUSB_64.dll", EntryPoint = "Write",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int Write(int deviceIndex, byte endpointIndex, byte[] txBuffer, int bytesToWrite, ref int bytesWritten);

                [DllImport("CentroUSB_64.dll", EntryPoint = "FlushBuffers",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int FlushBuffers(int deviceIndex);

                [DllImport("CentroUSB_64.dll", EntryPoint = "SetTimeouts",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int SetTimeouts(int deviceIndex, int dwReadTimeout, int dwWriteTimeout);
        }
}
