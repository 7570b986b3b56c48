/*
 * Contract for a channel's overlay: managing layouts by Guid, overlaying layouts or regions, and
 * setting overlay field values.
 */
using NexusServer;
using System;
using System.Collections.Generic;

public interface INexusOverlay
{
	string ChannelName { get; set; }
	void AddLayout(Layout layout);
	void ClearAll();
	void Overlay(Layout layout);
	void OverlayRegions(IEnumerable<TServerRegion> regions);
	void RemoveLayout(Guid guid);
	void SelectLayout(Guid guid);
	void SetOverlayFields(IEnumerable<OverlayField> fields);
}
