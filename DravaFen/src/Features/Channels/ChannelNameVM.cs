/*
 * Bindable, persisted display name for one channel, keyed by Id and defaulting to the machine name
 * plus the id, so id 2 gives "<machine> Channel 2".
 */
using GalaSoft.MvvmLight;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using System.Threading.Tasks;
using System;

namespace DravaFen.Features.Channels;

[System.Reflection.Obfuscation(Exclude = true)]
public class ChannelNameVM : ObservableObject, ISetting, IId
{
    private string channelName;

    public ChannelNameVM(int id)
    {
        Id = id;
        channelName = $"{Environment.MachineName} Channel {id}";
    }

    public string ChannelName
    {
        get => channelName;
        set => Set(ref channelName, value);
    }

    [PrimaryKey]
    public int Id { get; set; }

    public Task ApplySettingsAsync(object clone)
    {
        // Only a ChannelNameVM clone is applied; null or any other object leaves the name
        // unchanged.
        if (clone is ChannelNameVM channelName)
        {
            ChannelName = channelName.ChannelName;
        }

        return Task.CompletedTask;
    }
}
