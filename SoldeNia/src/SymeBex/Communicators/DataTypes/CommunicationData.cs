using System;

namespace SymeBex.Communicators.DataTypes
{
    /// <summary>
    /// One piece of data sent or received by a communicator, with the time it was made.
    /// </summary>
    public class CommunicationData
    {
        public CommunicationData(string data)
        {
            Data = data;
        }

        public DateTime Created { get; set; } = DateTime.Now;

        public string Data { get; set; }

        public static implicit operator CommunicationData(string data) => new(data);

        public static implicit operator string(CommunicationData data) => data?.Data;

        public override string ToString() => Data;
    }
}
