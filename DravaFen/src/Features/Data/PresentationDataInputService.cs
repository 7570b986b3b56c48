/*
 * Copies relay senders from SignalRDataReceivingService into the data I/O collection. On any
 * change to Senders, it rescans the whole collection and adds each sender not already present.
 * Removals are not propagated.
 */
using DravaFen.Services;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.ViewModels;

namespace DravaFen.Features.Data;

public class PresentationDataInputService
{
    private readonly DataIOCollectionVM dataIOCollection;
    private readonly SignalRDataReceivingService receivingService;

    public PresentationDataInputService(SignalRDataReceivingService receivingService,
        DataIOCollectionVM dataIOCollection) {
        receivingService.Senders.CollectionChanged += Senders_CollectionChanged;
        this.receivingService = receivingService;
        this.dataIOCollection = dataIOCollection;
    }

    private void Senders_CollectionChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
        // Rescanning with Contains means a change event repeated for the same sender adds nothing
        // twice.
        foreach (RelaySender item in receivingService.Senders)
            if (!dataIOCollection.Communicators.Contains(item))
                dataIOCollection.Add(item);
    }
}
