using System.Runtime.InteropServices;
using SolmeLix.Utils.Trigno;

namespace SolmeLix.Utils.Trigno
{
        /////////////////////////////////////////////////////////////
        // TrignoLite DLL Method Implementation
        //
        // Types of Platform:       Platform Independent
        // Dependent Param/Files:   All calls are made to TrignoLiteSerialComm
        /////////////////////////////////////////////////////////////
        internal class TrignoLite
        {
                /////////////////////////////////////////////////////////////////////////////
                // DEV NOTE: Platform-Independent
                // We don't need to have multiple connection channels depending on the OS
                // since there is only 1 com port mapped to the dongle 
                /////////////////////////////////////////////////////////////////////////////

                // Gets the number of connected devices
                public static int GetNumDevices(ref int NumDevices)
                {
                        // The helper's result is ignored, and this method always returns 0.
                        TrignoLiteSerialComm.GetNumDevices(ref NumDevices);
                        return 0;
                }

                // Gets the "deviceString" for the device at the specified index
                public static int GetProductString(int dwDeviceNum, ref string devString)
                {
                        // Maps the helper's bool result to the convention used by these wrappers:
                        // 0 means success and 1 means failure.
                        return TrignoLiteSerialComm.GetProductString(dwDeviceNum, ref devString) == false ? 1 : 0;
                }

                // Gets the COM port "name" for the device at the specified index
                public static int GetComPortString(int dwDeviceNum, ref string comString)
                {
                        return TrignoLiteSerialComm.GetComPortString(dwDeviceNum, ref comString) == false ? 1 : 0;
                }

                // Gets the "vidpidString" for the device at the specified index
                public static int GetVIDPIDString(int dwDeviceNum, ref string vidpidString)
                {
                        return TrignoLiteSerialComm.GetVIDPIDString(dwDeviceNum, ref vidpidString) == false ? 1 : 0;
                }

                // Open the serial port over the specified "handle"
                // In this case, we don't use an actual handle - rather we use
                // the index of the port in the array of currently connected
                // TrignoLite-compatible devices
                public static int Open(int dwDeviceNum)
                {
                        return TrignoLiteSerialComm.Open(dwDeviceNum) == false ? 1 : 0;
                }


                // Close the serial port over the specified "handle"
                // In this case, we don't use an actual handle - rather we use
                // the index of the port in the array of currently connected
                // TrignoLite-compatible devices
                public static int Close(ulong deviceId)
                {
                        // The ulong id is narrowed to int. Values above int.MaxValue would wrap
                        // around.
                        return TrignoLiteSerialComm.Close((int)deviceId) == false ? 1 : 0;
                }


                /// <summary>
                /// rxBuffer must point to at least bytesToRead bytes. The helper receives a copy,
                /// and all bytesToRead bytes are copied back afterwards. The helper's TL_RETURN
                /// value is returned as its int value, not mapped to 0 or 1.
                /// </summary>
                public static int Read(ulong cyHandle, ref byte rxBuffer, int bytesToRead, ref int bytesReturned)
                {
                        // get an array from our rxBuffer reference
                        byte[] tempBuffer = GetBuffer(ref rxBuffer, bytesToRead);

                        TrignoLiteSerialComm.TL_RETURN TL_SUCCESS;
                        TL_SUCCESS = TrignoLiteSerialComm.Read((int)cyHandle, ref tempBuffer, bytesToRead, ref bytesReturned);

                        // set the rxBuffer reference from our output byte array
                        SetBuffer(ref rxBuffer, bytesToRead, tempBuffer);

                        return (int)TL_SUCCESS;
                }

                /// <summary>
                /// Uses the same copy-in and copy-back steps as Read, but maps the helper's bool
                /// result to 0 for success and 1 for failure. The stream flag is passed to the
                /// helper unchanged.
                /// </summary>
                public static int LinkRead(ulong cyHandle, ref byte rxBuffer, int bytesToRead, ref int bytesReturned, bool stream)
                {
                        // get an array from our rxBuffer reference
                        byte[] tempBuffer = GetBuffer(ref rxBuffer, bytesToRead);

                        bool TL_SUCCESS;
                        TL_SUCCESS = TrignoLiteSerialComm.LinkRead((int)cyHandle, ref tempBuffer, bytesToRead, ref bytesReturned, stream);

                        // set the rxBuffer reference from our output byte array
                        SetBuffer(ref rxBuffer, bytesToRead, tempBuffer);

                        return TL_SUCCESS == false ? 1 : 0;
                }


                public static int Write(ulong cyHandle, byte[] lpBuffer, ref int bytesWritten)
                {
                        // A negative bytesWritten wraps to a large uint here. This value is only
                        // the input to the helper.
                        uint refBytesWritten = (uint)bytesWritten;
                        bool TL_SUCCESS;
                        TL_SUCCESS = TrignoLiteSerialComm.Write((int)cyHandle, lpBuffer, ref refBytesWritten);
                        // bytesWritten is always set to the full array length, not to the count
                        // the helper reports, and this happens even when the write fails.
                        bytesWritten = lpBuffer.Length;

                        return TL_SUCCESS == false ? 1 : 0;
                }


                public static int Write(ulong cyHandle, byte[] lpBuffer, ref uint bytesWritten)
                {
                        bool TL_SUCCESS;
                        TL_SUCCESS = TrignoLiteSerialComm.Write((int)cyHandle, lpBuffer, ref bytesWritten);
                        // As in the int overload, the length the helper reports is overwritten by
                        // lpBuffer.Length.
                        bytesWritten = (uint)lpBuffer.Length;

                        return TL_SUCCESS == false ? 1 : 0;
                }


                /// <summary>
                /// flushWrite and flushRead choose which direction or directions the helper clears.
                /// </summary>
                public static int FlushBuffers(ulong cyHandle, bool flushWrite, bool flushRead)
                {
                        return TrignoLiteSerialComm.FlushBuffers((int)cyHandle, flushWrite, flushRead) == false ? 1 : 0;
                }


                public static int SetTimeouts(ulong cyHandle, int dwReadTimeout, int dwWriteTimeout)
                {
                        return TrignoLiteSerialComm.SetTimeouts((int)cyHandle, dwReadTimeout, dwWriteTimeout) == false ? 1 : 0;
                }


                /// <summary>
                /// bufSize receives whatever value the helper writes back. A result of 0 means the
                /// helper reported success.
                /// </summary>
                public static int CheckRXQueue(ulong cyHandle, ref uint bufSize)
                {
                        return TrignoLiteSerialComm.CheckRXQueue((int)cyHandle, ref bufSize) == false ? 1 : 0;
                }


                /// <summary>
                /// Same raw-pointer copy as in TrignoCentro. dwBytes must not exceed the size of
                /// the memory that starts at lpBuffer.
                /// </summary>
                private static unsafe byte[] GetBuffer(ref byte lpBuffer, int dwBytes)
                {
                        // create an output buffer and pin byte references for fast access
                        byte[] outBuffer = new byte[dwBytes];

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
                /// source must hold at least dwBytes bytes, or the pointer read runs past the end
                /// of the array.
                /// </summary>
                private static unsafe void SetBuffer(ref byte lpBuffer, int dwBytes, byte[] source)
                {
                        // pin byte references for fast access
                        fixed (byte* pSource = source, pLpBuffer = &lpBuffer)
                        {
                                for (int index = 0; index < dwBytes; index++)
                                {
                                        pLpBuffer[index] = pSource[index];
                                }
                        }

                        return;
                }
        }
}
