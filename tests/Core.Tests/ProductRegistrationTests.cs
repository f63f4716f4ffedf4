/*
 * Runs RegisterProductAsync end to end against the per-class database. It covers a new product
 * with its tax setups, prices, stock and photo, a photo that cannot be written, registering the
 * same product again, borrowing taxes by NCM, and refusals that must leave the database unchanged.
 * Candidate and Options build one fixed juice product and its options, and each test varies them
 * with "with". All tests in the class share one database, so each uses its own barcode, and tests
 * that change seed data restore it in a finally block.
 */
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Core.Tests;

public class ProductRegistrationTests(GestoresDatabase database) : IClassFixture<GestoresDatabase>
{
    /// <summary>
    /// Packs three row counts into one number: ICMS setups in the ten-thousands, fiscal figures in
    /// the hundreds and IBS/CBS setups in the units. For example, 3, 2 and 5 rows give 30205. Equal
    /// values before and after mean no setup was added, as long as the lower two counts stay below
    /// 100.
    /// </summary>
    private const string TaxSetupCount = "select (select count(*) from cal_icms) * 10000 + (select count(*) from fis_figura) * 100 + (select count(*) from cal_ibs_cbs)";
    /// <summary>
    /// Adds product, group and brand rows to the sum of all seg_tabela counters, so a new row in
    /// those tables or a counter advance raises it. It shows that a refused registration wrote
    /// nothing.
    /// </summary>
    private const string WrittenRowCount = "select (select count(*) from est_produto) + (select count(*) from est_grupo) + (select count(*) from est_marca) + (select sum(seq) from seg_tabela)";
    private readonly IGestoresProductRepository _repository = TestHost.Create(out _).CreateScope().ServiceProvider.GetRequiredService<IGestoresProductRepository>();

    /// <summary>
    /// The unit is lower case "cx", and the first test expects it stored as "CX".
    /// </summary>
    private static ProductCandidate Candidate(string barcode) => new()
    {
        Query = barcode,
        Barcode = barcode,
        Description = "SUCO DE UVA INTEGRAL VINHEDO 1L",
        Ncm = "20096100",
        Cest = "1701000",
        Setor = "SUCOS",
        Categoria = "INTEGRAIS",
        Unit = "cx",
        Price = 12.9m,
        Icms = new IcmsTaxInfo { CstSaida = "000", AliquotaSaida = 18, Tipo = "V" },
        PisCofins = new PisCofinsTaxInfo { CstSaidaPis = "01", CstEntradaPis = "50", AliquotaSaidaPis = 1.65m, AliquotaSaidaCofins = 7.6m },
        IbsCbs = new IbsCbsTaxInfo { CstIbsCbs = "000", Classtrib = "000001", AliqIbsEstadual = 0.1m, AliqCbs = 0.9m },
    };

    private static ProductRegistrationOptions Options(ProductCandidate product) => new()
    {
        Product = product,
        DefaultGroup = "GERAL",
        DefaultSubgroup = "GERAL",
        Brand = "VINHEDO",
        IcmsCfopRules = DefaultIcmsCfopRules.All,
        AuditGestoresUserId = 7,
    };

    /// <summary>
    /// Builds a solid 1200 by 400 PNG, a 3:1 ratio. The first test expects it stored as a 900 by
    /// 300 JPEG, scaled to width 900 with the ratio kept.
    /// </summary>
    private static string WidePng()
    {
        using var image = new Image<Rgba32>(1200, 400, new Rgba32(120, 30, 60));
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return Convert.ToBase64String(stream.ToArray());
    }

    private Task<ProductRegistrationResult> RegisterAsync(ProductRegistrationOptions options, GestoresSettings? settings = null)
        => _repository.RegisterProductAsync(settings ?? database.Settings, options, CancellationToken.None);

    [Fact]
    public async Task RegistersANewProductWithItsTaxesPriceStockAndPhoto()
    {
        // The est_produto counter is read before registering so the new product id can be
        // predicted.
        var counter = await database.ScalarAsync<int>("select seq from seg_tabela where tabela = 'est_produto'");

        var result = await RegisterAsync(Options(Candidate("7894900000017") with { UploadedImageBase64 = WidePng() }));

        Assert.True(result.Success, result.Message);
        Assert.Equal("Produto cadastrado no Gestores.", result.Message);
        // The id is expected to be "1" followed by the next counter value; for example, counter 41
        // becomes 42 and the id is 142.
        Assert.Equal(long.Parse($"1{counter + 1}"), result.ProductId);
        var id = new { Id = result.ProductId };
        Assert.Equal("SUCOS/INTEGRAIS/VINHEDO/CX", await database.ScalarAsync<string>("""
            select g.desc_grupo || '/' || s.desc_subgrupo || '/' || m.desc_marca || '/' || u.sigla_un
            from est_produto p join est_grupo g using (id_grupo) join est_subgrupo s using (id_subgrupo)
            join est_marca m using (id_marca) join cad_unidade u using (id_unidade)
            where p.id_produto = @Id
            """, id));
        // The ICMS setup is expected to get four CFOP rows from DefaultIcmsCfopRules, two for type
        // C and two for type V, each pair covering same-UF and other-UF, aggregated in type and UF
        // order.
        Assert.Equal("C|OT|SP|2102 C|SP|SP|1102 V|SP|OT|6102 V|SP|SP|5102", await database.ScalarAsync<string>("""
            select string_agg(tipo || '|' || uf_origem || '|' || uf_destino || '|' || cfop, ' ' order by tipo, uf_origem, uf_destino)
            from cal_icms_uf where id_calc_icms = (select id_calc_icms from est_produto where id_produto = @Id)
            """, id));
        Assert.Equal("T 000 5102", await database.ScalarAsync<string>(
            "select st || ' ' || cst || ' ' || cfop from calc_icms_ecf where id_calc_icms = (select id_calc_icms from est_produto where id_produto = @Id)", id));
        Assert.Equal("PIS/COFINS CST 01 - PIS 1.65% - COFINS 7.6% - Nat 000 - Ent 50", await database.ScalarAsync<string>(
            "select desc_figura from fis_figura where id_figura = (select id_figura from est_produto where id_produto = @Id)", id));
        // The IBS/CBS setup is expected to get 8 NF-e rows and 1 NFC-e row.
        Assert.Equal("8 NF-e, 1 NFC-e", await database.ScalarAsync<string>("""
            select (select count(*) from cal_ibs_cbs_nfe n where n.id_calc_ibs_cbs = p.id_calc_ibs_cbs) || ' NF-e, '
                || (select count(*) from cal_ibs_cbs_nfce n where n.id_calc_ibs_cbs = p.id_calc_ibs_cbs) || ' NFC-e'
            from est_produto p where p.id_produto = @Id
            """, id));
        // Settings name only branch 1, yet price and zero-stock rows are expected for branches 1
        // and 2. "distinct" covers a branch having more than one stock row.
        Assert.Equal("1,2", await database.ScalarAsync<string>("select string_agg(cod_filial::text, ',' order by cod_filial) from est_produto_preco where id_produto = @Id and preco_venda = 12.9", id));
        Assert.Equal("1,2", await database.ScalarAsync<string>("select string_agg(distinct cod_filial::text, ',') from est_estoque where id_produto = @Id and saldo_atual = 0", id));
        // AuditGestoresUserId 7 is expected to resolve to the user name that ends up in use_in.
        Assert.Equal("OPERADOR CORE", await database.ScalarAsync<string>("select use_in from est_produto where id_produto = @Id", id));

        var photo = await database.ScalarAsync<byte[]>("select foto from est_produto_foto where id_produto = @Id and padrao = 'S'", id);
        Assert.Equal("image/jpeg", Image.DetectFormat(photo).DefaultMimeType);
        using var stored = Image.Load(photo);
        Assert.Equal((900, 300), (stored.Width, stored.Height));
    }

    [Fact]
    public async Task APhotoThatCannotBeWrittenIsAWarningAndTheProductIsStillSaved()
    {
        // With the photo counter at 0, the photo write is expected to fail while the product is
        // still saved. The finally block sets the counter back to 1.
        await database.ExecuteAsync("update seg_tabela set seq = 0 where tabela = 'est_produto_foto'");
        try
        {
            var result = await RegisterAsync(Options(Candidate("7894900000086") with { UploadedImageBase64 = WidePng() }));

            Assert.True(result.Success, result.Message);
            Assert.StartsWith("A foto recebida não foi gravada no Gestores:", Assert.Single(result.Warnings));
            Assert.Equal("7894900000086", await database.ScalarAsync<string>("select cod_barra from est_produto where id_produto = @Id", new { Id = result.ProductId }));
            // The counter staying at 0 shows the failed photo write did not advance it.
            Assert.Equal(0, await database.ScalarAsync<int>("select seq from seg_tabela where tabela = 'est_produto_foto'"));
        }
        finally
        {
            await database.ExecuteAsync("update seg_tabela set seq = 1 where tabela = 'est_produto_foto'");
        }
    }

    [Fact]
    public async Task RegisteringAgainCorrectsTheProductAndTheSameTaxesReuseTheirSetups()
    {
        var first = await RegisterAsync(Options(Candidate("7894900000024")));
        var setups = await database.ScalarAsync<long>(TaxSetupCount);

        // The same barcode is expected to update the existing product under the same id. A second
        // barcode with identical taxes is expected to reuse the existing setups, so TaxSetupCount
        // does not change.
        var again = await RegisterAsync(Options(Candidate("7894900000024")));
        var second = await RegisterAsync(Options(Candidate("7894900000031") with { Description = "SUCO DE UVA TINTO VINHEDO 1L" }));

        Assert.True(first.Success && again.Success && second.Success, first.Message + again.Message + second.Message);
        Assert.Equal("Produto corrigido no Gestores.", again.Message);
        Assert.Equal(first.ProductId, again.ProductId);
        Assert.Equal(setups, await database.ScalarAsync<long>(TaxSetupCount));
        // One distinct triple across the two products means they share all three tax setups.
        Assert.Equal(1, await database.ScalarAsync<long>(
            "select count(distinct (id_calc_icms, id_figura, id_calc_ibs_cbs)) from est_produto where id_produto in (@First, @Second)",
            new { First = first.ProductId, Second = second.ProductId }));
    }

    [Fact]
    public async Task MissingTaxesAreBorrowedFromAProductWithTheSameNcmOrTheRegistrationFails()
    {
        // All tax details are empty, and the NCM is written with dots. The borrowed ICMS setup
        // expected below is id 11 from the seed.
        var untaxed = Candidate("7894900000048") with { Icms = new(), PisCofins = new(), IbsCbs = new(), Ncm = "2201.10.00" };

        var borrowed = await RegisterAsync(Options(untaxed));
        // Measured after the borrowing registration, so only the failing call is compared.
        var before = await database.ScalarAsync<long>(WrittenRowCount);
        var failed = await RegisterAsync(Options(untaxed with { Barcode = "7894900000055", Ncm = "99999999", Description = "PRODUTO SEM PARECIDO" }));

        Assert.True(borrowed.Success, borrowed.Message);
        Assert.StartsWith("Olha, eu não recebi o retorno completo da MixFiscal", Assert.Single(borrowed.Warnings));
        Assert.Equal(11, await database.ScalarAsync<long>("select id_calc_icms from est_produto where id_produto = @Id", new { Id = borrowed.ProductId }));
        Assert.False(failed.Success);
        Assert.StartsWith("Não foi possível cadastrar com segurança", failed.Message);
        // The failed call must leave the product, group and brand rows and every counter exactly
        // as before.
        Assert.Equal(before, await database.ScalarAsync<long>(WrittenRowCount));
    }

    [Fact]
    public async Task ABranchWithoutADefaultStockLocationWritesNothing()
    {
        var before = await database.ScalarAsync<long>(WrittenRowCount);
        // Branch 2 loses its default stock location, so registration for it must fail before
        // writing anything. The finally block restores location 21.
        await database.ExecuteAsync("update tab_configuracao set id_local = null where cod_filial = 2");
        try
        {
            var result = await RegisterAsync(Options(Candidate("7894900000062")), database.Settings with { Branch = 2 });

            Assert.False(result.Success);
            Assert.Equal("Necessario definir o local de estoque padrao no Gestores para a filial 2.", result.Message);
            Assert.Equal(before, await database.ScalarAsync<long>(WrittenRowCount));
        }
        finally
        {
            await database.ExecuteAsync("update tab_configuracao set id_local = 21 where cod_filial = 2");
        }
    }

    [Fact]
    public async Task AnEmailAuditUserWithoutAGestoresUserIsRefused()
    {
        // With no Gestores user id and only an e-mail as audit user, the call throws instead of
        // returning a failed result.
        var options = Options(Candidate("7894900000079")) with { AuditGestoresUserId = null, AuditUser = "operador@exemplo.com.br" };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RegisterAsync(options));

        Assert.StartsWith("Nao foi possivel resolver o usuario Gestores alterador", error.Message);
    }
}
