/*
 * Exception type for a busy base USB connection; standard constructors only.
 */
using System;

namespace SolmeLix.Exceptions;

public class BaseUSBBusyException : Exception
{
    public BaseUSBBusyException()
    { }
    public BaseUSBBusyException(string message) : base(message)
    { }
    public BaseUSBBusyException(string message, Exception inner) : base(message, inner)
    { }
}
