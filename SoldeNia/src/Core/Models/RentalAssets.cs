namespace SoldeNia.Core.Models
{
    /// <summary>
    /// One rental camera as the cloud's rental list gives it.
    /// </summary>
    public class RentalAssets
    {
        public string SerialNumber { get; set; }
    }
}
