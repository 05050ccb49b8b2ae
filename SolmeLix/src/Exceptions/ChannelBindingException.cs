/*
 * Exception type for channel binding failures; its three constructors pass message and inner
 * exception to Exception.
 */
using System;

namespace SolmeLix.Exceptions
{
    public class ChannelBindingException : Exception
    {
        public ChannelBindingException()
        { }
        public ChannelBindingException(string message) : base(message)
        { }
        public ChannelBindingException(string message, Exception inner) : base(message, inner)
        { }
    }
}
