/*
 * Exception type for a failed Bluetooth service read; standard constructors only, no extra state.
 */
using System;

namespace SolmeLix.Exceptions;

public class BTServiceReadFailedException : Exception
{
    public BTServiceReadFailedException() { }
    public BTServiceReadFailedException(string message) : base(message) { }
    public BTServiceReadFailedException(string message, Exception inner) : base(message, inner) { }
}
