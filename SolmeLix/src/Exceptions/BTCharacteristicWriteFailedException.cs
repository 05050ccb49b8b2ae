/*
 * Exception type for a failed Bluetooth characteristic write, with the standard three
 * constructors.
 */
using System;

namespace SolmeLix.Exceptions;

public class BTCharacteristicWriteFailedException : Exception
{
    public BTCharacteristicWriteFailedException() { }
    public BTCharacteristicWriteFailedException(string message) : base(message) { }
    public BTCharacteristicWriteFailedException(string message, Exception inner) : base(message, inner) { }
}
