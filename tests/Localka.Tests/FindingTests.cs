using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Localka.Tests;

/// <summary>Discovery on the loopback broadcast address and scans of loopback addresses only.</summary>
public sealed class FindingTests
{
    /// <summary>
    /// The loopback broadcast keeps discovery packets off the real network.
    /// </summary>
    private static readonly IPAddress LoopbackBroadcast = IPAddress.Parse("127.255.255.255");

    private sealed class Recorder : IProgress<(int Checked, int Total, int Found)>
    {
        public (int Checked, int Total, int Found) Last;
        /// <summary>
        /// Probes report concurrently and can arrive out of order; only the furthest progress is
        /// kept, so Last ends at the final count.
        /// </summary>
        public void Report((int Checked, int Total, int Found) value) { lock (this) if (value.Checked >= Last.Checked) Last = value; }
    }

    [Fact]
    public async Task TwoDiscoveriesListEachOtherAndNotThemselves()
    {
        using var one = new Discovery("one", 1111, LoopbackBroadcast);
        using var two = new Discovery("two", 2222, LoopbackBroadcast);
        // The test waits up to 12 seconds (120 × 100 ms) for each side to hear the other.
        for (int wait = 0; wait < 120 && (one.Devices.IsEmpty || two.Devices.IsEmpty); wait++) await Task.Delay(100);
        var heard = Assert.Single(one.Devices.Values);
        // Both instances run on one machine, so the heard name is the machine name and the host is
        // loopback.
        Assert.Equal(("two", 2222, "127.0.0.1", Environment.MachineName), (heard.Id, heard.Port, heard.Host, heard.Name));
        Assert.Equal("one", Assert.Single(two.Devices.Keys));
    }

    [Fact]
    public void DiscoveryThrowsWhenItsPortIsTaken()
    {
        // Holding the discovery port first makes the constructor's bind fail.
        using var taken = new UdpClient(new IPEndPoint(IPAddress.Any, Discovery.UdpPort));
        Assert.ThrowsAny<SocketException>(() => new Discovery("one", 1111, LoopbackBroadcast));
    }

    [Fact]
    public async Task AScanFindsAServerOnceAndLeavesOutItsOwnId()
    {
        using var temp = new TempFolder();
        await using var server = new FileServer(null);
        await server.StartAsync(new ShareStore(temp.Combine("shares.json")), 0);
        IPAddress[] addresses = [IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.2"), IPAddress.Parse("127.0.0.3")];
        var progress = new Recorder();

        // Three addresses are probed and the server answers on only one of them, so progress ends
        // at (3, 3, 1).
        var device = Assert.Single(await NetworkScanner.ScanAsync("other", server.Port, progress, default, addresses));
        Assert.Equal((server.Id, server.Port), (device.Id, device.Port));
        Assert.Equal((3, 3, 1), progress.Last);
        // A scan made with the server's own id must skip the server.
        Assert.Empty(await NetworkScanner.ScanAsync(server.Id, server.Port, new Recorder(), default, addresses));
    }

    [Fact]
    public async Task CancellingAScanStopsItsProbes()
    {
        using var silent = new TcpListener(IPAddress.Loopback, 0); // accepts, never answers the TLS handshake
        silent.Start();
        int port = ((IPEndPoint)silent.LocalEndpoint).Port;
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            NetworkScanner.ScanAsync("self", port, new Recorder(), cancel.Token, [IPAddress.Loopback, IPAddress.Loopback]));
        // Both probes would hang on the handshake; finishing well under 1.5 s shows cancellation
        // reached them.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1.5), watch.Elapsed.ToString());
    }
}
