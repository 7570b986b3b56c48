namespace DravaFen.API.Models
{
    public class RoutineFile
    {
        /// <summary>
        /// Filename is nullable, so it may be unset on a constructed instance.
        /// </summary>
        public string? Filename { get; set; }
    }
}
