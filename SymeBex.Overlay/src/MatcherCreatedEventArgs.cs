/*
 * Event data holding the ISerialMatcher passed to its constructor; the private setters leave both
 * properties read-only to other code.
 */
using SymeBex.Interfaces;
using System;

namespace SymeBex.Overlay
{
    public class MatcherCreatedEventArgs : EventArgs
    {
        public MatcherCreatedEventArgs(ISerialMatcher matcher)
        {
            Matcher = matcher;
        }

        public ISerialMatcher Matcher { get; private set; }
        public int VideoSource { get; private set; }
    }
}
