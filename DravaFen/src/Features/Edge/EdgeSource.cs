/*
 * Pairs an edge peer's identity with its channels; the channels are left out of JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DravaFen.Features.Edge
{
    public class EdgeSource
    {
        [JsonIgnore]
        public IEnumerable<EdgeChannel> Channels { get; set; }

        public EdgeIdentity Identity { get; set; }
    }
}
