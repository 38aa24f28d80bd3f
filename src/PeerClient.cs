using System.IO;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Localka;

/// <summary>What /api/info tells of a server.</summary>
public record PeerInfo(string Id, string Name);

/// <summary>
/// A connection to another computer's server. Its self-signed certificate is accepted the first time
/// and pinned: a later connection showing another one is refused.
/// </summary>
public sealed class PeerClient : IDisposable
{
    private record PairAnswer(string Token);

    private readonly string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    private byte[]? certificate;
    private string? invite, token;

    public HttpClient Http { get; }
    public PeerInfo Info { get; private set; } = new("", "");
    public bool Authorized { get; private set; }

    /// <summary>The code this side shows, from the certificate that the server showed.</summary>
    public string Code => certificate == null ? "" : FileServer.PairingCode(certificate, nonce);

    public PeerClient(Uri baseAddress)
    {
        var handler = new SocketsHttpHandler();
        handler.SslOptions.RemoteCertificateValidationCallback = (_, shown, _, _) =>
        {
            if (shown == null) return false;
            var raw = shown.GetRawCertData();
            return (Interlocked.CompareExchange(ref certificate, raw, null) ?? raw).AsSpan().SequenceEqual(raw);
        };
        Http = new HttpClient(handler) { BaseAddress = baseAddress, Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>A client for the code's host and port that sends the invite with its pairing request.</summary>
    public static PeerClient FromInvite(InviteCode code) =>
        new(new UriBuilder(Uri.UriSchemeHttps, code.Host, code.Port).Uri) { invite = code.Id + "." + code.Secret };

    public async Task ProbeAsync(CancellationToken cancel) =>
        Info = await Http.GetFromJsonAsync<PeerInfo>("/api/info", cancel) ?? throw new IOException("Устройство не ответило.");

    /// <summary>Asks the owner; true when allowed, false when refused.</summary>
    public async Task<bool> PairAsync(CancellationToken cancel)
    {
        using var response = await Http.PostAsJsonAsync("/api/pair", new { name = Environment.MachineName, nonce, invite }, cancel);
        if (response.StatusCode == HttpStatusCode.Forbidden) return false;
        response.EnsureSuccessStatusCode();
        token = (await response.Content.ReadFromJsonAsync<PairAnswer>(cancel))?.Token;
        return token != null;
    }

    /// <summary>The user saw the same code on both screens: later requests carry the session.</summary>
    public void ConfirmCode()
    {
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Authorized = true;
    }

    /// <summary>Ends the session on the server when there is one; never throws.</summary>
    public async Task DisconnectAsync()
    {
        if (token == null) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/disconnect");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request, timeout.Token);
        }
        catch (Exception) { } // the other side may be gone already
        token = null;
        Authorized = false;
    }

    public void Dispose() => Http.Dispose();
}
