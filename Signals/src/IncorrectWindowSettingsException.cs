/*
 * A custom exception type whose constructors pass an optional message and inner exception straight
 * to System.Exception.
 */
using System;

namespace Signals;

public class IncorrectWindowSettingsException : Exception
{
    public IncorrectWindowSettingsException()
    {
    }

    public IncorrectWindowSettingsException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the causing exception available as InnerException.
    /// </summary>
    public IncorrectWindowSettingsException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
