using SolmeLix.Channels;
using static SolmeLix.Utils.Trigno.TrignoConstants;
using System.Buffers.Binary;

namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// The values are explicit wire codes, with gaps after 0x05, 0x0F and 0x18. Keep each number
    /// fixed when adding or renaming members.
    /// </summary>
    public enum ACKNOWLEDGMENT_CODE
    {
        SUCCESS                           = 0x00,
        //Generic Base Station/Sensor Responses:
        GENERIC_FAILUE                    = 0x01,
        INVALID_PARAMETER                 = 0x02,
        INVALID_STATE                     = 0x03,
        INVALID_SENSOR_CONFIGURATION      = 0x04,
        //Base Station Response:
        INVALID_FREQUENCY_CONFIGURATION   = 0x05,   //Only for base stations
        PATH_DOES_NOT_EXIST               = 0x0A,   //Only for DFU process
        FILE_LENGTH_MISMATCH_POST_TRANSFER= 0x0B,   //Only for DFU process
        MD5SUM_MISMATCH                   = 0x0C,   //Only for DFU process
        FILE_LENGTH_MISMATCH_PRE_TRANSFER = 0x0D,   //Only for DFU process
        BLOCK_ID_MISMATCH                 = 0x0E,   //Only for DFU process
	    EMPTY_FAULT_LOG                   = 0x0F,   //Only for manufacturing diagnostic log
        //Sensor Response (TRIGNO_WRITE):
        DFU_INVALID_DEVICE_ID             = 0x14,   //Only for DFU process
        DFU_INVALID_DEVICE_TYPE           = 0x15,   //Only for DFU process
        DFU_INVALID_FILE_NAME             = 0x16,   //Only for DFU process
        DFU_INVALID_FILE_TYPE             = 0x17,   //Only for DFU process
        DFU_DECRYPTION_FAILURE            = 0x18,    //Only for DFU process
        //BLE Error Codes
        BLE_NOT_CONNECTED                 = 0x1E    //Only for Quattro DFU process
    };
}
