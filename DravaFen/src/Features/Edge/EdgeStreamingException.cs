/*
 * Exception that carries only a message, passed to the base Exception.
 */
using System;

namespace DravaFen.Features.Edge
{
    public class EdgeStreamingException : Exception
    {
        public EdgeStreamingException(string message) : base(message) { }
    }
}
