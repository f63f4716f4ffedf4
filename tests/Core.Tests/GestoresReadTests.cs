/*
 * Checks the read side of the Gestores product repository against the per-class database:
 * connection and counter validation, branch and brand listing, and barcode lookup. Each test
 * passes the fixture's Settings to a repository resolved from a fresh TestHost scope, sometimes
 * copied with a different Branch or Port.
 */
using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

public class GestoresReadTests(GestoresDatabase database) : IClassFixture<GestoresDatabase>
{
    /// <summary>
    /// TestHost.Create also points CORE_DATA_DIR at a new temporary folder; the folder path is
    /// discarded here.
    /// </summary>
    private readonly IGestoresProductRepository _repository = TestHost.Create(out _).CreateScope().ServiceProvider.GetRequiredService<IGestoresProductRepository>();

    [Fact]
    public async Task ValidateReportsMissingCountersAndUnreachableServers()
    {
        var valid = await _repository.ValidateAsync(database.Settings, CancellationToken.None);
        Assert.True(valid.Valid);
        Assert.Empty(valid.MissingSequences);

        // Removing the est_estoque counter row makes validation list that table as missing. The
        // row is put back with seq 0 before the asserts, so later tests in the class still see it
        // even when an assert fails.
        await database.ExecuteAsync("delete from seg_tabela where tabela = 'est_estoque'");
        var missing = await _repository.ValidateAsync(database.Settings, CancellationToken.None);
        await database.ExecuteAsync("insert into seg_tabela (tabela, cod_filial, seq) values ('est_estoque', 1, 0)");
        Assert.False(missing.Valid);
        Assert.Equal(["est_estoque"], missing.MissingSequences);

        // Nothing listens on port 1, so the connection fails. The expected result then lists every
        // table in ProductRegistrationRequired as missing, with a non-empty message that is not
        // the success text.
        var unreachable = await _repository.ValidateAsync(database.Settings with { Port = 1 }, CancellationToken.None);
        Assert.False(unreachable.Valid);
        Assert.Equal(GestoresSequenceTables.ProductRegistrationRequired, unreachable.MissingSequences);
        Assert.NotEqual("Conexao Gestores validada.", unreachable.Message);
        Assert.NotEmpty(unreachable.Message);
    }

    [Fact]
    public async Task ListsActiveBranchesAndBrands()
    {
        var branches = await _repository.ListBranchesAsync(database.Settings, CancellationToken.None);
        var brands = await _repository.ListBrandsAsync(database.Settings, CancellationToken.None);

        // Branches are expected in code order, 1 then 2, and brands in alphabetical order by
        // description.
        Assert.Equal([1, 2], branches.Select(branch => branch.Code));
        Assert.Equal(("Mercado Exemplo", "12345678000190", "SP", "3"), (branches[0].Name, branches[0].Cnpj, branches[0].Uf, branches[0].TaxRegime));
        Assert.Equal(("Mercado Exemplo Filial Ltda", "Mercado Exemplo Filial Ltda"), (branches[1].Name, branches[1].LegalName));
        Assert.Equal(["AGUAS DO VALE", "SERRA AZUL"], brands.Select(brand => brand.Description));
    }

    [Fact]
    public async Task GetByBarcodeGivesTheRegisteredProductOrItsStatus()
    {
        // A whitespace-only barcode returns a not-found result with its own status message instead
        // of running a query.
        var blank = await _repository.GetByBarcodeAsync("  ", database.Settings, CancellationToken.None);
        var unknown = await _repository.GetByBarcodeAsync("7899999999999", database.Settings, CancellationToken.None);
        // The lookup runs with Branch set to 2, and the asserts expect the registered product with
        // id 11 and code 1.
        var product = await _repository.GetByBarcodeAsync("7891000000011", database.Settings with { Branch = 2 }, CancellationToken.None);

        Assert.Equal((false, "Codigo de barras vazio para consulta no Gestores."), (blank.Exists, blank.Status));
        Assert.Equal((false, "Produto ainda nao cadastrado no Gestores."), (unknown.Exists, unknown.Status));
        Assert.True(product.Exists);
        Assert.Equal((11L, 1), (product.ProductId!.Value, product.ProductCode!.Value));
        Assert.Equal(("AGUA MINERAL SERRA AZUL 500ML", "22011000", "BEBIDAS", "AGUAS", "UN", "SERRA AZUL"),
            (product.Description, product.Ncm, product.Setor, product.Categoria, product.Unit, product.Brand));
        Assert.StartsWith("ICMS CST 060", product.IcmsDescription);
        Assert.StartsWith("PIS/COFINS CST 04", product.PisCofinsDescription);
        Assert.StartsWith("IBS/CBS CST 000", product.IbsCbsDescription);
        // The tax dictionaries are keyed by column name, with case kept as stored: CENARIO_MIX is
        // upper case, while cst_venda and id_calc_ibs_cbs are lower case.
        Assert.Equal("CORE", product.Icms["CENARIO_MIX"]);
        Assert.Equal("04", product.PisCofins["cst_venda"]);
        Assert.Equal("11", product.IbsCbs["id_calc_ibs_cbs"]);
        Assert.False(product.IcmsExcluded || product.PisCofinsExcluded || product.IbsCbsExcluded);
        // The stored photo is expected back Base64-encoded, byte for byte as seeded.
        Assert.Equal(Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9]), product.ImageBase64);
    }
}
