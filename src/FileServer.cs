/*
 * Runs the HTTPS server that paired computers browse. A middleware turns away addresses outside
 * the local network unless AllowInternet is set. To pair, a client posts its name, a random nonce
 * and possibly an invite; the owner is asked through AccessControl.ConfirmAsync with a code from
 * the certificate and nonce, and on consent gets a bearer token. Later requests send that token
 * and are matched to a session by SessionOf. Each session carries a cancellation source that fires
 * after eight hours or on revoke, which stops its listings and transfers.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace Localka;

/// <summary>A permission given to another computer.</summary>
public record Session(string Id, string Name, string Address, DateTime Expires);

/// <summary>Who may browse this computer: new requests and the sessions allowed.</summary>
public sealed class AccessControl
{
    /// <summary>
    /// Guards the sessions dictionary; every read and change takes this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by the secret token so Find is one lookup; the Session's own short Id is what All
    /// shows and Revoke takes.
    /// </summary>
    private readonly Dictionary<string, (Session Session, CancellationTokenSource Ends)> sessions = []; // by bearer token

    /// <summary>
    /// When false, PairAsync refuses every pairing with 403; sessions already open stay.
    /// </summary>
    public bool AcceptRequests { get; set; } = true;

    /// <summary>Asks the owner; null refuses every request.</summary>
    public Func<PairPrompt, CancellationToken, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>
    /// Expired sessions are dropped first, and the result is a copy, so callers never touch the
    /// dictionary outside the lock.
    /// </summary>
    public List<Session> All()
    {
        EndExpired();
        lock (gate) return sessions.Values.Select(s => s.Session).ToList();
    }

    public void Revoke(string id) => End(s => s.Id == id);

    public void RevokeAll() => End(_ => true);

    /// <summary>A session of 8 hours; returns its bearer token.</summary>
    internal string Open(string name, string address)
    {
        // 32 random bytes, written as 64 hex characters.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var session = new Session(Guid.NewGuid().ToString("N")[..12], name, address, DateTime.UtcNow.AddHours(8));
        // The source's own eight-hour timer cancels running transfers even if nothing calls
        // EndExpired.
        lock (gate) sessions[token] = (session, new CancellationTokenSource(TimeSpan.FromHours(8)));
        return token;
    }

    /// <summary>The live session of a bearer token and the token that ends it, else null.</summary>
    internal (Session Session, CancellationToken Ends)? Find(string token)
    {
        // Expiry is enforced lazily: a token past Expires is removed here and then not found.
        EndExpired();
        lock (gate) return sessions.TryGetValue(token, out var found) ? (found.Session, found.Ends.Token) : null;
    }

    private void EndExpired() => End(s => s.Expires <= DateTime.UtcNow);

    /// <summary>
    /// Matching entries are copied with ToList before removal, since removing while enumerating the
    /// dictionary would throw.
    /// </summary>
    private void End(Func<Session, bool> which)
    {
        List<CancellationTokenSource> ended = [];
        lock (gate)
            foreach (var (token, entry) in sessions.Where(p => which(p.Value.Session)).ToList())
            {
                sessions.Remove(token);
                ended.Add(entry.Ends);
            }
        foreach (var ends in ended) ends.Cancel(); // outside the lock: this stops their transfers
    }
}

/// <summary>Invites for connections from the internet; each accepted pairing takes one use.</summary>
public sealed class InviteList
{
    private readonly object gate = new();
    /// <summary>
    /// The secret is kept beside InviteInfo, so All never returns it.
    /// </summary>
    private readonly Dictionary<string, (InviteInfo Info, string Secret)> invites = [];

    public List<InviteInfo> All() { lock (gate) { Sweep(); return invites.Values.Select(i => i.Info).ToList(); } }

    public void Revoke(string id) { lock (gate) invites.Remove(id); }

    public void RevokeAll() { lock (gate) invites.Clear(); }

    internal InviteInfo Add(string label, string secret, TimeSpan lifetime, int uses)
    {
        // The id is 8 lowercase hex characters from 4 random bytes; Expires is an absolute UTC
        // time.
        var info = new InviteInfo(Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(), label, DateTime.UtcNow + lifetime, uses);
        lock (gate) invites[info.Id] = (info, secret);
        return info;
    }

    /// <summary>Whether "id.secret" names a live invite; with take, one use is taken.</summary>
    internal bool Check(string text, bool take)
    {
        // "ab12cd34.f00d" gives two parts; no dot or a second dot gives another count and fails.
        var parts = text.Split('.');
        lock (gate)
        {
            Sweep();
            // FixedTimeEquals also returns false when the lengths differ, and its time doesn't
            // depend on where bytes differ.
            if (parts.Length != 2 || !invites.TryGetValue(parts[0], out var invite)
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(parts[1]), Encoding.UTF8.GetBytes(invite.Secret)))
                return false;
            // With take, Uses drops by one: from 1 to 0, and the following Sweep removes the
            // invite.
            if (take) invites[invite.Info.Id] = (invite.Info with { Uses = invite.Info.Uses - 1 }, invite.Secret);
            Sweep();
            return true;
        }
    }

    private void Sweep()
    {
        // Removes used-up or expired invites; ToList comes first so removal doesn't break the
        // enumeration.
        foreach (var (id, _) in invites.Where(p => p.Value.Info.Uses <= 0 || p.Value.Info.Expires <= DateTime.UtcNow).ToList())
            invites.Remove(id);
    }
}

/// <summary>The HTTPS server that gives the shared folders to paired computers.</summary>
public sealed class FileServer(string? folder) : IAsyncDisposable
{
    private record PairRequest(string Name, string Nonce, string? Invite);

    private WebApplication? app;
    private X509Certificate2? certificate;

    /// <summary>New at each run, so others can tell a restarted server.</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public int Port { get; private set; }
    public AccessControl Access { get; } = new();
    public InviteList Invites { get; } = new();
    public bool AllowInternet { get; set; }

    /// <summary>Listens on all interfaces; port 0 takes a free one, a busy port throws IOException.</summary>
    public async Task StartAsync(ShareStore store, int port)
    {
        // Kept across restarts by ??=, so the pairing codes and client pins stay valid after
        // StopAsync and StartAsync; with a folder it comes from ServerIdentity.LoadOrCreate.
        certificate ??= folder == null ? CreateCertificate() : ServerIdentity.LoadOrCreate(folder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenAnyIP(port, listen => listen.UseHttps(certificate)));
        app = builder.Build();
        // Registered before the endpoints so it gates all of them; a connection with no remote
        // address gets 403 unless AllowInternet is set.
        app.Use(async (context, next) =>
        {
            if (AllowInternet || context.Connection.RemoteIpAddress is { } remote && Lan.IsLocal(remote)) await next();
            else context.Response.StatusCode = StatusCodes.Status403Forbidden;
        });
        // Needs no session: probes read the id to tell servers apart and to skip this computer.
        app.MapGet("/api/info", () => new { id = Id, name = Environment.MachineName });
        app.MapPost("/api/pair", PairAsync);
        app.MapPost("/api/disconnect", (HttpContext context) =>
        {
            if (SessionOf(context) is not { } session) return Results.Unauthorized();
            Access.Revoke(session.Session.Id);
            return Results.Ok();
        });
        app.MapGet("/api/shares", (HttpContext context) => SessionOf(context) == null ? Results.Unauthorized()
            : Results.Ok(store.All().Select(s => new RemoteShare(s.Id, s.Name))));
        app.MapGet("/api/list/{id}", (HttpContext context, string id, string? path) =>
        {
            if (SessionOf(context) is not { } session) return Results.Unauthorized();
            // Linked, so a listing stops when the client leaves or its session ends.
            using var ends = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, session.Ends);
            try { return Results.Ok(store.List(id, path ?? "", ends.Token)); }
            catch (Exception e) when (NotFound(e)) { return Results.NotFound(); }
        });
        app.MapGet("/api/file/{id}", (HttpContext context, string id, string? path) => SendFileAsync(context, store, id, path ?? ""));
        await app.StartAsync();
        // Read from the bound URL, so port 0 becomes the port Kestrel chose.
        Port = new Uri(app.Urls.First()).Port;
    }

    private async Task<IResult> PairAsync(HttpContext context, PairRequest request)
    {
        var remote = context.Connection.RemoteIpAddress!;
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        // Read once, so a concurrent change can't make it null between the check and the call.
        var confirm = Access.ConfirmAsync;
        bool local = Lan.IsLocal(remote);
        // With an invite, the invite must be live but no use is taken yet; without one, the caller
        // must be local. A remote caller without an invite is refused.
        if (!Access.AcceptRequests || confirm == null || (request.Invite != null ? !Invites.Check(request.Invite, false) : !local))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        // The last value marks a request from outside the local network; the code matches
        // PeerClient.Code on the other side.
        var prompt = new PairPrompt(request.Name, remote.ToString(), PairingCode(certificate!.RawData, request.Nonce), !local);
        // The invite is checked again, now taking a use, since it may have been revoked or used up
        // while the owner decided.
        if (!await confirm(prompt, context.RequestAborted) || (request.Invite != null && !Invites.Check(request.Invite, true)))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        return Results.Ok(new { token = Access.Open(request.Name, prompt.Address) });
    }

    private async Task SendFileAsync(HttpContext context, ShareStore store, string id, string path)
    {
        if (SessionOf(context) is not { } session) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
        FileStream stream; CancellationToken expires;
        try
        {
            (var absolute, expires) = store.Resolve(id, path);
            // Others may keep writing or deleting the file while it is sent; 64 KiB buffer,
            // asynchronous I/O.
            stream = new FileStream(absolute, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, true);
        }
        catch (Exception e) when (NotFound(e))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        await using (stream)
        {
            using var ends = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, session.Ends, expires);
            var disposition = new ContentDispositionHeaderValue("attachment");
            // SetHttpFileName adds a filename* parameter when the name needs it, which
            // Download.NameFrom prefers.
            disposition.SetHttpFileName(Path.GetFileName(stream.Name));
            // The length is taken when the file is opened; the copy sends what the stream then
            // gives.
            context.Response.ContentLength = stream.Length;
            context.Response.Headers.ContentDisposition = disposition.ToString();
            try { await stream.CopyToAsync(context.Response.Body, ends.Token); }
            catch (OperationCanceledException) { context.Abort(); } // revoked, share removed or the other side left
        }
    }

    /// <summary>An unknown share, a path outside it or a missing file: answered 404.</summary>
    private static bool NotFound(Exception e) => e is KeyNotFoundException or UnauthorizedAccessException or IOException;

    private (Session Session, CancellationToken Ends)? SessionOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        // "Bearer " is seven characters, so the rest is the token; a missing header is an empty
        // string and gives null.
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? Access.Find(header[7..]) : null;
    }

    /// <summary>An invite for publicAddress ("host" or "host:port", this server's port by default) and its code text.</summary>
    public (InviteInfo Info, string Code) CreateInvite(string label, string publicAddress, TimeSpan lifetime, int uses)
    {
        if (string.IsNullOrWhiteSpace(publicAddress))
            throw new ArgumentException("Укажите внешний адрес этого компьютера: белый IP-адрес или имя динамического DNS.");
        // Port is the default, which stays 0 until StartAsync has run.
        var (host, port) = Lan.Split(publicAddress, Port);
        // 16 random bytes as 32 lowercase hex characters, carried only in the code text and kept
        // in the list for Check.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var info = Invites.Add(label, secret, lifetime, uses);
        return (info, new InviteCode(host, port, info.Id, secret).ToString());
    }

    /// <summary>The code both screens show: 6 digits of SHA-256 over the certificate's DER bytes and the nonce.</summary>
    public static string PairingCode(byte[] certificate, string nonce)
    {
        // The certificate's DER bytes followed by the nonce's UTF-8 bytes.
        var hash = SHA256.HashData([.. certificate, .. Encoding.UTF8.GetBytes(nonce)]);
        // The first four hash bytes as a big-endian number, modulo one million; the format pads
        // and groups, so 42 gives "000 042".
        return (BinaryPrimitives.ReadUInt32BigEndian(hash) % 1_000_000).ToString("000 000");
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Localka", key, HashAlgorithmName.SHA256);
        // Self-signed with a P-256 key, valid from five minutes ago for one year.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        // Through PFX, so that the key is one Windows' TLS can use too.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>Ends every session, then stops listening.</summary>
    public async Task StopAsync()
    {
        // Sessions end first, cancelling running transfers before the host stops; this also runs
        // when the server was never started.
        Access.RevokeAll();
        if (app == null) return;
        // The finally disposes and clears app even if stopping throws, so StartAsync can run
        // again.
        try { await app.StopAsync(); }
        finally { await app.DisposeAsync(); app = null; }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
