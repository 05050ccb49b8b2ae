/*
 * Exception type for a corrupt base memory; its constructors only pass message and inner
 * exception.
 */
using System;

namespace SolmeLix.Exceptions;

public class BaseMemoryCorruptException : Exception
{
    public BaseMemoryCorruptException()
    { }
    public BaseMemoryCorruptException(string message) : base(message)
    { }
    public BaseMemoryCorruptException(string message, Exception inner) : base(message, inner)
    { }
}
