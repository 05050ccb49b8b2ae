/*
 * Failed-update subtype for no DFU mode, so catching FirmwareUpdateFailedException also covers it.
 */
using System;

namespace SolmeLix.Exceptions;

public class NoDFUModeException : FirmwareUpdateFailedException
{
    public NoDFUModeException()
    { }
    public NoDFUModeException(string message) : base(message)
    { }
    public NoDFUModeException(string message, Exception inner) : base(message, inner)
    { }
}
