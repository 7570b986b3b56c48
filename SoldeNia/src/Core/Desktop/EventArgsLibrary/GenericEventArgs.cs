using System;

namespace SoldeNia.Core.Desktop.EventArgsLibrary
{
    /// <remarks>Generic EventArgs to pass single object as argument</remarks>
    public class EventArgsT<T> : EventArgs
    {
        /// <remarks>Constructor for generic EventArgsT</remarks>
        public EventArgsT(T args)
        {
            // Stored as given, null included, and read-only afterwards.
            Value = args;
        }

        /// <remarks>Instance of generic class EventArgsT</remarks>
        public T Value { get; }
    }

    /// <remarks>Data Type for passing info to HelpEvents</remarks>
    public class HelpEventArgs : EventArgs
    {
        /// <remarks>Constructor for HelpEvents</remarks>
        public HelpEventArgs(string title, string info, string shortcut = "")
        {
            Title = title;
            Info = info;
            // An omitted shortcut is an empty string, not null, so callers can test its length
            // without a null check.
            Shortcut = shortcut;
        }

        /// <remarks>Title info for HelpEvent</remarks>
        public string Title { get; }

        /// <remarks>long form description for HelpEvent</remarks>
        public string Info { get; }

        /// <remarks>Keyboard or other shortcut for action</remarks>
        public string Shortcut { get; }
    }
}
