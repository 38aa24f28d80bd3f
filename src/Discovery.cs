/*
 * Announces this computer by broadcasting a JSON beacon (its id, machine name and server port)
 * over UDP every five seconds, and listens on the same port for other beacons. Both loops start in
 * the constructor and share one socket and one cancellation source. Dispose cancels the source,
 * then closes the socket, which ends both loops.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Localka;

/// <summary>Finds other computers on the local network by UDP beacons and announces this one.</summary>
public sealed class Discovery : IDisposable
{
    public const int UdpPort = 45831;

    private record Beacon(string? Id, string? Name, int Port);

    private readonly UdpClient udp = new(AddressFamily.InterNetwork);
    private readonly CancellationTokenSource stop = new();

    /// <summary>The devices heard, by Id; this one is left out.</summary>
    public ConcurrentDictionary<string, Device> Devices { get; } = new();

    /// <summary>Throws when the UDP port can't be opened.</summary>
    public Discovery(string id, int port, IPAddress? broadcast = null)
    {
        try
        {
            // Set before Bind, since the option only affects binding.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, UdpPort));
            udp.EnableBroadcast = true;
        }
        catch { udp.Dispose(); throw; }
        // Serialized once and resent unchanged each round; the Web options give the same property
        // naming that ListenAsync reads.
        var beacon = JsonSerializer.SerializeToUtf8Bytes(new Beacon(id, Environment.MachineName, port), JsonSerializerOptions.Web);
        _ = AnnounceAsync(beacon, new IPEndPoint(broadcast ?? IPAddress.Broadcast, UdpPort));
        _ = ListenAsync(id);
    }

    private async Task AnnounceAsync(byte[] beacon, IPEndPoint target)
    {
        try
        {
            while (true)
            {
                try { await udp.SendAsync(beacon, target, stop.Token); }
                catch (SocketException) { } // no network right now: try again at the next beacon
                // On cancellation the delay throws, and the outer filter ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
            }
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
    }

    private async Task ListenAsync(string self)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var packet = await udp.ReceiveAsync(stop.Token);
                var beacon = JsonSerializer.Deserialize<Beacon>(packet.Buffer, JsonSerializerOptions.Web);
                // Needs a non-empty id, a name and a port from 1 to 65535, and skips this
                // computer's own beacons; a later beacon with the same id replaces the entry,
                // refreshing its address and time.
                if (beacon is { Id.Length: > 0, Name: not null, Port: > 0 and < 65536 } && beacon.Id != self)
                    Devices[beacon.Id] = new Device(beacon.Id, beacon.Name, packet.RemoteEndPoint.Address.ToString(), beacon.Port, DateTime.UtcNow);
            }
            catch (Exception e) when (e is JsonException or SocketException && !stop.IsCancellationRequested) { }
            catch (Exception) when (stop.IsCancellationRequested) { }
        }
    }

    public void Dispose()
    {
        // Cancelling first means the exceptions from the pending receive and send, raised by
        // closing the socket, meet the cancellation filters and end the loops.
        stop.Cancel();
        udp.Dispose();
    }
}
