/*
 * Immutable snapshot of one output channel's connection details, which EdgeChannelController sends
 * to web clients.
 */
using System.Drawing;

namespace DravaFen.Features.Edge;

public record EdgeChannel(string Name, int Index, bool IsStreaming, string Address, string IP, string Type, int Port, string Room, string Key, Size InputReslution);
