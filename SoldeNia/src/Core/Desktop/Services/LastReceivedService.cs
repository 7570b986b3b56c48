/*
 * Keeps, for each sender, the most recent text received through the relay service in a bindable
 * dictionary. Data from senders that are not ISenderReceiver<CommunicationData> is ignored.
 */
using System;
using GalaSoft.MvvmLight;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Extensions;
using SymeBex.Extras;
using SymeBex.Interfaces;
using SymeBex.Services;

namespace SoldeNia.Core.Desktop.Services;

public class LastReceivedService : ObservableObject
{
    private readonly IDispatcher dispatcher;

    public ObservableDictionary<ISenderReceiver<CommunicationData>, string> LastReceived { get; }
        = new();

    public LastReceivedService(DataRelayService relayService,
        IDispatcher dispatcher)
    {
        relayService.DataReceived += RelayService_DataReceived;
        this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    private void RelayService_DataReceived(object sender, string e)
    {
        if (sender is not ISenderReceiver<CommunicationData> senderReceiver) return;

        // The dictionary update and the whole-dictionary change notification run through the
        // dispatcher, so bound views see them on its thread.
        dispatcher.Invoke(() =>
        {
            LastReceived.Update(senderReceiver, e);
            RaisePropertyChanged(nameof(LastReceived));
        });
    }
}
