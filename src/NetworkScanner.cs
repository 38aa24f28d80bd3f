/*
 * Finds servers by trying each candidate address: either the given list or every host of this
 * computer's IPv4 subnets. Each address is probed in parallel over HTTPS at /api/info with a
 * two-second limit. Answers are kept by server id, leaving out this computer. Progress is reported
 * once before the scan and again after each address finishes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;

namespace Localka;

/// <summary>Looks for Localka on the other hosts of the local subnets.</summary>
public static class NetworkScanner
{
    /// <summary>Probes each address (by default the hosts of each subnet, at most the /24 around this computer).</summary>
    public static async Task<List<Device>> ScanAsync(string selfId, int port, IProgress<(int Checked, int Total, int Found)> progress,
        CancellationToken token, IReadOnlyList<IPAddress>? addresses = null)
    {
        addresses ??= Neighbours();
        var found = new ConcurrentDictionary<string, Device>();
        int done = 0;
        progress.Report((0, addresses.Count, 0));
        // At most 32 probes run at once; the caller's token cancels the whole scan.
        await Parallel.ForEachAsync(addresses, new ParallelOptions { MaxDegreeOfParallelism = 32, CancellationToken = token }, async (address, cancel) =>
        {
            // A fresh client per address, so each pins only the certificate its own address shows.
            using var client = new PeerClient(new UriBuilder(Uri.UriSchemeHttps, address.ToString(), port).Uri);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                await client.ProbeAsync(limit.Token);
                // When two addresses answer with the same id, TryAdd keeps the first.
                if (client.Info.Id != selfId)
                    found.TryAdd(client.Info.Id, new Device(client.Info.Id, client.Info.Name, address.ToString(), port, DateTime.UtcNow));
            }
            catch (Exception) when (!cancel.IsCancellationRequested) { } // nobody there, or not Localka
            // Interlocked because the callbacks run concurrently; failed probes count as checked
            // too.
            progress.Report((Interlocked.Increment(ref done), addresses.Count, found.Count));
        });
        return [.. found.Values];
    }

    private static List<IPAddress> Neighbours()
    {
        var hosts = new List<IPAddress>();
        foreach (var entry in Lan.Interfaces())
        {
            uint own = Number(entry.Address), mask = Number(entry.IPv4Mask) | 0xFFFFFF00, network = own & mask;
            for (uint host = network + 1; host < (network | ~mask); host++)
                if (host != own)
                {
                    var bytes = new byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(bytes, host);
                    hosts.Add(new IPAddress(bytes));
                }
        }
        // Two interfaces on one subnet would list the same hosts twice.
        return hosts.Distinct().ToList();
    }

    /// <summary>
    /// Big-endian, so the number's order follows the address order and the mask arithmetic works.
    /// </summary>
    private static uint Number(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
}
