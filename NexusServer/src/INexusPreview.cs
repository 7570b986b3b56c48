/*
 * Contract exposing only whether a preview has been started.
 */
using NexusServer;

public interface INexusPreview
{
	bool IsStarted { get; }
}
