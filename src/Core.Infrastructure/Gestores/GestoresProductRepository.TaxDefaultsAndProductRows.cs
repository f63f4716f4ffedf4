/*
 * Fills tax-rule dictionaries with defaults, builds short labels for them, and writes a product
 * plus its per-branch price and stock rows inside a caller-supplied transaction. IBS/CBS and
 * PIS/COFINS dictionaries are completed in place by the Complete* methods before the
 * Build*Description methods turn them into text that is cut to 80 or 100 characters by Shorten.
 * InsertOrUpdateProductAsync either patches an existing row or inserts a new one and returns its
 * id and whether it already existed. EnsureProductPriceAsync and EnsureProductStockAsync then add
 * only the price and stock rows that are missing for each active branch, so running them twice
 * adds nothing new.
 */
using System.Data;
using System.Globalization;
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

public sealed partial class GestoresProductRepository : IGestoresProductRepository
{
    /// <summary>
    /// Builds a lookup key from origin state, document type, 3-digit CST and class code, joined by
    /// "|". A value that is missing or normalizes to null becomes an empty segment, so the key
    /// always has four segments. For example, with no document type the key reads
    /// "ORIGIN||CST|CLASS".
    /// </summary>
    private static string IbsCbsNfceDetailKey(Dictionary<string, object?> values)
    {
        return string.Join("|",
            NormalizeUpper(values.GetValueOrDefault("uf_origem")?.ToString()) ?? string.Empty,
            NormalizeUpper(values.GetValueOrDefault("tipo_documento")?.ToString()) ?? string.Empty,
            NormalizeTaxCode(values.GetValueOrDefault("cst_ibs_cbs")?.ToString(), 3) ?? string.Empty,
            NormalizeClassTrib(values.GetValueOrDefault("classtrib")?.ToString()) ?? string.Empty);
    }

    /// <summary>
    /// Rewrites the dictionary in place, so callers see normalized values afterwards. The origin
    /// state is normalized first because the destination state falls back to that
    /// already-normalized origin when it has none of its own.
    /// </summary>
    private static void CompleteIbsCbsDefaults(Dictionary<string, object?> values)
    {
        values["uf_origem"] = NormalizeUpper(values.GetValueOrDefault("uf_origem")?.ToString());
        values["uf_destino"] = NormalizeUpper(values.GetValueOrDefault("uf_destino")?.ToString()) ?? values.GetValueOrDefault("uf_origem");
        // When no operation type can be normalized, "V" is used.
        values["tipo"] = NormalizeIcmsOperationType(values.GetValueOrDefault("tipo")?.ToString()) ?? "V";
        // With no usable CST and no fallback, TaxCodeOrDefault yields "000".
        values["cst_ibs_cbs"] = TaxCodeOrDefault(values.GetValueOrDefault("cst_ibs_cbs"), 3);
        // Unlike the other fields, classtrib may remain null here.
        values["classtrib"] = NormalizeClassTrib(values.GetValueOrDefault("classtrib")?.ToString());
        values["aliq_ibs_estadual"] = DecimalOrZero(values.GetValueOrDefault("aliq_ibs_estadual"));
        values["reducao_ibs_estadual"] = DecimalOrZero(values.GetValueOrDefault("reducao_ibs_estadual"));
        values["aliq_ibs_municipal"] = DecimalOrZero(values.GetValueOrDefault("aliq_ibs_municipal"));
        values["reducao_ibs_municipal"] = DecimalOrZero(values.GetValueOrDefault("reducao_ibs_municipal"));
    }

    /// <summary>
    /// Sales CST is settled first and entry CST falls back to it. The other CSTs then fall back to
    /// one of these two, and the credit type is derived from the final entry CST. For example, if
    /// only cst_venda is given, every CST field ends up with that sales code.
    /// </summary>
    private static void CompletePisCofinsDefaults(Dictionary<string, object?> values)
    {
        var salesCst = TaxCodeOrDefault(values.GetValueOrDefault("cst_venda"), 2);
        var entryCst = TaxCodeOrDefault(values.GetValueOrDefault("cst_compra_j"), 2, salesCst);
        var natRec = TextCodeOrDefault(values.GetValueOrDefault("nat_rec"), 3);
        // This can be null, for example when the entry CST is "01". In that case the tp_cred_*
        // fields stay null unless they were supplied.
        var creditType = CreditTypeFromPisCofinsEntryCst(entryCst);

        values["cst_venda"] = salesCst;
        values["cst_venda_suframa"] = TaxCodeOrDefault(values.GetValueOrDefault("cst_venda_suframa"), 2, salesCst);
        values["cst_dev_fornecedor"] = TaxCodeOrDefault(values.GetValueOrDefault("cst_dev_fornecedor"), 2, salesCst);
        values["cst_compra_j"] = entryCst;
        values["cst_dev_cliente"] = TaxCodeOrDefault(values.GetValueOrDefault("cst_dev_cliente"), 2, entryCst);
        values["cst_compra_f"] = TaxCodeOrDefault(values.GetValueOrDefault("cst_compra_f"), 2, entryCst);
        values["nat_rec"] = natRec;
        values["nat_rec_suf"] = TextCodeOrDefault(values.GetValueOrDefault("nat_rec_suf"), 3, natRec);
        values["nat_rec_dev"] = TextCodeOrDefault(values.GetValueOrDefault("nat_rec_dev"), 3, natRec);
        values["aliq_pis"] = DecimalOrZero(values.GetValueOrDefault("aliq_pis"));
        values["aliq_cofins"] = DecimalOrZero(values.GetValueOrDefault("aliq_cofins"));
        values["aliq_cred_j_pis"] = DecimalOrZero(values.GetValueOrDefault("aliq_cred_j_pis"));
        values["aliq_cred_j_cofins"] = DecimalOrZero(values.GetValueOrDefault("aliq_cred_j_cofins"));
        values["aliq_cred_f_pis"] = DecimalOrZero(values.GetValueOrDefault("aliq_cred_f_pis"));
        values["aliq_cred_f_cofins"] = DecimalOrZero(values.GetValueOrDefault("aliq_cred_f_cofins"));
        // OptionalTextCode returns null rather than zeros for an empty input, which is what lets
        // the derived credit type take over here.
        values["tp_cred_pj"] = OptionalTextCode(values.GetValueOrDefault("tp_cred_pj"), 3) ?? creditType;
        values["tp_cred_pf"] = OptionalTextCode(values.GetValueOrDefault("tp_cred_pf"), 3) ?? creditType;
        values["tp_cred_dev"] = OptionalTextCode(values.GetValueOrDefault("tp_cred_dev"), 3) ?? creditType;
    }

    /// <summary>
    /// A CST takes priority over a CSOSN. When both are present, only the CST is described.
    /// </summary>
    private static string BuildIcmsDescription(Dictionary<string, object?> values)
    {
        var parts = new List<string>();
        var cst = NormalizeTaxCode(values.GetValueOrDefault("cst")?.ToString(), 3);
        var csosn = NormalizeTaxCode(values.GetValueOrDefault("csosn")?.ToString(), 3);

        if (!string.IsNullOrWhiteSpace(cst))
        {
            parts.Add("ICMS CST " + cst);
            parts.Add(IcmsTaxText(cst));
        }
        else if (!string.IsNullOrWhiteSpace(csosn))
        {
            parts.Add("ICMS CSOSN " + csosn);
            parts.Add(IcmsTaxText(csosn));
        }
        else
        {
            parts.Add("ICMS");
            parts.Add("TRIBUTACAO NAO IDENTIFICADA");
        }

        var pfcp = DecimalOrZero(values.GetValueOrDefault("pfcp"));
        // A zero FCP rate is still stated as "SEM FCP" rather than being left out. A rate of 2.5
        // renders as "FCP 2.5%".
        parts.Add(pfcp == 0 ? "SEM FCP" : "FCP " + pfcp.ToString("0.####", CultureInfo.InvariantCulture) + "%");

        var benefit = NormalizeUpper(values.GetValueOrDefault("cbenef")?.ToString());
        parts.Add(string.IsNullOrWhiteSpace(benefit) ? "SEM BENEFICIO" : "CBenef " + benefit);

        // The ICMS label always has at least four parts, and Shorten caps it at 100 characters.
        return Shorten(parts.Count == 0 ? "ICMS MonitorFiscal" : string.Join(" - ", parts), 100);
    }

    /// <summary>
    /// Maps a 3-digit ICMS CST or CSOSN to a fixed label. "202" and "203" share a label, and any
    /// code not listed gets the generic "TRIBUTACAO ICMS".
    /// </summary>
    private static string IcmsTaxText(string taxCode)
    {
        return taxCode switch
        {
            "000" => "TRIBUTADO INTEGRALMENTE",
            "010" => "TRIBUTADO COM ST",
            "020" => "REDUCAO DE BASE",
            "030" => "ISENTA OU NAO TRIBUTADA COM ST",
            "040" => "ISENTO",
            "041" => "NAO TRIBUTADO",
            "050" => "SUSPENSAO",
            "051" => "DIFERIMENTO",
            "060" => "ICMS ST RETIDO",
            "070" => "REDUCAO DE BASE COM ST",
            "090" => "OUTRAS",
            "101" => "SIMPLES COM CREDITO",
            "102" => "SIMPLES SEM CREDITO",
            "103" => "SIMPLES ISENCAO FAIXA RECEITA",
            "201" => "SIMPLES COM CREDITO E ST",
            "202" or "203" => "SIMPLES SEM CREDITO COM ST",
            "300" => "IMUNE",
            "400" => "NAO TRIBUTADA PELO SIMPLES",
            "500" => "ICMS ST RETIDO",
            "900" => "OUTRAS",
            _ => "TRIBUTACAO ICMS"
        };
    }

    /// <summary>
    /// Parts appear in a fixed order and empty ones are skipped. For example, CST "01", PIS 1.65,
    /// COFINS 7.6, nature "000" and entry CST "50" give "PIS/COFINS CST 01 - PIS 1.65% - COFINS
    /// 7.6% - Nat 000 - Ent 50". The result is cut to 80 characters.
    /// </summary>
    private static string BuildPisCofinsDescription(Dictionary<string, object?> values)
    {
        var parts = new List<string>();
        AddPart(parts, values.GetValueOrDefault("cst_venda"), "PIS/COFINS CST ");
        AddPercentPart(parts, values.GetValueOrDefault("aliq_pis"), "PIS ");
        AddPercentPart(parts, values.GetValueOrDefault("aliq_cofins"), "COFINS ");
        AddPart(parts, values.GetValueOrDefault("nat_rec"), "Nat ");
        AddPart(parts, values.GetValueOrDefault("cst_compra_j"), "Ent ");
        return Shorten(parts.Count == 0 ? "PIS/COFINS MonitorFiscal" : string.Join(" - ", parts), 80);
    }

    /// <summary>
    /// Rates that come out as zero are left out. aliq_cbs is not filled in by
    /// CompleteIbsCbsDefaults, so the CBS part appears only when the caller supplied a nonzero
    /// value.
    /// </summary>
    private static string BuildIbsCbsDescription(Dictionary<string, object?> values)
    {
        var parts = new List<string>();
        AddPart(parts, values.GetValueOrDefault("cst_ibs_cbs"), "IBS/CBS CST ");
        AddPart(parts, values.GetValueOrDefault("classtrib"), "Class ");
        AddPercentPart(parts, values.GetValueOrDefault("aliq_ibs_estadual"), "IBS UF ");
        AddPercentPart(parts, values.GetValueOrDefault("aliq_ibs_municipal"), "IBS Mun ");
        AddPercentPart(parts, values.GetValueOrDefault("aliq_cbs"), "CBS ");
        return Shorten(parts.Count == 0 ? "IBS/CBS MonitorFiscal" : string.Join(" - ", parts), 100);
    }

    private static void AddPart(List<string> parts, object? value, string prefix)
    {
        // Only string values are used. A code stored as a number or other type is skipped, not
        // converted.
        if (value is string text && !string.IsNullOrWhiteSpace(text))
        {
            parts.Add(prefix + text);
        }
    }

    private static void AddPercentPart(List<string> parts, object? value, string prefix)
    {
        var number = DecimalOrZero(value);
        if (number == 0)
        {
            return;
        }

        // The "0.####" invariant format drops trailing zeros and keeps at most four decimals, so
        // 12.5000 becomes "12.5%" with a dot regardless of the current culture.
        parts.Add(prefix + number.ToString("0.####", CultureInfo.InvariantCulture) + "%");
    }

    /// <summary>
    /// Tries the value, then the fallback, each normalized to the given length. If both fail, it
    /// returns that many zeros, e.g. "00" for length 2.
    /// </summary>
    private static string TaxCodeOrDefault(object? value, int length, string? fallback = null)
        => NormalizeTaxCode(value?.ToString(), length) ?? NormalizeTaxCode(fallback, length) ?? new string('0', length);

    /// <summary>
    /// Uses the normalized value, else the normalized fallback, else all zeros. Short text is
    /// left-padded with zeros and long text is truncated. With length 3, "7" gives "007" and
    /// "12345" gives "123".
    /// </summary>
    private static string TextCodeOrDefault(object? value, int length, string? fallback = null)
    {
        var text = NormalizeUpper(value?.ToString());
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text.Length <= length ? text.PadLeft(length, '0') : text[..length];
        }

        text = NormalizeUpper(fallback);
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text.Length <= length ? text.PadLeft(length, '0') : text[..length];
        }

        return new string('0', length);
    }

    /// <summary>
    /// Same padding and truncation as TextCodeOrDefault, but empty input yields null so the caller
    /// can choose its own default.
    /// </summary>
    private static string? OptionalTextCode(object? value, int length)
    {
        var text = NormalizeUpper(value?.ToString());
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return text.Length <= length ? text.PadLeft(length, '0') : text[..length];
    }

    /// <summary>
    /// Non-digits are stripped before parsing. Empty input or a digit string too large for int
    /// fails TryParse and returns null.
    /// </summary>
    private static string? CreditTypeFromPisCofinsEntryCst(string? cst)
    {
        if (!int.TryParse(NormalizeDigits(cst), out var value))
        {
            return null;
        }

        // 51 and 52 are matched before the 50–56 range, so they get their own codes. 50 and 53
        // through 56 give "101", 60 through 66 give "106", and everything else gives null.
        return value switch
        {
            51 => "201",
            52 => "301",
            >= 50 and <= 56 => "101",
            >= 60 and <= 66 => "106",
            _ => null
        };
    }

    /// <summary>
    /// Returns an empty string for null or blank input, so callers never get null from here.
    /// </summary>
    private static string NormalizeDigits(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Maps an ICMS code to a one-letter code. Codes not listed, including unknown ones, give "T".
    /// </summary>
    private static string ResolveEcfSt(string taxCode)
    {
        return taxCode switch
        {
            "060" or "500" => "F",
            "040" or "300" or "400" => "I",
            "041" => "N",
            _ => "T"
        };
    }

    /// <summary>
    /// When currentProductId is set, only tax, unit, location, NCM and CEST columns are updated,
    /// plus status, group and brand when the options ask. Description and price are left as they
    /// are. Otherwise a new row is inserted. The boolean in the result tells the caller which path
    /// was taken.
    /// </summary>
    private static async Task<ProductPersistenceResult> InsertOrUpdateProductAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        ProductRegistrationOptions options,
        long? currentProductId,
        long? groupId,
        long? subgroupId,
        long? brandId,
        long? unitId,
        long? stockLocationId,
        long? icmsId,
        long? figureId,
        long? ibsCbsId,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        var product = options.Product;
        var barcode = ResolveBarcode(product.Barcode, product.Query);
        // An empty NCM is stored as "000000" and an empty unit as "UN". These defaults apply on
        // both the update and the insert path.
        var ncm = string.IsNullOrWhiteSpace(product.Ncm) ? "000000" : product.Ncm;
        var unit = string.IsNullOrWhiteSpace(product.Unit) ? "UN" : product.Unit.Trim().ToUpperInvariant();

        if (currentProductId is not null)
        {
            var values = new Dictionary<string, object?>
            {
                ["id_unidade"] = unitId,
                ["id_local"] = stockLocationId,
                ["id_calc_icms"] = icmsId,
                ["id_figura"] = figureId,
                ["id_calc_ibs_cbs"] = ibsCbsId,
                ["ncm"] = ncm,
                ["cest"] = product.Cest,
                ["unidade"] = unit
            };

            if (options.ActivateProduct)
            {
                values["inativo"] = "N";
            }

            if (options.UpdateGroupSubgroup)
            {
                values["id_grupo"] = groupId;
                values["id_subgrupo"] = subgroupId;
            }

            if (options.UpdateBrand)
            {
                values["id_marca"] = brandId;
            }

            // Columns absent from the dictionary, such as id_grupo when UpdateGroupSubgroup is
            // false, are not touched by this update.
            await UpdateDynamicAsync(connection, transaction, schemas, "est_produto", "id_produto", currentProductId.Value, values, cancellationToken);
            actions.Add(options.ActivateProduct
                ? "Produto existente ativado e corrigido sem alterar descrição."
                : "Produto existente corrigido sem alterar descrição.");
            return new ProductPersistenceResult(currentProductId.Value, true);
        }

        // The sequence comes from the registration branch, not from settings.Branch. It is used
        // both inside the composed id and as cod_produto, so the two stay consistent.
        var sequence = await NextSequenceAsync(connection, transaction, "est_produto", settings.CadastroBranch, cancellationToken);
        var productId = ComposeId(settings.CadastroBranch, sequence);

        await InsertDynamicAsync(connection, transaction, schemas, "est_produto", new Dictionary<string, object?>
        {
            ["id_produto"] = productId,
            ["id_grupo"] = groupId,
            ["id_subgrupo"] = subgroupId,
            ["id_local"] = stockLocationId,
            ["cod_filial"] = settings.Branch,
            ["id_tipo_produto"] = 11,
            ["usa_rentabilidade"] = "N",
            ["usa_grade"] = "N",
            ["data_cadastro"] = DateTime.Today,
            ["id_marca"] = brandId,
            ["inativo"] = "N",
            ["id_unidade"] = unitId,
            ["id_figura"] = figureId,
            ["markup"] = 0,
            ["fracao_qtde"] = 1,
            ["fracao_tipo"] = "M",
            ["cod_posse"] = 1,
            ["exp_balanca"] = "N",
            ["id_calc_icms"] = icmsId,
            ["id_calc_ibs_cbs"] = ibsCbsId,
            ["origem"] = 0,
            ["cod_produto"] = sequence,
            ["cod_barra"] = barcode,
            ["desc_produto"] = product.Description,
            ["desc_pdv"] = Abbreviate(product.Description, 25),
            ["ncm"] = ncm,
            ["cest"] = product.Cest,
            ["unidade"] = unit,
            ["preco_venda"] = product.Price,
            ["preco_custo"] = 0,
            ["preco_custo_medio"] = 0,
            ["preco_datasus"] = 0,
            ["comissao"] = 0,
            ["qtde_embalagem"] = 0,
            ["desconto"] = 0,
            ["peso_bruto"] = 0,
            ["peso_liquido"] = 0,
            ["est_minimo"] = 0,
            ["ponto_reposicao"] = 0,
            ["preco_compra"] = 0,
            ["preco_compra_anterior"] = 0,
            ["preco_custo_anterior"] = 0,
            ["preco_venda_anterior"] = 0,
            ["preco_custo_medio_anterior"] = 0,
            ["dias_validade"] = 0,
            ["custo_contabil"] = 0,
            ["estoque_maximo"] = 0,
            ["iat"] = "T",
            ["ippt"] = "T",
            ["usa_serial"] = "N",
            ["controla_lote"] = "N"
        }, cancellationToken);

        actions.Add($"Produto incluido: {product.Description}");
        return new ProductPersistenceResult(productId, false);
    }

    /// <summary>
    /// Does nothing when the price table is absent from the loaded schemas. Otherwise it inserts
    /// one price row per active branch that has none for this product, so rows that already exist
    /// keep their values.
    /// </summary>
    private static async Task EnsureProductPriceAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        ProductRegistrationOptions options,
        long productId,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        if (!schemas.ContainsKey("est_produto_preco"))
        {
            return;
        }

        var branches = await ActiveBranchesAsync(connection, transaction, cancellationToken);
        var inserted = 0;
        foreach (var branch in branches)
        {
            var exists = await connection.ExecuteScalarAsync<long?>(new CommandDefinition("""
select id_pr_preco
from est_produto_preco
where id_produto = @ProductId
  and cod_filial = @Branch
limit 1
""", new { ProductId = productId, Branch = branch }, transaction, cancellationToken: cancellationToken));

            if (exists is not null)
            {
                continue;
            }

            // Each inserted row draws its own sequence, which again becomes both the composed id
            // and the cod_pr_preco code.
            var sequence = await NextSequenceAsync(connection, transaction, "est_produto_preco", settings.CadastroBranch, cancellationToken);
            await InsertDynamicAsync(connection, transaction, schemas, "est_produto_preco", new Dictionary<string, object?>
            {
                ["id_pr_preco"] = ComposeId(settings.CadastroBranch, sequence),
                ["cod_pr_preco"] = sequence,
                ["id_produto"] = productId,
                ["cod_filial"] = branch,
                ["preco_custo"] = 0,
                ["preco_custo_anterior"] = 0,
                ["preco_venda"] = options.Product.Price,
                ["preco_venda_anterior"] = 0,
                ["preco_custo_medio"] = 0,
                ["preco_custo_medio_anterior"] = 0,
                ["preco_datasus"] = 0,
                ["preco_compra"] = 0,
                ["preco_compra_anterior"] = 0,
                ["markup"] = 0,
                ["markup_anterior"] = 0,
                ["custo_contabil"] = 0,
                ["custo_contabil_anterior"] = 0,
                ["cmv"] = 0,
                ["cmv_anterior"] = 0,
                ["margem_contribuicao"] = 0,
                ["margem_contribuicao_anterior"] = 0,
                ["comissao"] = 0,
                ["preco_diferenciado"] = "N",
                ["destaque"] = "N"
            }, cancellationToken);
            inserted++;
        }

        // The action message is added only when something was actually inserted, so a rerun
        // reports nothing.
        if (inserted > 0)
        {
            actions.Add($"Preco inicial criado em {inserted} filial(is).");
        }
    }

    /// <summary>
    /// Works like EnsureProductPriceAsync but one level deeper. Each active branch has its own
    /// stock locations, and a row is checked and created for every branch and location pair.
    /// </summary>
    private static async Task EnsureProductStockAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        ProductRegistrationOptions options,
        long productId,
        bool isNewProduct,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        if (!schemas.ContainsKey("est_estoque"))
        {
            return;
        }

        var branches = await ActiveBranchesAsync(connection, transaction, cancellationToken);
        var inserted = 0;
        foreach (var branch in branches)
        {
            var locations = await LoadStockLocationIdsAsync(connection, transaction, settings, branch, cancellationToken);

            foreach (var stockLocationId in locations)
            {
                var exists = await connection.ExecuteScalarAsync<long?>(new CommandDefinition("""
select id_estoque
from est_estoque
where id_produto = @ProductId
  and id_local = @StockLocationId
  and cod_filial = @Branch
limit 1
""", new { ProductId = productId, StockLocationId = stockLocationId, Branch = branch }, transaction, cancellationToken: cancellationToken));

                if (exists is not null)
                {
                    continue;
                }

                var sequence = await NextSequenceAsync(connection, transaction, "est_estoque", settings.CadastroBranch, cancellationToken);
                // New stock rows start with a zero balance. Existing rows are skipped above, so
                // their balances are never reset.
                await InsertDynamicAsync(connection, transaction, schemas, "est_estoque", new Dictionary<string, object?>
                {
                    ["id_estoque"] = ComposeId(settings.CadastroBranch, sequence),
                    ["cod_filial"] = branch,
                    ["id_produto"] = productId,
                    ["id_local"] = stockLocationId,
                    ["cod_estoque"] = sequence,
                    ["saldo_atual"] = 0
                }, cancellationToken);
                inserted++;
            }
        }

        // The count covers all branch and location pairs, not branches.
        if (inserted > 0)
        {
            actions.Add($"Estoque criado com saldo zero em {inserted} deposito(s).");
        }
    }
}
