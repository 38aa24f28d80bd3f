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

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(temp.Combine("Общее", "Вложенная"));
        File.WriteAllText(temp.Combine("Общее", "отчёт.txt"), "привет");
        File.WriteAllText(temp.Combine("secret.txt"), "no");
        store = new ShareStore(temp.Combine("shares.json"));
        share = store.Add(temp.Combine("Общее"));
        server.Access.ConfirmAsync = (prompt, _) => { prompts.Add(prompt); return Task.FromResult(prompt.Name != "refused"); };
        await server.StartAsync(store, 0);
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        temp.Dispose();
    }

    private PeerClient Client() => new(Lan.ParseAddress("127.0.0.1:" + server.Port));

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
        Assert.Matches(@"^\d{3} \d{3}$", prompt.Code);
        Assert.False(prompt.Remote);
        client.ConfirmCode();
        Assert.True(client.Authorized);
        Assert.Single(server.Access.All());

        var shares = await client.Http.GetFromJsonAsync<RemoteShare[]>("/api/shares");
        Assert.Equal([new RemoteShare(share.Id, "Общее")], shares);
        var entries = await client.Http.GetFromJsonAsync<FileEntry[]>("/api/list/" + share.Id + "?path=");
        Assert.Equal(["Вложенная", "отчёт.txt"], entries!.Select(e => e.Name));
        Assert.True(entries![0].IsDirectory);

        using var response = await client.Http.GetAsync("/api/file/" + share.Id + "?path=" + Uri.EscapeDataString("отчёт.txt"));
        response.EnsureSuccessStatusCode();
        Assert.Equal("отчёт.txt", Download.NameFrom(response.Content.Headers.ContentDisposition?.ToString()));
        Assert.Equal(12, response.Content.Headers.ContentLength);
        Assert.Equal("привет", await response.Content.ReadAsStringAsync());
    }
}
