/*
 * Holds a license's product code, maintenance period, channel count, edge streaming flag and
 * optional expiration, and renders them as compact multi-line text.
 */
using System.Text;
using System;

namespace DravaFen.Models;

public class LicenseInfo
{
    /// <summary>
    /// Expiration defaults to the default DateTime, which ToString treats as no expiration;
    /// MaintenancePeriod is the only value fixed after construction.
    /// </summary>
    public LicenseInfo(uint prod, DateTime maintenancePeriod, int channels, bool edge, DateTime expiration = default)
    {
        ProductCode = prod;
        MaintenancePeriod = maintenancePeriod;
        NumberOfChannels = channels;
        AllowEdgeStreaming = edge;
        Expiration = expiration;
    }

    public bool AllowEdgeStreaming { get; set; }

    public DateTime Expiration { get; set; }

    public DateTime MaintenancePeriod { get; }

    public int NumberOfChannels { get; set; }

    public uint ProductCode { get; set; }

    public override string ToString()
    {
        var sb = new StringBuilder();
        _ = sb.Append($"\nPC:{ProductCode}");
        _ = sb.Append($"\n--MP:{MaintenancePeriod}");
        // For example, product 7 with no expiration and 4 channels renders as PC:7, --MP:...,
        // --FM:, ----Channels:4 and ----Edge:False, each line starting with a newline.
        if (Expiration != default)
            _ = sb.Append($"\n--EX:{Expiration}");

        _ = sb.Append("\n--FM:");
        _ = sb.Append($"\n----Channels:{NumberOfChannels}");
        _ = sb.Append($"\n----Edge:{AllowEdgeStreaming}");

        return sb.ToString();
    }
}
