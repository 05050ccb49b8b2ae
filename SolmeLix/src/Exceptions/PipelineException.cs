/*
 * Exception type for pipeline errors; DeviceSource throws it when the license fails to verify.
 */
using System;

namespace SolmeLix.Exceptions;

public class PipelineException : Exception
{
    public PipelineException()
    { }
    public PipelineException(string message): base(message)
    { }
    public PipelineException(string message, Exception inner)
        : base(message, inner)
    { }
}
