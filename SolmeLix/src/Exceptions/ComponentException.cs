/*
 * Exception for component errors; GetTrignoRf throws it when the properties are not
 * TrignoProperties.
 */
using System;

namespace SolmeLix.Exceptions
{
    public class ComponentException : Exception
    {
        public ComponentException()
        { }
        public ComponentException(string message) : base(message)
        { }
        public ComponentException(string message, Exception inner) : base(message, inner)
        { }
    }
}
