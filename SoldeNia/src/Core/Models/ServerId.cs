namespace SoldeNia.Core.Models
{
    /// <summary>
    /// A streaming server that can be chosen for output: its id, the name shown and its address.
    /// Two entries with the same id, name and address are equal.
    /// </summary>
    public record ServerId
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }
    }
}
