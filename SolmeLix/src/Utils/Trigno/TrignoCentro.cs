/*
 * Forwards each device call to one of three native binding classes, chosen anew on every call from
 * the operating system and, on Windows, the bitness of the running process. Any non-Windows OS
 * goes to the UNIX binding, a 64-bit Windows process to the WIN64 binding and a 32-bit one to
 * WIN32. The wrappers keep no state and return the native integer code unchanged. Values passed by
 * reference are copied into locals for the native call and copied back after it returns. Read also
 * copies the caller's bytes into a temporary array and back through the unsafe GetBuffer and
 * SetBuffer helpers.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SolmeLix.Utils.Trigno
{
        /////////////////////////////////////////////////////////////
        // Centro DLL Method Implementation
        //
        // Types of Platform:       Not Platform-Independent
        // Dependent Param/Files:   If Windows:
        //                              CentroUSB_64.dll
        //                              CentroUSB_32.dll
        //                          If Unix:
        //                              TrignoCentro.so
        //
        // Our DLL supports 32-bit and 64-bit architecture so we can simply 
        //      navigate within our application to select the most
        //      relevant DLL based on its own "bitness"
        ////////////////////////////////////////////////////////////
        internal class TrignoCentro
        {
                /// <summary>
                /// Asks the selected native library for the device count; the caller's numDevices
                /// is both the value sent in and the place the native result lands.
                /// </summary>
                public static int GetNumDevices(ref int numDevices)
                {
                        // cache reference value of numDevices so we don't
                        // overwrite it as we cycle through the DLL methods
                        int refNumDevices = numDevices;
                        int TL_SUCCESS;

                        // The OS check comes first, so the bitness test below only matters on
                        // Windows; macOS, Linux and any other platform all bind to
                        // TrignoCentro.so.
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                // A 64-bit process can load only the 64-bit DLL and a 32-bit
                                // process only the 32-bit one, so the branch must follow the
                                // process, not the machine.
                                if (Environment.Is64BitProcess)
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN64.GetNumDevices(ref refNumDevices);
                                }
                                else
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN32.GetNumDevices(ref refNumDevices);
                                }
                        }
                        else TL_SUCCESS = TrignoCentroDLL_UNIX.GetNumDevices(ref refNumDevices);

                        // Copied back whatever code the native call returned, so on failure the
                        // caller sees whatever value the native side left in the local.
                        numDevices = refNumDevices;
                        return TL_SUCCESS;
                }


                /// <summary>
                /// lpvDeviceString is handed straight to the native call; its capacity sets the
                /// size of the buffer the marshaller passes, so the caller must size it before
                /// calling.
                /// </summary>
                public static int GetProductString(int dwDeviceNum, StringBuilder lpvDeviceString, int dwFlags)
                {
                        int TL_SUCCESS;

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                if (Environment.Is64BitProcess)
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN64.GetProductString(dwDeviceNum, lpvDeviceString, dwFlags);
                                } else
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN32.GetProductString(dwDeviceNum, lpvDeviceString, dwFlags);
                                }
                        }
                        else TL_SUCCESS = TrignoCentroDLL_UNIX.GetProductString(dwDeviceNum, lpvDeviceString, dwFlags);

                        return TL_SUCCESS;
                }


                /// <summary>
                /// Opens the device at deviceIndex, the same index space that GetNumDevices counts
                /// and GetProductString reads from.
                /// </summary>
                public static int Open(int deviceIndex)
                {
                        int TL_SUCCESS;

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                if (Environment.Is64BitProcess)
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN64.Open(deviceIndex);
                                }
                                else
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN32.Open(deviceIndex);
                                }
                        }
                        else TL_SUCCESS = TrignoCentroDLL_UNIX.Open(deviceIndex);

                        return TL_SUCCESS;
                }


                /// <summary>
                /// Takes the same deviceIndex that was given to Open.
                /// </summary>
                public static int Close(int deviceIndex)
                {
                        int TL_SUCCESS;

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                if (Environment.Is64BitProcess)
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN64.Close(deviceIndex);
                                }
                                else
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN32.Close(deviceIndex);
                                }
                        }
                        else TL_SUCCESS = TrignoCentroDLL_UNIX.Close(deviceIndex);

                        return TL_SUCCESS;
                }


                /// <summary>
                /// rxBuffer must be the first element of storage at least bytesToRead bytes long,
                /// since GetBuffer and SetBuffer walk that many bytes from its address with no
                /// bounds check.
                /// </summary>
                public static int Read(int deviceIndex, byte endpointIndex, ref byte rxBuffer, int bytesToRead, ref int bytesReturned)
                {
                        // get an array from our rxBuffer reference
                        byte[] tempBuffer = GetBuffer(ref rxBuffer, bytesToRead);
                        int refBytesReturned = bytesReturned;

                        // call the correct DLL method
                        int TL_SUCCESS;

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                if (Environment.Is64BitProcess)
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN64.Read(deviceIndex, endpointIndex, tempBuffer, bytesToRead, ref refBytesReturned);
                                }
                                else
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN32.Read(deviceIndex, endpointIndex, tempBuffer, bytesToRead, ref refBytesReturned);
                                }
                        }
                        else
                        {
                                TL_SUCCESS = TrignoCentroDLL_UNIX.Read(deviceIndex, endpointIndex, tempBuffer, bytesToRead, ref refBytesReturned);
                        }

                        // set the output values back to the correct places before returning
                        bytesReturned = refBytesReturned;
                        // Copies all bytesToRead bytes back, not just bytesReturned: with
                        // bytesToRead 64 and bytesReturned 10, bytes 10 to 63 are copied back as
                        // they stand in tempBuffer after the native call.
                        SetBuffer(ref rxBuffer, bytesToRead, tempBuffer);

                        return TL_SUCCESS;
                }


                /// <summary>
                /// txBuffer is passed as is; bytesToWriteLength, not txBuffer.Length, tells the
                /// native side how many bytes to send, so it must not exceed the array's length.
                /// </summary>
                public static int Write(int deviceIndex, byte endpointIndex, byte[] txBuffer, int bytesToWriteLength, ref int bytesWritten)
                {
                        // cache the reference version for use with ref keyword
                        int refBytesWritten = bytesWritten;

                        // call the platform-specific DLL method
                        int TL_SUCCESS;

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                if (Environment.Is64BitProcess)
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN64.Write(deviceIndex, endpointIndex, txBuffer, bytesToWriteLength, ref refBytesWritten);
                                } else
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN32.Write(deviceIndex, endpointIndex, txBuffer, bytesToWriteLength, ref refBytesWritten);
                                }
                        }
                        else
                        {
                                TL_SUCCESS = TrignoCentroDLL_UNIX.Write(deviceIndex, endpointIndex, txBuffer, bytesToWriteLength, ref refBytesWritten);
                        }

                        // set output arguments before returning
                        bytesWritten = refBytesWritten;
                        return TL_SUCCESS;
                }


                /// <summary>
                /// Copies dwBytes bytes that start at the address of lpBuffer into a new managed
                /// array, so the native call gets a real byte[] rather than a single ref byte.
                /// </summary>
                private static unsafe byte[] GetBuffer(ref byte lpBuffer, int dwBytes)
                {
                        // create an output buffer and pin byte references for fast access
                        byte[] outBuffer = new byte[dwBytes];

                        // Pinning stops the garbage collector from moving the memory behind
                        // lpBuffer while raw pointer reads run past the first element.
                        fixed (byte* pLpBuffer = &lpBuffer, pOutBuffer = outBuffer)
                        {
                                for (int index = 0; index < dwBytes; index++)
                                {
                                        outBuffer[index] = pLpBuffer[index];
                                }
                        }

                        return outBuffer;
                }


                /// <summary>
                /// Reverse of GetBuffer: writes the first dwBytes bytes of source over the memory
                /// that begins at lpBuffer.
                /// </summary>
                private static unsafe void SetBuffer(ref byte lpBuffer, int dwBytes, byte[] source)
                {
                        // pin byte references for fast access
                        fixed (byte* pSource = source, pLpBuffer = &lpBuffer)
                        {
                                // source must hold at least dwBytes bytes; in Read it always does,
                                // because GetBuffer made it exactly bytesToRead long.
                                for (int index = 0; index < dwBytes; index++)
                                {
                                        pLpBuffer[index] = pSource[index];
                                }
                        }

                        return;
                }


                /// <summary>
                /// Takes only the device index and hands it to the native flush.
                /// </summary>
                public static int FlushBuffers(int deviceIndex)
                {
                        int TL_SUCCESS;

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                if (Environment.Is64BitProcess)
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN64.FlushBuffers(deviceIndex);
                                }
                                else {
                                        TL_SUCCESS = TrignoCentroDLL_WIN32.FlushBuffers(deviceIndex);
                                }
                        }
                        else TL_SUCCESS = TrignoCentroDLL_UNIX.FlushBuffers(deviceIndex);

                        return TL_SUCCESS;
                }


                /// <summary>
                /// Both timeout values go to the native call unchanged; no range check or unit
                /// conversion happens here.
                /// </summary>
                public static int SetTimeouts(int deviceIndex, int dwReadTimeout, int dwWriteTimeout)
                { 
                        int TL_SUCCESS;

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                                if (Environment.Is64BitProcess)
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN64.SetTimeouts(deviceIndex, dwReadTimeout, dwWriteTimeout);
                                } 
                                else
                                {
                                        TL_SUCCESS = TrignoCentroDLL_WIN32.SetTimeouts(deviceIndex, dwReadTimeout, dwWriteTimeout);
                                }
                        }
                        else TL_SUCCESS = TrignoCentroDLL_UNIX.SetTimeouts(deviceIndex, dwReadTimeout, dwWriteTimeout);

                        return TL_SUCCESS;
                }
        }
}
