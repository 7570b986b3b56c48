/*
 * Contract for a recorder: async start and stop, recording state, project path, and still-image
 * capture.
 */
using System.Threading.Tasks;

public interface INexusRecorder
{
	bool IsRecording { get; }
	string ProjectPath { get; }

	Task StartAsync(string filename);
	Task StartAsync(string baseDirectory, string directoryTemplate, string filename);
	Task StopAsync();

	byte[] TakeStill();
}
