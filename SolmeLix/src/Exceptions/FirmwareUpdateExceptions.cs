/*
 * Three exception types: out-of-date firmware on the base, out-of-date firmware on a sensor, and a
 * failed firmware update. Each only forwards message and inner exception to Exception.
 */
using System;

namespace SolmeLix.Exceptions;

public class BaseFirmwareOutOfDateException : Exception
{
    public BaseFirmwareOutOfDateException()
    { }
    public BaseFirmwareOutOfDateException(string message) : base(message)
    { }
    public BaseFirmwareOutOfDateException(string message, Exception inner) : base(message, inner)
    { }
}

public class SensorFirmwareOutOfDateException : Exception
{
    public SensorFirmwareOutOfDateException()
    { }
    public SensorFirmwareOutOfDateException(string message) : base(message)
    { }
    public SensorFirmwareOutOfDateException(string message, Exception inner) : base(message, inner)
    { }
}

/// <summary>
/// Handlers that catch this type also receive NoDFUModeException, which derives from it.
/// </summary>
public class FirmwareUpdateFailedException : Exception
{
    public FirmwareUpdateFailedException()
    { }
    public FirmwareUpdateFailedException(string message) : base(message)
    { }
    public FirmwareUpdateFailedException(string message, Exception inner) : base(message, inner)
    { }
}
