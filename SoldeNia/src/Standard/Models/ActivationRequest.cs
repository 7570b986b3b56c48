namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// What a machine sends to the activation server: the activation code, the machine's MAC
    /// address and how many stream clients it asks for.
    /// </summary>
    public class ActivationRequest
    {
        public string Code { get; set; }

        public string MACAddress { get; set; }

        public int NumberOfStreamClients { get; set; }
    }
}
