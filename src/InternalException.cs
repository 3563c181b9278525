/*
 * Exception for the tool's own failures; without arguments it carries a fixed default message,
 * otherwise message and cause pass to Exception.
 */
using System;

namespace Obrotro.WebSocketVdaRegistrationTool
{
    public class InternalException : Exception
    {
        public InternalException() : base("WebSocketVdaRegistrationTool internal error")
        {
        }

        public InternalException(string message) : base(message)
        {
        }

        public InternalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
