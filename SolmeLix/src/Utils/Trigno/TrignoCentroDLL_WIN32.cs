/*
 * Binds each device function to its export of the same name in CentroUSB_32.dll using the C
 * calling convention; TrignoCentro uses this class only in a 32-bit process on Windows.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace SolmeLix.Utils.Trigno
{
        internal class TrignoCentroDLL_WIN32
        {
                /// <summary>
                /// On 32-bit x86, Cdecl makes the caller clear the arguments from the stack; a
                /// convention that does not match the DLL's exports would leave the stack
                /// unbalanced after each call.
                /// </summary>
                [DllImport("CentroUSB_32.dll", EntryPoint = "GetNumDevices",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int GetNumDevices(ref int numDevices);

                /// <summary>
                /// Without a CharSet setting, the StringBuilder goes to native code as an ANSI
                /// buffer and is converted back to a managed string when the call returns.
                /// </summary>
                [DllImport("CentroUSB_32.dll", EntryPoint = "GetProductString",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int GetProductString(int dwDeviceNum, StringBuilder lpvDeviceString, int dwFlags);

                [DllImport("CentroUSB_32.dll", EntryPoint = "Open",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int Open(int deviceIndex);

                [DllImport("CentroUSB_32.dll", EntryPoint = "Close",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int Close(int deviceIndex);

                /// <summary>
                /// rxBuffer is a blittable byte array, so it is pinned rather than copied, and
                /// bytes the DLL writes are visible in the array after the call.
                /// </summary>
                [DllImport("CentroUSB_32.dll", EntryPoint = "Read",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int Read(int deviceIndex, byte endpointIndex, byte[] rxBuffer, int bytesToRead, ref int bytesReturned);

                [DllImport("CentroUSB_32.dll", EntryPoint = "Write",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int Write(int deviceIndex, byte endpointIndex, byte[] txBuffer, int bytesToWrite, ref int bytesWritten);

                [DllImport("CentroUSB_32.dll", EntryPoint = "FlushBuffers",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int FlushBuffers(int deviceIndex);

                [DllImport("CentroUSB_32.dll", EntryPoint = "SetTimeouts",
                        CallingConvention = CallingConvention.Cdecl)]
                public static extern int SetTimeouts(int deviceIndex, int dwReadTimeout, int dwWriteTimeout);
        }

}
