/*
 * Exception type for a Bluetooth sensor that does not exist; standard constructors only.
 */
using System;

namespace SolmeLix.Exceptions;

public class BTSensorDoesNotExistException : Exception
{
    public BTSensorDoesNotExistException() { }
    public BTSensorDoesNotExistException(string message) : base(message) { }
    public BTSensorDoesNotExistException(string message, Exception inner) : base(message, inner) { }
}
