/*
 * Looks up one product's tax profile from two remote endpoints and merges the replies into a
 * single ProductCandidate. LookupProductAsync builds one query for the ICMS endpoint and one for
 * the PIS endpoint. It sends both at once through GetFirstAsync and keeps only the first record of
 * each reply. The ICMS record is the main source: without it the lookup yields null, and it feeds
 * both the product fields and the IBS/CBS mapping, while the PIS record only fills PIS/COFINS.
 * Fields are read through tolerant helpers that try lists of alternative key names and fall back
 * to empty text, zero or null instead of throwing.
 */
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Application.Products;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Infrastructure.MixFiscal;

/// <summary>
/// The only state is the two injected services, so concurrent lookups share only the HttpClient and
/// the description service.
/// </summary>
public sealed class MixFiscalConsultaClient : IMixFiscalConsultaClient
{
    private readonly HttpClient _httpClient;
    private readonly FiscalDescriptionService _descriptions;

    public MixFiscalConsultaClient(HttpClient httpClient, FiscalDescriptionService descriptions)
    {
        _httpClient = httpClient;
        _descriptions = descriptions;
    }

    /// <summary>
    /// Returns null when the ICMS endpoint yields no record, even if PIS data exists; a missing PIS
    /// record only leaves PisCofins at its defaults. HTTP failures and unparsable JSON surface as
    /// exceptions rather than null.
    /// </summary>
    public async Task<ProductCandidate?> LookupProductAsync(MixFiscalSettings settings, ProductLookupRequest request, CancellationToken cancellationToken)
    {
        // Checked before any request is built, so a blank token fails without network traffic.
        if (string.IsNullOrWhiteSpace(settings.Token))
        {
            throw new InvalidOperationException("Token MixFiscal nao configurado.");
        }

        // Trailing slashes are removed because GetFirstAsync inserts its own slash before the
        // path; a base ending in '/' would otherwise produce a double slash.
        var baseUrl = settings.BaseUrl.TrimEnd('/');
        // Both requests start here and run concurrently; neither is awaited until WhenAll below.
        var icmsTask = GetFirstAsync(baseUrl, settings.Token, "v1/consultas/produtos_mix/icms", BuildIcmsQuery(request), cancellationToken);
        var pisTask = GetFirstAsync(baseUrl, settings.Token, "v1/consultas/produtos_mix/pis", BuildPisQuery(request), cancellationToken);

        // Both calls finish or fail before any result is read; if either throws, the exception
        // propagates and no candidate is built.
        await Task.WhenAll(icmsTask, pisTask);

        var icms = await icmsTask;
        if (icms is null)
        {
            return null;
        }

        // Unwrapped once so every later reader works on the non-nullable element.
        var icmsElement = icms.Value;
        var pis = await pisTask;
        var icmsTax = MapIcms(icmsElement);
        var pisCofins = pis is null ? new PisCofinsTaxInfo() : MapPisCofins(pis.Value);
        // IBS/CBS data is read from the ICMS record, not the PIS one; the requested exit state is
        // passed in as the fallback origin state.
        var ibsCbs = MapIbsCbs(icmsElement, request.UfSaida);
        // cBenef is read once here because it feeds both the ICMS description and the candidate's
        // Cbenef field.
        var cbenef = ReadString(icmsElement, "cBenef", "cbenef");
        // Descriptions are attached after mapping through record 'with' copies, since each builder
        // needs the fully mapped tax info; the ICMS builder gets an empty string as its third
        // argument.
        icmsTax = icmsTax with { Description = _descriptions.BuildIcmsDescription(icmsTax, cbenef, string.Empty) };
        pisCofins = pisCofins with { Description = _descriptions.BuildPisCofinsDescription(pisCofins) };
        ibsCbs = ibsCbs with { Description = BuildIbsCbsDescription(ibsCbs) };

        // Barcode keeps an all-digit query exactly as typed, leading zeros included, although the
        // outgoing queries trimmed them; otherwise it comes from the first EAN-like key in the
        // record. Description, Setor and Categoria go through Clean, and Unit is always "UN".
        return new ProductCandidate
        {
            Query = request.Query,
            Barcode = request.Query.All(char.IsDigit) ? request.Query : ReadString(icmsElement, "prod_ean", "ean", "codigo_barras"),
            Description = Clean(ReadString(icmsElement, "descritivo_produto", "descricao", "produto")),
            Ncm = ReadString(icmsElement, "ncm"),
            NcmEx = ReadString(icmsElement, "ncm_ex"),
            Cest = ReadString(icmsElement, "cest"),
            Cbenef = cbenef,
            Setor = Clean(ReadString(icmsElement, "setor")),
            Categoria = Clean(ReadString(icmsElement, "categoria")),
            Unit = "UN",
            LegalBasis = ReadString(icmsElement, "fundamento_legal"),
            ImageUrl = ReadString(icmsElement, "url_imagem", "urlImagem", "imagem", "imageUrl"),
            Icms = icmsTax,
            PisCofins = pisCofins,
            IbsCbs = ibsCbs
        };
    }

    /// <summary>
    /// Sends one authenticated GET and reduces the reply to a single JSON value: the first element
    /// of a non-empty array, or the object itself. An empty body, an empty array or any other JSON
    /// kind gives null. A non-success status throws with the status code and at most 500 characters
    /// of the body; invalid JSON lets the serializer's exception through.
    /// </summary>
    private async Task<JsonElement?> GetFirstAsync(
        string baseUrl,
        string token,
        string path,
        IReadOnlyDictionary<string, string> query,
        CancellationToken cancellationToken)
    {
        // Keys and values are percent-escaped one by one and joined with '&' in enumeration order;
        // ean=7891 and version=v2 become "ean=7891&version=v2".
        var queryString = string.Join('&', query.Select(item => $"{Uri.EscapeDataString(item.Key)}={Uri.EscapeDataString(item.Value)}"));
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri($"{baseUrl}/{path}?{queryString}"));
        // TryAddWithoutValidation sends the token as-is, without header format checks.
        request.Headers.TryAddWithoutValidation("X-API-Key", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so the error message can quote it.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"MixFiscal recusou a consulta {path}: HTTP {(int)response.StatusCode}. Retorno: {Shorten(content, 500)}");
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var json = JsonSerializer.Deserialize<JsonElement>(content);
        if (json.ValueKind == JsonValueKind.Array && json.GetArrayLength() > 0)
        {
            // Clone gives an element that stays usable independently of the parsed document, so
            // the caller can keep it after this method returns.
            return json[0].Clone();
        }

        return json.ValueKind == JsonValueKind.Object ? json.Clone() : null;
    }

    /// <summary>
    /// Sends the exit state, the normalized exit type and a fixed version. An all-digit query goes
    /// out as ean with leading zeros stripped, so "0007891" becomes "7891"; anything else goes out
    /// as descricao. An empty query counts as all digits and sends an empty ean.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildIcmsQuery(ProductLookupRequest request)
    {
        var values = new Dictionary<string, string>
        {
            ["ufSaida"] = request.UfSaida,
            ["saida"] = NormalizeSaida(request.Saida),
            ["version"] = "v2"
        };
        if (request.Query.All(char.IsDigit))
        {
            values["ean"] = request.Query.TrimStart('0');
        }
        else
        {
            values["descricao"] = request.Query;
        }

        // The company CNPJ is added only when given, reduced to its digits, so dots, slash and
        // dash are dropped.
        if (!string.IsNullOrWhiteSpace(request.CnpjEmpresa))
        {
            values["cnpj_empresa"] = OnlyDigits(request.CnpjEmpresa);
        }

        return values;
    }

    /// <summary>
    /// Same ean/descricao rule as the ICMS query, but no state, exit type or CNPJ is sent.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildPisQuery(ProductLookupRequest request)
    {
        return new Dictionary<string, string>
        {
            [request.Query.All(char.IsDigit) ? "ean" : "descricao"] = request.Query.All(char.IsDigit) ? request.Query.TrimStart('0') : request.Query,
            ["version"] = "v2"
        };
    }

    /// <summary>
    /// Plain decimals become 0 when absent or unreadable. The deferred, single-phase and
    /// presumed-credit rates use nullable readers, so an absent value stays distinguishable from
    /// zero.
    /// </summary>
    private static IcmsTaxInfo MapIcms(JsonElement json)
    {
        return new IcmsTaxInfo
        {
            UfOrigem = ReadString(json, "uf_origem", "ufOrigem"),
            UfDestino = ReadString(json, "uf_destino", "ufDestino"),
            Cfop = ReadString(json, "cfop"),
            Tipo = ReadString(json, "tipo"),
            IdSubTipo = ReadNullableInt(json, "id_sub_tipo", "idSubTipo"),
            CstSaida = ReadString(json, "cst_icms"),
            Csosn = ReadString(json, "csosn"),
            AliquotaSaida = ReadDecimal(json, "aliq_icms"),
            ReducaoSaida = ReadDecimal(json, "red_base_icms"),
            AliquotaSt = ReadDecimal(json, "aliq_st"),
            ReducaoSt = ReadDecimal(json, "red_base_st"),
            Fecp = ReadDecimal(json, "fecp"),
            FecpSt = ReadDecimal(json, "fecp_st"),
            Modbc = ReadString(json, "modbc"),
            AliquotaIcmsDiferido = ReadNullableDecimal(json, "aliq_icms_diferido"),
            AliquotaIcmsMonofasico = ReadNullableDecimal(json, "aliq_icms_monofasico"),
            CcredPresumido = ReadString(json, "ccredpresumido"),
            PercentualCredPresumido = ReadNullableDecimal(json, "pcredpresumido"),
            CalcularIcmsDesonerado = ReadString(json, "calcular_icms_desonerado"),
            CstEntrada = ReadString(json, "cst_icms_entrada"),
            AliquotaEntrada = ReadDecimal(json, "aliq_icms_entrada"),
            ReducaoEntrada = ReadDecimal(json, "red_base_icms_entrada"),
            TipoMva = ReadString(json, "tipo_mva"),
            Mva = ReadDecimal(json, "mva"),
            MvaDataInicio = ReadString(json, "mva_data_ini"),
            MvaDataFim = ReadString(json, "mva_data_fim")
        };
    }

    /// <summary>
    /// Each field lists alternative keys tried in order, and the first key that is present wins.
    /// The three credit-type fields share a tail of generic names such as "tipo_credito", so a
    /// record carrying only a generic key gives the same value to all three.
    /// </summary>
    private static PisCofinsTaxInfo MapPisCofins(JsonElement json)
    {
        return new PisCofinsTaxInfo
        {
            CstEntradaPis = ReadString(json, "cst_entrada_pis", "cst_compra_j"),
            CstSaidaPis = ReadString(json, "cst_saida_pis", "cst_venda"),
            AliquotaEntradaPis = ReadDecimal(json, "aliq_entrada_pis", "aliq_cred_j_pis"),
            AliquotaSaidaPis = ReadDecimal(json, "aliq_saida_pis", "aliq_pis"),
            CstEntradaCofins = ReadString(json, "cst_entrada_cofins"),
            CstSaidaCofins = ReadString(json, "cst_saida_cofins"),
            AliquotaEntradaCofins = ReadDecimal(json, "aliq_entrada_cofins", "aliq_cred_j_cofins"),
            AliquotaSaidaCofins = ReadDecimal(json, "aliq_saida_cofins", "aliq_cofins"),
            NaturezaReceita = ReadString(json, "cod_natureza_receita", "nat_rec"),
            CstVendaSuframa = ReadString(json, "cst_venda_suframa"),
            NaturezaReceitaSuframa = ReadString(json, "nat_rec_suf"),
            CstDevolucaoFornecedor = ReadString(json, "cst_dev_fornecedor"),
            CstDevolucaoCliente = ReadString(json, "cst_dev_cliente"),
            NaturezaReceitaDevolucao = ReadString(json, "nat_rec_dev"),
            CstCompraPessoaFisica = ReadString(json, "cst_compra_f"),
            AliquotaCreditoPessoaFisicaPis = ReadNullableDecimal(json, "aliq_cred_f_pis"),
            AliquotaCreditoPessoaFisicaCofins = ReadNullableDecimal(json, "aliq_cred_f_cofins"),
            TipoCreditoPessoaJuridica = ReadString(
                json,
                "tp_cred_pj",
                "tipo_credito_pj",
                "tipo_credito_j",
                "tipo_credito_pessoa_juridica",
                "cod_tipo_credito_pj",
                "tipo_credito",
                "tipo_de_credito",
                "tipoCred",
                "tipo_cred",
                "tp_credito",
                "tp_cred",
                "cod_tipo_credito",
                "codigo_tipo_credito",
                "tipo_credito_entrada"),
            TipoCreditoPessoaFisica = ReadString(
                json,
                "tp_cred_pf",
                "tipo_credito_pf",
                "tipo_credito_f",
                "tipo_credito_pessoa_fisica",
                "cod_tipo_credito_pf",
                "tipo_credito",
                "tipo_de_credito",
                "tipoCred",
                "tipo_cred",
                "tp_credito",
                "tp_cred",
                "cod_tipo_credito",
                "codigo_tipo_credito",
                "tipo_credito_entrada"),
            TipoCreditoDevolucao = ReadString(
                json,
                "tp_cred_dev",
                "tipo_credito_dev",
                "tipo_credito_devolucao",
                "tipo_credito_devolucao_cliente",
                "cod_tipo_credito_dev",
                "tipo_credito",
                "tipo_de_credito",
                "tipoCred",
                "tipo_cred",
                "tp_credito",
                "tp_cred",
                "cod_tipo_credito",
                "codigo_tipo_credito",
                "tipo_credito_entrada")
        };
    }

    /// <summary>
    /// Dotted paths look inside a nested ibs_cbs or ibsCbs object first, then fall back to flat
    /// keys on the record. Flat fallbacks like "tipo" and "uf_origem" are also ICMS keys, so
    /// top-level ICMS values can fill IBS/CBS fields when no nested value exists.
    /// </summary>
    private static IbsCbsTaxInfo MapIbsCbs(JsonElement json, string ufSaida)
    {
        var cst = ReadDeepString(json,
            "ibs_cbs.cst",
            "ibs_cbs.cst_ibs_cbs",
            "ibsCbs.cst",
            "ibsCbs.cst_ibs_cbs",
            "cst_ibs_cbs",
            "cst_ibscbs",
            "cst_ibs",
            "cst_cbs",
            "cst_cbs_ibs",
            "cst_reforma",
            "cst_iva");
        var classTrib = ReadDeepString(json,
            "ibs_cbs.classtrib",
            "ibs_cbs.class_trib",
            "ibs_cbs.cclass_trib",
            "ibs_cbs.cclassTrib",
            "ibs_cbs.cclasstrib",
            "ibsCbs.classtrib",
            "ibsCbs.cclass_trib",
            "ibsCbs.cclassTrib",
            "classtrib",
            "class_trib",
            "cclass_trib",
            "cclassTrib",
            "cclasstrib",
            "codigo_classificacao_tributaria",
            "codigo_classificacao");
        // With neither a CST nor a classification, the record counts as having no IBS/CBS data. A
        // default info is returned, the origin-state fallback is skipped and the Nfe and Nfce
        // parts are not set here.
        if (string.IsNullOrWhiteSpace(cst) && string.IsNullOrWhiteSpace(classTrib))
        {
            return new IbsCbsTaxInfo();
        }

        var ufOrigem = ReadDeepString(json, "ibs_cbs.uf_origem", "ibsCbs.ufOrigem", "uf_origem", "ufOrigem");
        // A missing origin state falls back to the request's exit state, and that origin in turn
        // becomes the default NF-e destination below.
        if (string.IsNullOrWhiteSpace(ufOrigem))
        {
            ufOrigem = ufSaida;
        }

        var tax = new IbsCbsTaxInfo
        {
            UfOrigem = ufOrigem,
            CstIbsCbs = cst,
            Classtrib = classTrib,
            AliqIbsEstadual = ReadDeepNullableDecimal(
                json,
                "ibs_cbs.aliq_ibs_estadual",
                "ibs_cbs.aliquota_ibs_estadual",
                "ibs_cbs.aliquota_ibs",
                "ibsCbs.aliquota_ibs",
                "ibsCbs.aliquotaIbs",
                "aliq_ibs_estadual",
                "aliquota_ibs_estadual",
                "aliq_ibs_uf",
                "aliquota_ibs_uf",
                "aliquota_ibs",
                "aliq_ibs",
                "alq_ibs",
                "pibsuf"),
            ReducaoIbsEstadual = ReadDeepNullableDecimal(
                json,
                "ibs_cbs.reducao_ibs_estadual",
                "ibs_cbs.reducao_ibs_uf",
                "ibs_cbs.rbc_ibs",
                "ibs_cbs.predibsuf",
                "ibsCbs.rbc_ibs",
                "ibsCbs.predibsuf",
                "reducao_ibs_estadual",
                "red_ibs_estadual",
                "reducao_ibs_uf",
                "rbc_ibs",
                "predibsuf"),
            AliqIbsMunicipal = ReadDeepNullableDecimal(
                json,
                "ibs_cbs.aliq_ibs_municipal",
                "ibs_cbs.aliquota_ibs_municipal",
                "ibs_cbs.aliquota_ibs_mun",
                "ibs_cbs.pibsmun",
                "ibsCbs.pibsmun",
                "aliq_ibs_municipal",
                "aliquota_ibs_municipal",
                "aliq_ibs_mun",
                "aliquota_ibs_mun",
                "alq_ibs_mun",
                "pibsmun"),
            ReducaoIbsMunicipal = ReadDeepNullableDecimal(
                json,
                "ibs_cbs.reducao_ibs_municipal",
                "ibs_cbs.reducao_ibs_mun",
                "ibs_cbs.rbc_ibs_mun",
                "ibs_cbs.predibsmun",
                "ibsCbs.rbc_ibs_mun",
                "ibsCbs.predibsmun",
                "reducao_ibs_municipal",
                "red_ibs_municipal",
                "reducao_ibs_mun",
                "rbc_ibs_mun",
                "predibsmun"),
            AliqCbs = ReadDeepNullableDecimal(
                json,
                "ibs_cbs.aliq_cbs",
                "ibs_cbs.alq_cbs",
                "ibs_cbs.aliquota_cbs",
                "ibs_cbs.pcbs",
                "ibsCbs.pcbs",
                "aliq_cbs",
                "alq_cbs",
                "aliquota_cbs",
                "pcbs"),
            ReducaoCbs = ReadDeepNullableDecimal(
                json,
                "ibs_cbs.reducao_cbs",
                "ibs_cbs.rbc_cbs",
                "ibs_cbs.predcbs",
                "ibsCbs.rbc_cbs",
                "ibsCbs.predcbs",
                "reducao_cbs",
                "red_cbs",
                "rbc_cbs",
                "predcbs"),
            Cstreg = ReadDeepString(json, "ibs_cbs.cstreg", "ibs_cbs.cst_reg", "ibsCbs.cstreg", "cstreg", "cst_reg"),
            Cclasstribreg = ReadDeepString(json, "ibs_cbs.cclasstribreg", "ibs_cbs.cclass_trib_reg", "ibsCbs.cclasstribreg", "cclasstribreg", "cclass_trib_reg"),
            Paliqefetregibsuf = ReadDeepNullableDecimal(json, "ibs_cbs.paliqefetregibsuf", "ibs_cbs.paliq_efet_reg_ibs_uf", "ibsCbs.paliqefetregibsuf", "paliqefetregibsuf", "paliq_efet_reg_ibs_uf", "aliq_efetiva_ibs_uf"),
            Paliqefetregibsmun = ReadDeepNullableDecimal(json, "ibs_cbs.paliqefetregibsmun", "ibs_cbs.paliq_efet_reg_ibs_mun", "ibsCbs.paliqefetregibsmun", "paliqefetregibsmun", "paliq_efet_reg_ibs_mun", "aliq_efetiva_ibs_mun"),
            Paliqefetregcbs = ReadDeepNullableDecimal(json, "ibs_cbs.paliqefetregcbs", "ibs_cbs.paliq_efet_reg_cbs", "ibsCbs.paliqefetregcbs", "paliqefetregcbs", "paliq_efet_reg_cbs", "aliq_efetiva_cbs")
        };

        // Each NF-e and NFC-e field takes the first non-empty value found. Otherwise the
        // destination defaults to the origin state, Tipo to "V" and the document type to "CF"; the
        // Length pattern treats an empty string as missing.
        tax.Nfe = new IbsCbsNfeTaxInfo
        {
            UfDestino = ReadDeepString(json, "ibs_cbs.uf_destino", "ibsCbs.ufDestino", "uf_destino", "ufDestino") is { Length: > 0 } destino ? destino : ufOrigem,
            Tipo = ReadDeepString(json, "ibs_cbs.tipo", "ibsCbs.tipo", "tipo") is { Length: > 0 } tipo ? tipo : "V",
            IdSubTipo = ReadDeepNullableInt(json, "ibs_cbs.id_sub_tipo", "ibsCbs.idSubTipo", "id_sub_tipo", "idSubTipo")
        };
        tax.Nfce = new IbsCbsNfceTaxInfo
        {
            TipoDocumento = ReadDeepString(json, "ibs_cbs.tipo_documento", "ibsCbs.tipoDocumento", "tipo_documento", "modelo_documento") is { Length: > 0 } documento ? documento : "CF"
        };

        return tax;
    }

    /// <summary>
    /// Builds a label from the IBS/CBS codes and rates, joined with " - " and cut to 100
    /// characters. CST "0", class "1001" and CBS 0.9 give "IBS/CBS CST 000 - Class 001001 - CBS
    /// 0.9%"; zero or null rates are left out.
    /// </summary>
    private static string BuildIbsCbsDescription(IbsCbsTaxInfo tax)
    {
        if (string.IsNullOrWhiteSpace(tax.CstIbsCbs) && string.IsNullOrWhiteSpace(tax.Classtrib))
        {
            return string.Empty;
        }

        var parts = new List<string>();
        AddPart(parts, NormalizeTaxCode(tax.CstIbsCbs, 3), "IBS/CBS CST ");
        AddPart(parts, NormalizeClassTrib(tax.Classtrib), "Class ");
        AddPercentPart(parts, tax.AliqIbsEstadual, "IBS UF ");
        AddPercentPart(parts, tax.AliqIbsMunicipal, "IBS Mun ");
        AddPercentPart(parts, tax.AliqCbs, "CBS ");
        // The fixed label appears only when no part survived, such as a CST with no digits, no
        // classification and all rates null or zero.
        var description = parts.Count == 0 ? "IBS/CBS MonitorFiscal" : string.Join(" - ", parts);
        // A plain cut with no ellipsis, unlike Shorten.
        return description.Length <= 100 ? description : description[..100];
    }

    private static void AddPart(List<string> parts, string value, string prefix)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(prefix + value.Trim());
        }
    }

    private static void AddPercentPart(List<string> parts, decimal? value, string prefix)
    {
        if (value is null || value == 0)
        {
            return;
        }

        // Invariant culture and "0.####" keep a dot separator and at most four decimals with
        // trailing zeros dropped: 17.50 prints "17.5", 0.123456 prints "0.1235".
        parts.Add(prefix + value.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "%");
    }

    /// <summary>
    /// Keeps only digits and left-pads them to the given width, so "1" with size 3 becomes "001".
    /// Input without digits gives an empty string, and longer values are not cut.
    /// </summary>
    private static string NormalizeTaxCode(string value, int size)
    {
        var digits = OnlyDigits(value);
        return string.IsNullOrWhiteSpace(digits) ? string.Empty : digits.PadLeft(size, '0');
    }

    /// <summary>
    /// Numeric classifications are padded to six digits ("1001" → "001001"), and digits are pulled
    /// out of mixed text, so "A-12" becomes "000012". Text with no digits is kept, trimmed and
    /// upper-cased.
    /// </summary>
    private static string NormalizeClassTrib(string value)
    {
        var digits = OnlyDigits(value);
        return string.IsNullOrWhiteSpace(digits) ? value.Trim().ToUpperInvariant() : digits.PadLeft(6, '0');
    }

    /// <summary>
    /// Returns the first listed key that exists. If that value is null, an object or an array, the
    /// result is an empty string and later keys are not tried. Strings are trimmed, numbers keep
    /// their raw JSON text, and booleans become "true" or "false".
    /// </summary>
    private static string ReadString(JsonElement json, params string[] names)
    {
        foreach (var name in names)
        {
            if (!json.TryGetProperty(name, out var value))
            {
                continue;
            }

            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
                JsonValueKind.Number => value.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => string.Empty
            };
        }

        return string.Empty;
    }

    /// <summary>
    /// Commas become dots before invariant parsing, so "17,5" reads as 17.5. A missing key, empty
    /// text or a value with both separators such as "1.234,5" fails to parse and gives 0.
    /// </summary>
    private static decimal ReadDecimal(JsonElement json, params string[] names)
    {
        return decimal.TryParse(ReadString(json, names).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;
    }

    /// <summary>
    /// Same parsing as ReadDecimal, but unreadable input gives null instead of 0, so callers can
    /// tell an absent value from zero.
    /// </summary>
    private static decimal? ReadNullableDecimal(JsonElement json, params string[] names)
    {
        return decimal.TryParse(ReadString(json, names).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Same conversion rules as ReadString, applied to dotted paths; the first path that resolves
    /// wins even if its value is empty or null.
    /// </summary>
    private static string ReadDeepString(JsonElement json, params string[] paths)
    {
        foreach (var path in paths)
        {
            if (!TryGetDeepProperty(json, path, out var value))
            {
                continue;
            }

            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString()?.Trim() ?? string.Empty,
                JsonValueKind.Number => value.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => string.Empty
            };
        }

        return string.Empty;
    }

    private static decimal? ReadDeepNullableDecimal(JsonElement json, params string[] paths)
    {
        return decimal.TryParse(ReadDeepString(json, paths).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Non-digits are stripped before parsing, so "-3" reads as 3 and "1.5" as 15; digit strings
    /// too large for int give null.
    /// </summary>
    private static int? ReadDeepNullableInt(JsonElement json, params string[] paths)
    {
        return int.TryParse(OnlyDigits(ReadDeepString(json, paths)), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Walks the path one segment at a time from the root, and every step must land on an object.
    /// "ibs_cbs.cst" fails when ibs_cbs is absent or is, say, an array. A path without dots is a
    /// single property lookup.
    /// </summary>
    private static bool TryGetDeepProperty(JsonElement json, string path, out JsonElement value)
    {
        value = json;
        foreach (var part in path.Split('.'))
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(part, out value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same digit-stripping rule as ReadDeepNullableInt, over flat key names.
    /// </summary>
    private static int? ReadNullableInt(JsonElement json, params string[] names)
    {
        return int.TryParse(OnlyDigits(ReadString(json, names)), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
    /// </summary>
    private static string OnlyDigits(string value)
    {
        return new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Apostrophes become spaces before trimming, so "D'AGUA" becomes "D AGUA".
    /// </summary>
    private static string Clean(string value)
    {
        return value.Replace("'", " ").Trim();
    }

    /// <summary>
    /// A blank exit type defaults to "SNC"; any other value is trimmed and upper-cased before it is
    /// sent.
    /// </summary>
    private static string NormalizeSaida(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "SNC" : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Line breaks become spaces, and text over maxLength is cut with "..." appended, so the result
    /// can be three characters longer than maxLength.
    /// </summary>
    private static string Shorten(string value, int maxLength)
    {
        var normalized = value.ReplaceLineEndings(" ").Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength] + "...";
    }
}
