using System;
using System.Collections.Generic;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;

namespace SoldeNia.Core.Features.Client
{
    /// <summary>
    /// A named set of channels that is applied to the client in one go.
    /// </summary>
    public class Profile : IId
    {
        [PrimaryKey]
        public int Id { get; set; }

        public string Name { get; set; }

        public List<Channel> Channels { get; set; } = new List<Channel>();
    }

    /// <summary>
    /// The profiles kept on a client and the one it ran last, with when; no profile run yet gives
    /// a null LastExecutedProfile.
    /// </summary>
    public record ProfileState(IEnumerable<Profile> Profiles, Tuple<int, DateTime> LastExecutedProfile);
}
