namespace DravaFen.API.Interfaces
{
    public interface IPictureSource
    {
        /// <summary>
        /// It has a setter, so the same source can be switched between framegrab and not.
        /// </summary>
        bool IsFramegrab { get; set; }
    }
}
