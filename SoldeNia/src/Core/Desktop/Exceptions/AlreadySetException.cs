/*
 * Exception for a property that may be set only once. The parameterless constructor supplies a
 * default message saying so.
 */
using System;

namespace SoldeNia.Core.Desktop.Exceptions
{
    public class AlreadySetException : Exception
    {
        public AlreadySetException() : base("This Property Implements the Single Set pattern and has already been set, it cannot be set again.")
        { }

        public AlreadySetException(string message) : base(message)
        { }

        public AlreadySetException(string message, Exception inner) : base(message, inner)
        { }
    }
}
