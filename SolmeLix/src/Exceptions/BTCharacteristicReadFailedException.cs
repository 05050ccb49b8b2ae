/*
 * Exception type for a failed Bluetooth characteristic read, with the standard three constructors.
 */
using System;

namespace SolmeLix.Exceptions;

public class BTCharacteristicReadFailedException : Exception
{
    public BTCharacteristicReadFailedException() { }
    public BTCharacteristicReadFailedException(string message) : base(message) { }
    public BTCharacteristicReadFailedException(string message, Exception inner) : base(message, inner) { }
}
