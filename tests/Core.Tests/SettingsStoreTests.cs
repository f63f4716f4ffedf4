/*
 * Checks the JSON settings store kept under the temporary CORE_DATA_DIR that TestHost creates. It
 * covers encrypted secrets on disk, blank passwords keeping the stored value, saving after the key
 * file is gone, plain secrets being encrypted on load, and merging a connection XML. Each test
 * instance gets its own empty data folder, so every test starts without a settings file.
 */
using System.Text.Json.Nodes;
using Core.Application.Abstractions;
using Core.Domain.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

public class SettingsStoreTests
{
    private readonly ICoreSettingsStore _store;
    private readonly string _dataDir;

    public SettingsStoreTests()
    {
        // The data folder path is kept so tests can read and change settings.json, core-secret.key
        // and the XML directly.
        _store = TestHost.Create(out _dataDir).GetRequiredService<ICoreSettingsStore>();
    }

    private string SettingsPath => Path.Combine(_dataDir, "settings.json");

    private static CoreSettings Sample(string password) => new()
    {
        MixFiscal = new MixFiscalSettings { BaseUrl = "http://127.0.0.1:1", Token = "token-secreto" },
        Gestores = new GestoresSettings { Username = "gestor", Password = password, Branch = 1 },
    };

    /// <summary>
    /// Renders a rule as text so rule lists compare by value.
    /// </summary>
    private static string Describe(IcmsCfopRule rule) => $"{rule.Tipo} {rule.CfopEstadual}/{rule.CfopInterestadual} {string.Join(',', rule.Csts)}";

    [Fact]
    public async Task SaveEncryptsSecretsOnDiskAndLoadGivesThemBackWithDefaultRules()
    {
        await _store.SaveAsync(Sample("senha-1"), CancellationToken.None);

        var json = File.ReadAllText(SettingsPath);
        var onDisk = JsonNode.Parse(json)!;
        // The token, the username and the password are each expected on disk with the "aesgcm:v1:"
        // prefix.
        foreach (var value in new[] { onDisk["mixFiscal"]!["token"], onDisk["gestores"]!["username"], onDisk["gestores"]!["password"] })
        {
            Assert.StartsWith("aesgcm:v1:", value!.GetValue<string>());
        }

        Assert.DoesNotContain("token-secreto", json);
        Assert.DoesNotContain("senha-1", json);

        var loaded = await _store.GetCoreAsync(CancellationToken.None);
        Assert.Equal("token-secreto", loaded.MixFiscal.Token);
        Assert.Equal("gestor", loaded.Gestores.Username);
        Assert.Equal("senha-1", loaded.Gestores.Password);
        Assert.Equal(DefaultIcmsCfopRules.All.Select(Describe), loaded.Tax.IcmsCfopRules.Select(Describe));
    }

    [Fact]
    public async Task SaveWithBlankPasswordKeepsTheStoredOne()
    {
        await _store.SaveAsync(Sample("senha-1"), CancellationToken.None);
        // The blank password keeps the stored "senha-1", while the non-blank token replaces the
        // old one.
        await _store.SaveAsync(Sample(string.Empty) with { MixFiscal = new MixFiscalSettings { Token = "novo" } }, CancellationToken.None);

        var loaded = await _store.GetCoreAsync(CancellationToken.None);
        Assert.Equal("senha-1", loaded.Gestores.Password);
        Assert.Equal("novo", loaded.MixFiscal.Token);
    }

    [Fact]
    public async Task SaveWithEverySecretGivenReplacesSecretsThatCanNoLongerBeOpened()
    {
        await _store.SaveAsync(Sample("senha-1"), CancellationToken.None);
        // Once the key file is deleted, the stored secrets can no longer be opened; a save that
        // supplies every secret must still succeed and overwrite them.
        File.Delete(Path.Combine(_dataDir, "core-secret.key"));

        await _store.SaveAsync(Sample("senha-2"), CancellationToken.None);

        Assert.Equal("senha-2", (await _store.GetCoreAsync(CancellationToken.None)).Gestores.Password);
    }

    [Fact]
    public async Task PlainSecretsWrittenByHandAreEncryptedWhenLoaded()
    {
        // Hand-written JSON with a plain token and no tax section. Loading is expected to rewrite
        // the file with the token encrypted and the default CFOP rules added.
        File.WriteAllText(SettingsPath, """{ "mixFiscal": { "baseUrl": "http://x", "token": "plano" } }""");

        var loaded = await _store.GetCoreAsync(CancellationToken.None);

        Assert.Equal("plano", loaded.MixFiscal.Token);
        var rewritten = JsonNode.Parse(File.ReadAllText(SettingsPath))!;
        Assert.StartsWith("aesgcm:v1:", rewritten["mixFiscal"]!["token"]!.GetValue<string>());
        Assert.Equal(DefaultIcmsCfopRules.All.Count, rewritten["tax"]!["icmsCfopRules"]!.AsArray().Count);
    }

    [Fact]
    public async Task GetMergesTheGestoresConnectionXml()
    {
        var xml = Path.Combine(_dataDir, "Conexao.xml");
        // The XML supplies host, port, database and user name, while the password still comes from
        // the saved settings.
        File.WriteAllText(xml, """<DATAPACKET><ROWDATA><ROW NOM_SVR="db.local" NUM_POR="5433" NOM_DB="gestores" NOM_USU="xmluser"/></ROWDATA></DATAPACKET>""");
        await _store.SaveAsync(Sample("senha-1") with { Gestores = Sample("senha-1").Gestores with { ConnectionXmlPath = xml } }, CancellationToken.None);

        var settings = await _store.GetAsync(CancellationToken.None);

        Assert.Equal(("db.local", 5433, "gestores"), (settings.Gestores.Host, settings.Gestores.Port, settings.Gestores.Database));
        Assert.Equal("xmluser", settings.Gestores.Username);
        Assert.Equal("senha-1", settings.Gestores.Password);
    }

    [Fact]
    public async Task GetRefusesAMissingOrInvalidConnectionXml()
    {
        var xml = Path.Combine(_dataDir, "Conexao.xml");
        await _store.SaveAsync(Sample("senha-1") with { Gestores = Sample("senha-1").Gestores with { ConnectionXmlPath = xml } }, CancellationToken.None);

        // A missing XML file throws FileNotFoundException. A non-numeric NUM_POR throws
        // InvalidOperationException naming that attribute.
        await Assert.ThrowsAsync<FileNotFoundException>(() => _store.GetAsync(CancellationToken.None));

        File.WriteAllText(xml, """<ROW NOM_SVR="db.local" NUM_POR="abc" NOM_DB="gestores"/>""");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _store.GetAsync(CancellationToken.None));
        Assert.Contains("NUM_POR", error.Message);
    }
}
