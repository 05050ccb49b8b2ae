/*
 * Exception for transform chain errors that also writes to ApiTrace: both messages when an inner
 * exception is given, none from the parameterless constructor.
 */
using System;
using SolmeLix.Utils;

namespace SolmeLix.Exceptions
{
    public class TransformChainException : Exception
    {
        public TransformChainException()
        { }

        public TransformChainException(string message) : base(message)
        {
            ApiTrace.Message(message);
        }

        public TransformChainException(string message, Exception inner) : base(message, inner)
        {
            ApiTrace.Message(message);
            ApiTrace.Message(inner.Message);
        }
    }
}
