/*
 * Pairs a hub connection id with the machine name it belongs to.
 */
namespace DravaFen.Features.Edge;

public record EdgeIdentity(string ConnectionId, string ComputerName);
