namespace SymeBex.Messaging.Models
{
    /// <summary>
    /// The kinds of message that notifiers raise and the router hands on.
    /// </summary>
    public enum MessageTypes
    {
        Information,
        Warning,
        Error,
        Data,
        Devices,
        Help,
        Loading,
        Overlay,
        Queue,
        Receive,
    }
}
