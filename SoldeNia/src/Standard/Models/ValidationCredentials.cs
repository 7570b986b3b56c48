namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// What a machine sends to the validation server to be let in.
    /// </summary>
    public class ValidationCredentials
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public int NumberOfInputs { get; set; }
    }
}
