namespace SymeBex.Communicators.DataTypes
{
    /// <summary>
    /// The characters a communicator adds to the end of each message it sends. The default is a
    /// carriage return, which serial devices take as the end of a command.
    /// </summary>
    public class DataAppender
    {
        public DataAppender() : this("\r")
        {
        }

        public DataAppender(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator string(DataAppender appender) => appender?.Value;

        public override string ToString() => Value;
    }

    /// <summary>
    /// A <see cref="DataAppender"/> for serial links, with the common endings named.
    /// </summary>
    public class SerialAppender : DataAppender
    {
        public SerialAppender(string value) : base(value)
        {
        }

        public static SerialAppender CarriageReturn { get; } = new("\r");
    }
}
