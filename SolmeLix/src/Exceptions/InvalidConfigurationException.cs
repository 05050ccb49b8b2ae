/*
 * Exception type for an invalid configuration; standard constructors only, no extra state.
 */
using System;

namespace SolmeLix.Exceptions;

public class InvalidConfigurationException : Exception
{
    public InvalidConfigurationException()
    { }
    public InvalidConfigurationException(string message) : base(message)
    { }
    public InvalidConfigurationException(string message, Exception inner) : base(message, inner)
    { }
}
