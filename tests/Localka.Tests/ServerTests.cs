using System.Net;
using System.Net.Http.Json;

namespace Localka.Tests;

/// <summary>The server and the client on loopback, joined as MainWindow joins them.</summary>
public sealed class ServerTests : IAsyncLifetime
{
    private readonly TempFolder temp = new();
    private readonly FileServer server = new(null);
    private ShareStore store = null!;
    private SharedFolder share = null!;
    private readonly List<PairPrompt> prompts = [];
    private bool allow = true;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(temp.Combine("Общее", "Вложенная"));
        File.WriteAllText(temp.Combine("Общее", "отчёт.txt"), "привет");
        // This file sits beside the share, not inside it, as a target for the traversal cases.
        File.WriteAllText(temp.Combine("secret.txt"), "no");
        store = new ShareStore(temp.Combine("shares.json"));
        share = store.Add(temp.Combine("Общее"));
        // The owner's answer is simulated. Every prompt is recorded, so tests can count how many
        // requests reached the owner.
        server.Access.ConfirmAsync = (prompt, _) => { prompts.Add(prompt); return Task.FromResult(allow); };
        await server.StartAsync(store, 0);
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        temp.Dispose();
    }

    private PeerClient Client() => new(Lan.ParseAddress("127.0.0.1:" + server.Port));

    /// <summary>
    /// Full pairing is probe, pair request, then confirming the code the owner saw.
    /// </summary>
    private async Task<PeerClient> PairedAsync(PeerClient? client = null)
    {
        client ??= Client();
        await client.ProbeAsync(default);
        Assert.True(await client.PairAsync(default));
        client.ConfirmCode();
        return client;
    }

    [Fact]
    public async Task PairedClientBrowsesAndDownloadsWithTheCodeBothSidesShow()
    {
        using var client = Client();
        await client.ProbeAsync(default);
        Assert.Equal(server.Id, client.Info.Id);
        Assert.True(await client.PairAsync(default));
        var prompt = Assert.Single(prompts);
        Assert.Equal(client.Code, prompt.Code);
        // The code is six digits in two groups of three.
        Assert.Matches(@"^\d{3} \d{3}$", prompt.Code);
        // Loopback counts as local, so the prompt is not marked remote.
        Assert.False(prompt.Remote);
        client.ConfirmCode();
        Assert.True(client.Authorized);
        Assert.Single(server.Access.All());

        var shares = await client.Http.GetFromJsonAsync<RemoteShare[]>("/api/shares");
        Assert.Equal([new RemoteShare(share.Id, "Общее")], shares!);
        var entries = await client.Http.GetFromJsonAsync<FileEntry[]>("/api/list/" + share.Id + "?path=");
        Assert.Equal(["Вложенная", "отчёт.txt"], entries!.Select(e => e.Name));
        Assert.True(entries![0].IsDirectory);

        using var response = await client.Http.GetAsync("/api/file/" + share.Id + "?path=" + Uri.EscapeDataString("отчёт.txt"));
        response.EnsureSuccessStatusCode();
        Assert.Equal("отчёт.txt", Download.NameFrom(response.Content.Headers.ContentDisposition?.ToString()));
        // Twelve bytes, because the six Cyrillic letters take 2 bytes each in UTF-8.
        Assert.Equal(12, response.Content.Headers.ContentLength);
        Assert.Equal("привет", await response.Content.ReadAsStringAsync());

        await client.DisconnectAsync();
        Assert.Empty(server.Access.All());
    }

    [Fact]
    public async Task DeclinedOrClosedRequestsGetNoSession()
    {
        allow = false;
        using var declined = Client();
        await declined.ProbeAsync(default);
        Assert.False(await declined.PairAsync(default));
        Assert.Single(prompts);

        allow = true;
        server.Access.AcceptRequests = false;
        using var closed = Client();
        await closed.ProbeAsync(default);
        Assert.False(await closed.PairAsync(default));
        Assert.Single(prompts); // refused before the owner is asked
        Assert.Empty(server.Access.All());
    }

    [Fact]
    public async Task WithoutALiveSessionRequestsGet401AndRevokingStopsATransfer()
    {
        using var stranger = Client();
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => stranger.Http.GetFromJsonAsync<RemoteShare[]>("/api/shares"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);

        // A 64 MiB file (64 << 20) is large enough that the transfer is still running when the
        // session is revoked.
        using (var file = File.Create(temp.Combine("Общее", "big.bin"))) file.SetLength(64 << 20);
        using var client = await PairedAsync();
        using var response = await client.Http.GetAsync("/api/file/" + share.Id + "?path=big.bin", HttpCompletionOption.ResponseHeadersRead);
        await using var body = await response.Content.ReadAsStreamAsync();
        // Reading the first 64 KiB proves the transfer has started before the revoke.
        await body.ReadExactlyAsync(new byte[65536]);
        server.Access.Revoke(Assert.Single(server.Access.All()).Id);
        await Assert.ThrowsAnyAsync<IOException>(() => body.CopyToAsync(Stream.Null));

        error = await Assert.ThrowsAsync<HttpRequestException>(() => client.Http.GetFromJsonAsync<RemoteShare[]>("/api/shares"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    /// <summary>
    /// Escape attempts, unknown shares and folders requested as files all get the same 404.
    /// </summary>
    [Theory]
    [InlineData("/api/file/{0}?path=..%2Fsecret.txt")]
    [InlineData("/api/list/{0}?path=..")]
    [InlineData("/api/file/unknown?path=отчёт.txt")]
    [InlineData("/api/file/{0}?path=Вложенная")]
    public async Task PathsOutsideTheShareUnknownSharesAndFoldersAreNotFound(string url)
    {
        using var client = await PairedAsync();
        using var response = await client.Http.GetAsync(string.Format(url, share.Id));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task AnInvitePairsUntilItsUsesRunOutAndARevokedOneIsRefused()
    {
        // A blank address is refused before any invite is created.
        Assert.Throws<ArgumentException>(() => server.CreateInvite("Приглашение", " ", TimeSpan.FromHours(24), 3));
        var (info, text) = server.CreateInvite("Приглашение", "127.0.0.1", TimeSpan.FromHours(24), 2);
        // Parse tolerates surrounding whitespace, such as from a pasted code.
        var code = InviteCode.Parse(" " + text + "\n");
        // The bare host takes the server's port.
        Assert.Equal(("127.0.0.1", server.Port), (code.Host, code.Port));
        for (int use = 0; use < 2; use++)
        {
            using var client = await PairedAsync(PeerClient.FromInvite(code));
            Assert.Equal(server.Id, client.Info.Id);
        }
        // The invite disappears once its uses reach zero.
        Assert.DoesNotContain(server.Invites.All(), i => i.Id == info.Id);
        using (var late = PeerClient.FromInvite(code))
            Assert.False(await late.PairAsync(default));

        var (revoked, revokedText) = server.CreateInvite("Приглашение", "127.0.0.1:" + server.Port, TimeSpan.FromHours(24), 3);
        Assert.Equal(3, Assert.Single(server.Invites.All()).Uses);
        server.Invites.Revoke(revoked.Id);
        using var refused = PeerClient.FromInvite(InviteCode.Parse(revokedText));
        Assert.False(await refused.PairAsync(default));
        // Only the two invite pairings reached the owner; the late and revoked attempts were
        // refused first.
        Assert.Equal(2, prompts.Count);
    }

    [Theory]
    [InlineData("hello")]
    [InlineData("https://127.0.0.1:45832/")]
    [InlineData("localka://127.0.0.1:45832/")]
    public void InviteCodeParseRefusesWhatIsNotACode(string text) => Assert.Throws<ArgumentException>(() => InviteCode.Parse(text));

    [Fact]
    public async Task ABusyPortThrowsIOExceptionAndTheServerStartsAgainOnAFreeOne()
    {
        await using var second = new FileServer(null);
        // A busy port surfaces as IOException. After StopAsync the same instance can start again.
        await Assert.ThrowsAnyAsync<IOException>(() => second.StartAsync(store, server.Port));
        await second.StopAsync();
        await second.StartAsync(store, 0);
        using var client = new PeerClient(Lan.ParseAddress("127.0.0.1:" + second.Port));
        await client.ProbeAsync(default);
        Assert.Equal(second.Id, client.Info.Id);
    }

    [Fact]
    public async Task TheClientRefusesAnotherCertificateAtTheSameAddress()
    {
        using var client = Client();
        await client.ProbeAsync(default);
        int port = server.Port;
        await server.StopAsync();
        await using var impostor = new FileServer(null);
        await impostor.StartAsync(store, port);
        // Closing the connection forces the next probe onto a new TLS handshake; a pooled
        // connection would keep talking to the old certificate.
        client.Http.DefaultRequestHeaders.ConnectionClose = true;
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.ProbeAsync(default));
        // The certificate seen on the first probe is pinned, so the new server at the same address
        // fails authentication.
        Assert.IsType<System.Security.Authentication.AuthenticationException>(error.InnerException);
    }
}
