namespace DravaFen.API.Models
{
    public class PictureData
    {
        /// <summary>
        /// Path is nullable, so consumers must handle it being unset.
        /// </summary>
        public string? Path { get; set; }
    }
}
