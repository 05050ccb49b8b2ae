/*
 * Runs a Centro firmware update as one fixed sequence: list the microcontrollers, pick the
 * target's serial number, upload the file into device memory, enter DFU mode, run the update, do a
 * full reset, then delete the uploaded file. Each step must succeed before the next one runs. The
 * first failure returns its own status code, from 2 to 7, together with the connection, and 0
 * means every step passed. The connection is passed by ref through each TrignoCentroUtils call,
 * and that same local is what gets returned.
 */
using SolmeLix.Utils.Trigno;
using System;
using System.Diagnostics;
using System.Threading.Tasks;


namespace SolmeLix.Utils.TrignoCentro
{
    class CentroSerialization
    {
        /// <summary>
        /// Each non-SOM value is compared against the byte value of a microcontroller's mRole to
        /// find the one whose serial number is sent with the update.
        /// </summary>
        internal enum CENTRO_CONTROLLER : byte
        {
            SOM = 0x0F,
            RADIO_0 = 0x00,
            RADIO_1 = 0x01,
            RADIO_2 = 0x02,
            RADIO_3 = 0x03,
            DAIO = 0x08
        }

        //Sets centro to DFU mode before updating process and resetting central.
        internal static async Task<(int statusCode, BaseComms comms)> UpdateCentroFromFile(CentroSerialization.CENTRO_CONTROLLER controller, string fileName, byte[] file, BaseComms comm)
        {
            ApiTrace.Message($"Firmware Update: Start {controller} {fileName} firmware update");

            // Each utility call takes this local by ref, so returning it gives the caller whatever
            // connection those calls left in it.
            var centroComm = comm;

            //Need to wait for current pulse of data to finish before taking control of centro
            await Task.Delay(1000);

            string deviceFilePath = "torrent/data/firmware/";

            Stopwatch stopwatch = Stopwatch.StartNew();

            var microControllerList = TrignoCentroUtils.GetListOfMicrocontrollers(ref centroComm);

            // An empty list stops the update before any file is written to the device.
            if (microControllerList.Length == 0)
            {
                return (2, centroComm);
            }

            // For SOM, or when no role matches, this keeps its freshly allocated contents; if
            // several microcontrollers match, the last one's serial wins.
            byte[] controllerSerialNumber = new byte[16];
            if (controller != CENTRO_CONTROLLER.SOM)
            {
                foreach (var microController in microControllerList)
                {
                    if ((byte)microController.mRole == (byte)controller)
                    {
                        controllerSerialNumber = microController.SerialNumber;
                    }
                }
            }

            if (!TrignoCentroUtils.AddFileToCentroMemory(deviceFilePath + fileName, file, ref centroComm))
            {
                return (3, centroComm);
            }

            ApiTrace.Message($"Firmware Update: Added file {fileName} to centro memory successfully");

            if (!TrignoCentroUtils.EnterDFUMode(ref centroComm))
            {
                return (4, centroComm);
            }


            ApiTrace.Message("Firmware Update: Entered DFU mode successfully");

            // Target selector is 0 for SOM and 1 for any radio or DAIO controller, sent together
            // with the serial number chosen above.
            if (!TrignoCentroUtils.UpdateFirmware((byte)(controller == CENTRO_CONTROLLER.SOM ? 0 : 1), controllerSerialNumber, fileName, ref centroComm))
            {
                return (5, centroComm);
            }

            ApiTrace.Message("Firmware Update: Async firmware update process complete");

            if (!TrignoCentroUtils.FullReset(ref centroComm))
            {
                return (6, centroComm);
            }

            ApiTrace.Message("Firmware Update: Reset centro successfully");

            // Deletion uses the same path the file was uploaded to, and it runs only after the
            // reset has succeeded.
            if (!TrignoCentroUtils.DeleteFile(deviceFilePath + fileName, ref centroComm))
            {
                return (7, centroComm);
            }

            ApiTrace.Message("Firmware Update: Deleted file successfully");

            stopwatch.Stop();
            // Integer division truncates to whole seconds, so for example 2999 ms is logged as 2s.
            ApiTrace.Message($"{controller} Firmware Update Complete: {fileName} took {stopwatch.ElapsedMilliseconds / 1000}s to complete.");

            return (0, centroComm);
        }
    }
}
