/*
 * Echoes each sent item straight back: SendAsync raises DataReceived synchronously with the data's
 * string form and returns a completed task, so nothing goes anywhere else; ToString reports
 * Sender.
 */
using System;
using System.Threading.Tasks;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;

namespace DravaFen.Services 
{
   
    public class RelaySender : ISenderReceiver<CommunicationData>
    {
        public event EventHandler<string> DataReceived;

        public string Sender { get; set; }

        public Task SendAsync(CommunicationData data)
        {
            DataReceived?.Invoke(this, data.ToString());

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return Sender;
        }
    }

   
}
