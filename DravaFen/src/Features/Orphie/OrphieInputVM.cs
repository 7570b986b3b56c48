using System.Reflection;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using DravaFen.Features.EthernetInput;
using SymeBex.FenreRia.Models;
using SymeBex.Interfaces;

namespace DravaFen.Features.Orphie
{
    /// <summary>
    /// A channel's Orphie camera input: an Ethernet (RTSP) input of its own, kept and offered in
    /// the channel's input list apart from the plain Ethernet input.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class OrphieInputVM : EthernetInputVM
    {
        [JsonConstructor]
        public OrphieInputVM(int id) : base(id)
        {
        }

        [PreferredConstructor]
        public OrphieInputVM(int id, SoldeNiaFileClass mFileClass, IDialogService dialog, ILogger logger, IDispatcher dispatcher)
            : base(id, mFileClass, dialog, logger, dispatcher)
        {
        }

        public override string ToString()
        {
            return "Orphie";
        }
    }
}
