/*
 * Firmware problem kinds, returned as a list by GetDataSourceErrorStrings.
 */
namespace SolmeLix.Utils
{
    public enum DataSourceError
    {
        InvalidFirmware,
        IncompatibleFirmware,
        OutOfDateFirmware,
        NewFirmwareAvailable
    }
}
