using System.Security.Cryptography;
using Telvorix.App;
using Xunit;

namespace Telvorix.Service.Tests;

/// <summary>The client's ApiClient, finding the server stand-in through the service as the client does.</summary>
public class ApiClientTests : IDisposable
{
    private static readonly byte[] Paket = RandomNumberGenerator.GetBytes(300_000);
    private readonly Server _server = new("[]", "9.9.0", Paket);
    private readonly Service _service;

    public ApiClientTests()
    {
        _service = _server.StartService();
        ApiClient.AdresseVergessen();
    }

    public void Dispose()
    {
        _service.Dispose();
        _server.Dispose();
    }

    private static DiscordAuth.Session Konto(string token) => new() { Id = token, AccessToken = token, Handle = token };

    [Fact]
    public async Task UpdateCheckFindsTheReleaseAndNothingWithoutOne()
    {
        var v = await ApiClient.VersionAsync();
        Assert.Equal("9.9.0", v!.Version);
        Assert.Equal(Paket.Length, v.GroesseBytes);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Paket)).ToLowerInvariant(), v.Sha256);

        _service.Stop();
        using (var ohne = new Server("[]"))
        using (ohne.StartService())
        {
            ApiClient.AdresseVergessen();
            Assert.Null(await ApiClient.VersionAsync());
        }
        using (new Service())
        {
            ApiClient.AdresseVergessen();
            Assert.Null(await ApiClient.ServerUrlAsync());
            Assert.Null(await ApiClient.VersionAsync());
        }
    }

    [Fact]
    public async Task DownloadKeepsAMatchingFileAndDiscardsAWrongOne()
    {
        var v = (await ApiClient.VersionAsync())!;
        var pfad = await ApiClient.UpdateLadenAsync(v);
        Assert.Equal(Paket, File.ReadAllBytes(pfad));

        var falsch = v with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => ApiClient.UpdateLadenAsync(falsch));
        Assert.False(File.Exists(pfad));
    }

    [Fact]
    public async Task RedemptionIsRefusedAndNoKeyStored()
    {
        var p = await ApiClient.LizenzEinloesenAsync(Konto("konto-a"), "ABCD-EFGH-IJKL-MNOP");
        Assert.Null(p.Token);
        Assert.Equal("Free", p.Plan);
        Assert.Equal("abgelehnt-schluessel-unbekannt", p.Quelle);
        Assert.Null(ApiClient.SchluesselLaden());
    }

    [Fact]
    public async Task PlanTokenWithoutStoredKeyAsksNobody()
    {
        _server.Dispose();
        var p = await ApiClient.PlanTokenAsync(Konto("konto-a"));
        Assert.Equal(("Free", "keine-lizenz"), (p.Plan, p.Quelle));
    }

    [Fact]
    public async Task InstallationIsReported()
    {
        Assert.True(await ApiClient.InstallationMeldenAsync(null, "Windows 11", "1.0.0"));
    }

    [Fact]
    public async Task DevicesAreListedAndOneReleased()
    {
        var konto = Konto("konto-geraete");
        await ApiClient.InstallationMeldenAsync(konto, "Windows 11", "1.0.0");
        var erstes = ApiClient.DiesesGeraet();
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvorix", "installation.txt"));
        await ApiClient.InstallationMeldenAsync(konto, "Windows 10", "1.0.0");

        var liste = await ApiClient.GeraeteAsync(konto);
        Assert.Equal(2, liste!["geraete"]!.AsArray().Count);
        liste = await ApiClient.GeraeteAsync(konto, erstes);
        Assert.Equal(ApiClient.DiesesGeraet(), Assert.Single(liste!["geraete"]!.AsArray())!["kennung"]!.GetValue<string>());
    }

    [Fact]
    public async Task OwnCodeIsReadAndAForeignOneEntered()
    {
        var werber = Konto("konto-werber");
        var code = (await ApiClient.PartnerAsync(werber))!["code"]!.GetValue<string>();

        var neu = Konto("konto-neu");
        var abgelehnt = await ApiClient.PartnerAsync(neu, "TX-000000");
        Assert.False(abgelehnt!["ok"]!.GetValue<bool>());
        Assert.Equal("Diesen Code gibt es nicht", abgelehnt["grund"]!.GetValue<string>());

        Assert.Equal(code, (await ApiClient.PartnerAsync(neu, code))!["eingetragen"]!.GetValue<string>());
        Assert.Equal(1, (await ApiClient.PartnerAsync(werber))!["geworben"]!.GetValue<int>());
    }

    [Fact]
    public async Task TicketIsWrittenAnsweredAndListed()
    {
        var konto = Konto("konto-support");
        var neu = await ApiClient.TicketSchreibenAsync(konto, "Spiel ruckelt", "Ruckler", null, null);
        var nummer = neu!["ticket"]!["nummer"]!.GetValue<long>();
        await ApiClient.TicketSchreibenAsync(konto, "Nach dem Neustart besser", null, nummer, null);

        var ticket = Assert.Single((await ApiClient.TicketsAsync(konto))!["tickets"]!.AsArray())!;
        Assert.Equal("Ruckler", ticket["betreff"]!.GetValue<string>());
        Assert.Equal(2, ticket["nachrichten"]!.AsArray().Count);
        Assert.Empty((await ApiClient.TicketsAsync(Konto("konto-fremd")))!["tickets"]!.AsArray());
    }

    [Fact]
    public async Task OnlyFailedAndUnconfirmedResultsAreSent()
    {
        var gesendet = await ApiClient.MeldungenSendenAsync(new[]
        {
            ("gamedvr.off", "failed"), ("sysmain.off", "applied"), ("timer.05", "unconfirmed"),
            ("", "failed"), ("ceip.off", "Failed"),
        });
        Assert.Equal(2, gesendet);
    }

    [Fact]
    public async Task NoSessionOrEmptyTokenGivesNull()
    {
        Assert.Null(await ApiClient.GeraeteAsync(null));
        Assert.Null(await ApiClient.PartnerAsync(new DiscordAuth.Session()));
        Assert.Null(await ApiClient.TicketSchreibenAsync(null, "Hallo", null, null, null));
        Assert.Null(await ApiClient.TicketsAsync(new DiscordAuth.Session()));
    }
}
