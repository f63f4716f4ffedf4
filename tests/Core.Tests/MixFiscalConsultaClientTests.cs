/*
 * Calls the MixFiscal lookup client over HTTP, against a server found through environment
 * variables, and checks how the answers map to ProductCandidate values, tax details and composed
 * descriptions. LookupAsync builds each request with a fixed UF and CNPJ and lets a test swap in
 * other settings. The last test passes a looked-up product to the Gestores repository, which is
 * why the class also uses the per-class database fixture.
 */
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;

namespace Core.Tests;

/// <summary>
/// Runs against the MixFiscal stand-in that stubs/start runs; MIXFISCAL_STUB_HOST,
/// MIXFISCAL_STUB_PORT and MIXFISCAL_STUB_TOKEN point at it.
/// </summary>
public class MixFiscalConsultaClientTests(GestoresDatabase database) : IClassFixture<GestoresDatabase>
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own provider and data
    /// folder.
    /// </summary>
    private readonly IServiceProvider _services = TestHost.Create(out _).CreateScope().ServiceProvider;

    private static readonly MixFiscalSettings Settings = new()
    {
        BaseUrl = $"http://{Environment.GetEnvironmentVariable("MIXFISCAL_STUB_HOST") ?? "127.0.0.1"}:{Environment.GetEnvironmentVariable("MIXFISCAL_STUB_PORT") ?? "5545"}/",
        Token = Environment.GetEnvironmentVariable("MIXFISCAL_STUB_TOKEN") ?? "mixfiscal-stub-token",
    };

    private Task<ProductCandidate?> LookupAsync(string query, MixFiscalSettings? settings = null)
        => _services.GetRequiredService<IMixFiscalConsultaClient>().LookupProductAsync(
            settings ?? Settings,
            new ProductLookupRequest { Query = query, UfSaida = "SP", CnpjEmpresa = "12.345.678/0001-90" },
            CancellationToken.None);

    [Fact]
    public async Task LookupByBarcodeMapsTheProductAndItsTaxes()
    {
        // The barcode has leading zeros, and the result is expected to keep them in Barcode
        // exactly as queried.
        var product = await LookupAsync("0007894321000023");

        Assert.NotNull(product);
        Assert.Equal(("0007894321000023", "BISCOITO D AGUA E SAL CROCANTE 200G", "19053100", "1705600", "SP000202"),
            (product.Barcode, product.Description, product.Ncm, product.Cest, product.Cbenef));
        Assert.Equal(("060", 0m), (product.Icms.CstSaida, product.Icms.AliquotaSaida));
        Assert.Equal(("04", "70", "101"), (product.PisCofins.CstSaidaPis, product.PisCofins.CstEntradaPis, product.PisCofins.NaturezaReceita));
        Assert.Equal(("SP", "200", "200003", 0.1m, 0.05m, 0.9m),
            (product.IbsCbs.UfOrigem, product.IbsCbs.CstIbsCbs, product.IbsCbs.Classtrib, product.IbsCbs.AliqIbsEstadual, product.IbsCbs.AliqIbsMunicipal, product.IbsCbs.AliqCbs));
        Assert.Equal(("SP", "V", "CF"), (product.IbsCbs.Nfe!.UfDestino, product.IbsCbs.Nfe.Tipo, product.IbsCbs.Nfce!.TipoDocumento));
        // Descriptions are built only from the parts present. Here the ICMS rate is 0, so only the
        // CST and CBenef appear, while the next test's 18% rate adds "ICMS 18% - FCP 2%".
        Assert.Equal("ICMS CST 060 - CBenef SP000202", product.Icms.Description);
        Assert.Equal("PIS/COFINS CST 04 - Nat 101", product.PisCofins.Description);
        Assert.Equal("IBS/CBS CST 200 - Class 200003 - IBS UF 0.1% - IBS Mun 0.05% - CBS 0.9%", product.IbsCbs.Description);
        Assert.EndsWith("/imagens/biscoito-agua-sal.png", product.ImageUrl);
    }

    [Fact]
    public async Task LookupByDescriptionFindsTheProductWithItsFlatFields()
    {
        // A text query with no barcode is expected to match by description.
        var product = await LookupAsync("agua de coco");

        Assert.NotNull(product);
        Assert.Equal(("7894321000016", "AGUA DE COCO NATURAL 1L"), (product.Barcode, product.Description));
        Assert.Equal("ICMS CST 000 - ICMS 18% - FCP 2% - CBenef SP000202", product.Icms.Description);
        Assert.Equal("PIS/COFINS CST 01 - PIS 1.65% - COFINS 7.6%", product.PisCofins.Description);
        Assert.Equal("IBS/CBS CST 000 - Class 000001 - IBS UF 0.1% - CBS 0.9%", product.IbsCbs.Description);
    }

    [Fact]
    public async Task MissingRecordsGiveNullOrAnEmptyPisCofins()
    {
        // An unknown barcode yields null, not an exception.
        Assert.Null(await LookupAsync("7890000000000"));

        var withoutPis = await LookupAsync("7894321000030");
        Assert.NotNull(withoutPis);
        Assert.Equal("ICMS CSOSN 102", withoutPis.Icms.Description);
        // A product with no PIS/COFINS record compares equal to a default PisCofinsTaxInfo; the
        // comparison is record equality by value.
        Assert.Equal(new PisCofinsTaxInfo(), withoutPis.PisCofins);
    }

    [Fact]
    public async Task ABlankOrWrongTokenIsRefused()
    {
        // Nothing listens on port 1, so the expected message shows that a blank token is refused
        // before any request is sent.
        var blank = await Assert.ThrowsAsync<InvalidOperationException>(() => LookupAsync("7894321000016", new MixFiscalSettings { BaseUrl = "http://127.0.0.1:1" }));
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => LookupAsync("7894321000016", Settings with { Token = "errado" }));

        Assert.Equal("Token MixFiscal nao configurado.", blank.Message);
        // A wrong token reaches the server, which answers 401; the client turns that into an
        // InvalidOperationException whose message includes the status.
        Assert.Contains("HTTP 401", wrong.Message);
    }

    [Fact]
    public async Task ALookedUpProductIsRegisteredWithItsDownloadedPhoto()
    {
        // The looked-up product carries an ImageUrl, and registration is expected to download that
        // image and store it.
        var product = await LookupAsync("7894321000023");
        var result = await _services.GetRequiredService<IGestoresProductRepository>().RegisterProductAsync(
            database.Settings,
            new ProductRegistrationOptions { Product = product!, DefaultGroup = "GERAL", DefaultSubgroup = "GERAL", IcmsCfopRules = DefaultIcmsCfopRules.All, AuditGestoresUserId = 7 },
            CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Contains("Foto recebida da integração gravada no Gestores.", result.Actions);
        var photo = await database.ScalarAsync<byte[]>("select foto from est_produto_foto where id_produto = @Id", new { Id = result.ProductId });
        using var stored = Image.Load(photo);
        // The downloaded image is expected to be stored as a 900 by 540 JPEG.
        Assert.Equal(("image/jpeg", 900, 540), (Image.DetectFormat(photo).DefaultMimeType, stored.Width, stored.Height));
    }
}
