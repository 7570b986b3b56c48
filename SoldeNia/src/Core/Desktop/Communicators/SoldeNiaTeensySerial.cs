/*
 * Sends text over the serial link one line at a time. Each line is cut into chunks with
 * ChunksUpto(64), and the chunks of multi-chunk lines are wrapped in control-character framing.
 * Every chunk is passed to the base serial SendAsync in order, and each send is awaited before the
 * next starts. The appender given to the constructor goes straight to the base class.
 */
using System.Linq;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using SoldeNia.Standard.Extensions;

using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Communicators
{
    public class SoldeNiaTeensySerial : SoldeNiaObservableSerial
    {
        private const string EOT = "\u0004";

        private const string ETX = "\u0003";
        private const string SOH = "\u0001";
        private const string STX = "\u0002";
        private const string TeensyEchoCharacter = "@";
        private const string TeensyPassthroughCharacter = ">";
        private const string TeensyStartCharacter = "~";

        public SoldeNiaTeensySerial(SerialAppender appender) : base(appender)
        {
        }

        public override async Task SendAsync(CommunicationData data)
        {
            if (string.IsNullOrEmpty(data.ToString()))
                return;

            // Splitting on '\n' removes the newline characters themselves, so each line is framed
            // and sent on its own.
            string[] d = data.ToString().Split('\n');

            // For every line in the sent data determine the length and break it out if necessary.

            foreach (string item in d)
            {
                string[] chunkedData = item.ChunksUpto(64).ToArray();

                for (int i = 0; i < chunkedData.Count(); i++)
                {
                    if (!string.IsNullOrEmpty(chunkedData[i]))
                    {
                        string chunked = chunkedData[i];

                        // Framing applies only when a line produced more than one chunk and does
                        // not start with the passthrough, start or echo character; otherwise each
                        // chunk goes out unchanged.
                        if (chunkedData.Count() > 1 &&
                            !item.StartsWith(TeensyPassthroughCharacter) &&
                            !item.StartsWith(TeensyStartCharacter) &&
                            !item.StartsWith(TeensyEchoCharacter))
                        {
                            chunked = $"{STX}{chunked}{ETX}";

                            // For a line giving three chunks, the first goes out as SOH STX chunk
                            // ETX, the second as STX chunk ETX and the third as STX chunk ETX EOT.
                            chunked =
                                $"{ (i == 0 ? SOH : string.Empty) }{chunked}{ (i == chunkedData.Count() - 1 ? EOT : string.Empty) }";
                        }

                        await base.SendAsync(chunked);
                    }
                }
            }
        }
    }
}
