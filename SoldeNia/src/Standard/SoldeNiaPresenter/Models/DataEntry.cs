namespace SoldeNia.Standard.SoldeNiaPresenter.Models
{
    /// <summary>
    /// One line of received data, such as "$GPGGA,123519,...".
    /// </summary>
    public class DataEntry
    {
        public string Data { get; set; }
    }
}
