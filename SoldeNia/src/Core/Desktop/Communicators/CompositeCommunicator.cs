/*
 * Fans one communicator interface out to a set of child communicators. Connect, disconnect and
 * send calls go to each child in turn, and each child is awaited before the next one starts.
 * Append, Prepend and Output are pushed down to the children when they are set. Child DataReceived
 * and Notify events are re-raised as they come, while child connection and sending changes are
 * folded into the composite's own IsConnected and IsSending. Address has no meaning at this level
 * and throws on get and set.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Desktop.Interfaces;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Communicators
{
    public class CompositeCommunicator : ObservableObject, ICommunicator
    {
        public event EventHandler<string> DataReceived;
        public event EventHandler<bool> IsConnectedChanged;
        public event EventHandler<bool> IsSendingChanged;
        public event EventHandler<NotifyEventArgs> Notify;

        /// <summary>
        /// Holds the params array given to the constructor, so the set of children is fixed once
        /// the object is built.
        /// </summary>
        private readonly IEnumerable<ICommunicator> communicators;
        private bool isConnected;
        private bool isSending;
        private string append = string.Empty;
        private Func<string, string> output = s => s;
        private string prepend = string.Empty;

        public CommunicatorAddress Address { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Children are updated only when the value actually changes, so assigning the same string
        /// again leaves them alone; Prepend below follows the same rule.
        /// </summary>
        public string Append { get => append; set { if (append != value) { append = value; foreach (var c in communicators) c.Append = value; } } }
        /// <summary>
        /// MVVM Light's Set returns true only on a real change, so IsConnectedChanged fires once
        /// per transition rather than on every assignment.
        /// </summary>
        public bool IsConnected { get => isConnected; set { if (Set(ref isConnected, value)) IsConnectedChanged?.Invoke(this, value); } }
        public bool IsSending { get => isSending; set { if (Set(ref isSending, value)) IsSendingChanged?.Invoke(this, value); } }
        /// <summary>
        /// Unlike Append and Prepend, Output is forwarded on every assignment, even when the same
        /// delegate is set again.
        /// </summary>
        public Func<string, string> Output { get => output; set { output = value; foreach (var c in communicators) c.Output = value; } }
        public string Prepend { get => prepend; set { if (prepend != value) { prepend = value; foreach (var c in communicators) c.Prepend = value; } } }
        public string Status { get => IsConnected ? "Connected" : "Disconnected"; }

        public CompositeCommunicator(params ICommunicator[] communicators)
        {
            this.communicators = communicators;
            foreach (var item in communicators)
            {
                // The sender passed on is the child, not the composite, so handlers can still tell
                // which child produced the data.
                item.DataReceived += (s, e) => DataReceived?.Invoke(s, e);
                item.Notify += (s, e) => Notify?.Invoke(s, e);
                item.IsConnectedChanged += Item_IsConnectedChanged;
                item.IsSendingChanged += Item_IsSendingChanged;
            }
        }

        public async Task<bool> ConnectAsync()
        {
            foreach (var item in communicators)
                await item.ConnectAsync();
            // Returns true if at least one child ended up connected, so one failed child does not
            // fail the call; an exception from any child stops the loop and the remaining children
            // are not tried.
            return communicators.Any(c => c.IsConnected);
        }

        public async Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            foreach (var item in communicators)
                await item.ConnectAsync(address);
            return communicators.Any(c => c.IsConnected);
        }

        public async Task DisconnectAsync()
        {
            foreach (var c in communicators)
                await c.DisconnectAsync();
        }

        public async Task SendAsync(CommunicationData data)
        {
            foreach (var c in communicators)
                await c.SendAsync(data);
        }

        public async Task<string> SendSyncAsync(CommunicationData data)
        {
            // Each child's reply goes on its own line in child order; replies "A" and "B" give
            // "A", a newline, "B" and a trailing newline, and a null reply adds an empty line.
            StringBuilder appender = new();
            foreach (var c in communicators)
                appender.AppendLine(await c.SendSyncAsync(data));
            return appender.ToString();
        }

        /// <summary>
        /// The composite stays connected while at least one child remains connected.
        /// </summary>
        private void Item_IsConnectedChanged(object sender, bool e)
        {
            // The sender is left out of the check because its new state is e; with child A
            // connected and child B disconnecting, e is false but A still counts, so IsConnected
            // stays true.
            IsConnected = e || communicators.Any(c => !ReferenceEquals(c, sender) && c.IsConnected);
        }
        private void Item_IsSendingChanged(object sender, bool e)
        {
            // Takes the latest child report as it is, with no tally across children, so one child
            // finishing while another still sends sets IsSending to false.
            IsSending = e;
        }
    }
}
