/*
 * Binds each device function to its export of the same name in TrignoCentro.so, with signatures
 * that match the Windows bindings so TrignoCentro can call any of the three the same way.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace SolmeLix.Utils.Trigno
{
        internal class TrignoCentroDLL_UNIX
        {
                /// <summary>
                /// No CallingConvention is given, so the default Winapi applies, which on
                /// non-Windows platforms means the platform's default convention.
                /// </summary>
                [DllImport("TrignoCentro.so", EntryPoint = "GetNumDevices")]
                public static extern int GetNumDevices(ref int numDevices);

                [DllImport("TrignoCentro.so", EntryPoint = "GetProductString")]
                public static extern int GetProductString(int dwDeviceNum, StringBuilder lpvDeviceString, int dwFlags);

                [DllImport("TrignoCentro.so", EntryPoint = "Open")]
                public static extern int Open(int deviceIndex);

                [DllImport("TrignoCentro.so", EntryPoint = "Close")]
                public static extern int Close(int deviceIndex);

                /// <summary>
                /// A byte[] of bytes is blittable, so the marshaller pins it and native writes land
                /// straight in the caller's array.
                /// </summary>
                [DllImport("TrignoCentro.so", EntryPoint = "Read")]
                public static extern int Read(int deviceIndex, byte endpointIndex, byte[] rxBuffer, int bytesToRead, ref int bytesReturned);

                [DllImport("TrignoCentro.so", EntryPoint = "Write")]
                public static extern int Write(int deviceIndex, byte endpointIndex, byte[] txBuffer, int bytesToWrite, ref int bytesWritten);

                [DllImport("TrignoCentro.so", EntryPoint = "FlushBuffers")]
                public static extern int FlushBuffers(int deviceIndex);

                [DllImport("TrignoCentro.so", EntryPoint = "SetTimeouts")]
                public static extern int SetTimeouts(int deviceIndex, int dwReadTimeout, int dwWriteTimeout);
        }

}
