using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    public interface IIntegrityElementsRecorder : IRecorder
    {
        void SetFilenameIE(string filename);

        /// <summary>
        /// This stop variant returns a string, unlike the inherited StopAsync, which returns a
        /// plain Task.
        /// </summary>
        Task<string> StopRecordingAsync();
    }
}
