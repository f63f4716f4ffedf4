/*
 * Turns a product's ICMS, PIS/COFINS and IBS/CBS tax inputs into dictionaries keyed by column-like
 * names, and builds the string keys used to deduplicate detail rows. NormalizeIcms produces the
 * ICMS values, and BuildIcmsEcfDetail derives an ECF row from them by looking up a CFOP rule
 * through MatchingCfopRules and FindCfopRule. NormalizeIbsCbs builds common IBS/CBS values and
 * then a list of sources (the primary input first, then the shared details). Each source is merged
 * over the common values to produce NF-e rows, one per operation type, and NFC-e rows, one per
 * source. Duplicates are dropped by key, and the first row for a key wins.
 */
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Infrastructure.Gestores;

public sealed partial class GestoresProductRepository : IGestoresProductRepository
{
    /// <summary>
    /// Returns null in three cases: no rule of type "V" matches the CST/CSOSN, neither origin nor
    /// destination UF is present, or the rule's state CFOP reduces to nothing. It also returns null
    /// when neither CST nor CSOSN is present. The UF comes from the origin first and falls back to
    /// the destination.
    /// </summary>
    private static Dictionary<string, object?>? BuildIcmsEcfDetail(
        Dictionary<string, object?> normalized,
        IReadOnlyList<IcmsCfopRule> cfopRules)
    {
        // Only rules whose CST list contains the product's normalized CST (or its CSOSN when there
        // is no CST) and whose type normalizes like "V" qualify. The first such rule in list order
        // is used.
        var rule = FindCfopRule(cfopRules, normalized, "V");
        var uf = NormalizeUpper(normalized.GetValueOrDefault("uf_origem")?.ToString())
                 ?? NormalizeUpper(normalized.GetValueOrDefault("uf_destino")?.ToString());
        // When rule is null this is evaluated on null, and the check below rejects both cases
        // together.
        var cfop = OnlyDigits(rule?.CfopEstadual);
        if (rule is null || string.IsNullOrWhiteSpace(uf) || string.IsNullOrWhiteSpace(cfop))
        {
            return null;
        }

        var cst = NormalizeTaxCode(normalized.GetValueOrDefault("cst")?.ToString(), 3);
        var csosn = NormalizeTaxCode(normalized.GetValueOrDefault("csosn")?.ToString(), 3);
        // When only a CSOSN is present, its normalized value is stored under both "cst" and
        // "csosn", and ResolveEcfSt is fed that CSOSN.
        cst = cst ?? csosn;
        if (string.IsNullOrWhiteSpace(cst))
        {
            return null;
        }

        // The ICMS rate fills both aliq_icms and aliq_icms_interna, and calcular_icms_efetivo is
        // always "N". Numeric fields go through DecimalOrZero, while cbenef is left as whatever
        // NormalizeUpper returns, which may be null.
        return new Dictionary<string, object?>
        {
            ["st"] = ResolveEcfSt(cst),
            ["cst"] = cst,
            ["aliq_icms"] = DecimalOrZero(normalized.GetValueOrDefault("aliq_icms")),
            ["uf_origem"] = uf,
            ["csosn"] = csosn,
            ["cfop"] = cfop,
            ["reducao"] = DecimalOrZero(normalized.GetValueOrDefault("aliq_reducao")),
            ["pfcp"] = DecimalOrZero(normalized.GetValueOrDefault("pfcp")),
            ["calcular_icms_efetivo"] = "N",
            ["cbenef"] = NormalizeUpper(normalized.GetValueOrDefault("cbenef")?.ToString()),
            ["aliq_icms_interna"] = DecimalOrZero(normalized.GetValueOrDefault("aliq_icms"))
        };
    }

    /// <summary>
    /// CST takes priority over CSOSN, and an empty sequence is returned when neither yields a code.
    /// Each rule's CSTs are normalized to width 3 in the same way before an ordinal,
    /// case-insensitive comparison. The sequence is lazy, so FindCfopRule stops at the first match.
    /// </summary>
    private static IEnumerable<IcmsCfopRule> MatchingCfopRules(
        IReadOnlyList<IcmsCfopRule> rules,
        Dictionary<string, object?> normalized)
    {
        var taxCode = NormalizeTaxCode(normalized.GetValueOrDefault("cst")?.ToString(), 3)
                      ?? NormalizeTaxCode(normalized.GetValueOrDefault("csosn")?.ToString(), 3);
        if (string.IsNullOrWhiteSpace(taxCode))
        {
            return [];
        }

        return rules.Where(rule => rule.Csts.Any(cst =>
            string.Equals(NormalizeTaxCode(cst, 3), taxCode, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Both the rule's type and the requested type go through NormalizeIcmsOperationType, so
    /// differing spellings that normalize alike still match.
    /// </summary>
    private static IcmsCfopRule? FindCfopRule(IReadOnlyList<IcmsCfopRule> rules, Dictionary<string, object?> normalized, string tipo)
    {
        return MatchingCfopRules(rules, normalized)
            .FirstOrDefault(rule => string.Equals(
                NormalizeIcmsOperationType(rule.Tipo),
                NormalizeIcmsOperationType(tipo),
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An explicit direction on the rule wins. Upper-casing and RemoveDiacritics run before
    /// comparison, so ENTRADA/E/IN map to incoming and SAIDA/S/OUT map to outgoing. Otherwise the
    /// rule type decides: C, E, T and D are incoming, and every other type, including null, is
    /// outgoing.
    /// </summary>
    private static IcmsOperationDirection ResolveOperationDirection(IcmsCfopRule rule)
    {
        var direction = NormalizeUpper(rule.Direcao);
        if (!string.IsNullOrWhiteSpace(direction))
        {
            direction = RemoveDiacritics(direction);
        }

        if (direction is "ENTRADA" or "E" or "IN")
        {
            return IcmsOperationDirection.Incoming;
        }

        if (direction is "SAIDA" or "S" or "OUT")
        {
            return IcmsOperationDirection.Outgoing;
        }

        var type = NormalizeIcmsOperationType(rule.Tipo);
        return type is "C" or "E" or "T" or "D"
            ? IcmsOperationDirection.Incoming
            : IcmsOperationDirection.Outgoing;
    }

    /// <summary>
    /// Pulls tipo, uf_origem, uf_destino and cfop from a row and delegates to the four-part
    /// overload.
    /// </summary>
    private static string IcmsDetailKey(Dictionary<string, object?> values) =>
        IcmsDetailKey(
            values.GetValueOrDefault("tipo"),
            values.GetValueOrDefault("uf_origem"),
            values.GetValueOrDefault("uf_destino"),
            values.GetValueOrDefault("cfop"));

    /// <summary>
    /// Each part is normalized and a null part becomes an empty string, so the separator count is
    /// fixed: with all four values null the key is "|||". Only the digits of the CFOP take part.
    /// </summary>
    private static string IcmsDetailKey(object? tipo, object? ufOrigem, object? ufDestino, object? cfop) =>
        string.Join("|",
            NormalizeIcmsOperationType(tipo?.ToString()) ?? string.Empty,
            NormalizeUpper(ufOrigem?.ToString()) ?? string.Empty,
            NormalizeUpper(ufDestino?.ToString()) ?? string.Empty,
            OnlyDigits(cfop?.ToString()) ?? string.Empty);

    /// <summary>
    /// Pulls the five ECF fields from a row in the same order the overload joins them.
    /// </summary>
    private static string IcmsEcfDetailKey(Dictionary<string, object?> values) =>
        IcmsEcfDetailKey(
            values.GetValueOrDefault("st"),
            values.GetValueOrDefault("uf_origem"),
            values.GetValueOrDefault("cfop"),
            values.GetValueOrDefault("cst"),
            values.GetValueOrDefault("csosn"));

    /// <summary>
    /// CST and CSOSN are separate parts, so a row whose cst was copied from csosn keys differently
    /// from a row carrying only a CST. With all inputs null the key is "||||".
    /// </summary>
    private static string IcmsEcfDetailKey(
        object? st,
        object? ufOrigem,
        object? cfop,
        object? cst,
        object? csosn) =>
        string.Join("|",
            NormalizeUpper(st?.ToString()) ?? string.Empty,
            NormalizeUpper(ufOrigem?.ToString()) ?? string.Empty,
            OnlyDigits(cfop?.ToString()) ?? string.Empty,
            NormalizeTaxCode(cst?.ToString(), 3) ?? string.Empty,
            NormalizeTaxCode(csosn?.ToString(), 3) ?? string.Empty);

    /// <summary>
    /// A missing origin or destination UF falls back to the branch UF, and a missing type defaults
    /// to "V", the type BuildIcmsEcfDetail searches for. The CST comes only from the outgoing CST.
    /// </summary>
    private static Dictionary<string, object?> NormalizeIcms(IcmsTaxInfo icms, int cadastroBranch, string? cbenef, string? branchUf) =>
        new()
        {
            ["cod_filial"] = cadastroBranch,
            ["uf_origem"] = NormalizeUpper(icms.UfOrigem) ?? NormalizeUpper(branchUf),
            ["uf_destino"] = NormalizeUpper(icms.UfDestino) ?? NormalizeUpper(branchUf),
            ["cfop"] = OnlyDigits(icms.Cfop),
            ["tipo"] = NormalizeIcmsOperationType(icms.Tipo) ?? "V",
            ["id_sub_tipo"] = icms.IdSubTipo,
            ["cst"] = NormalizeTaxCode(icms.CstSaida, 3),
            ["csosn"] = NormalizeTaxCode(icms.Csosn, 3),
            ["aliq_icms"] = NormalizePercent(icms.AliquotaSaida),
            ["aliq_reducao"] = NormalizePercent(icms.ReducaoSaida),
            ["pfcp"] = NormalizePercent(icms.Fecp),
            ["mva"] = NormalizePercent(icms.Mva),
            ["aliq_icms_st"] = NormalizePercent(icms.AliquotaSt),
            ["st_reducao"] = NormalizePercent(icms.ReducaoSt),
            ["modbc"] = NormalizeUpper(icms.Modbc),
            ["cbenef"] = NormalizeUpper(cbenef),
            ["aliq_icms_diferido"] = NormalizePercent(icms.AliquotaIcmsDiferido),
            ["aliq_icms_monofasico"] = NormalizePercent(icms.AliquotaIcmsMonofasico),
            ["ccredpresumido"] = NormalizeUpper(icms.CcredPresumido),
            ["pcredpresumido"] = NormalizePercent(icms.PercentualCredPresumido),
            ["calcular_icms_desonerado"] = NormalizeUpper(icms.CalcularIcmsDesonerado)
        };

    /// <summary>
    /// Sale CST, entry CST, revenue nature and entry rates are normalized once so they can serve as
    /// fallbacks for the more specific fields below.
    /// </summary>
    private static Dictionary<string, object?> NormalizePisCofins(PisCofinsTaxInfo pisCofins, int cadastroBranch)
    {
        var cstSaidaPis = NormalizeTaxCode(pisCofins.CstSaidaPis, 2);
        var cstEntradaPis = NormalizeTaxCode(pisCofins.CstEntradaPis, 2);
        var naturezaReceita = NormalizeUpper(pisCofins.NaturezaReceita);
        var aliquotaEntradaPis = NormalizePercent(pisCofins.AliquotaEntradaPis);
        var aliquotaEntradaCofins = NormalizePercent(pisCofins.AliquotaEntradaCofins);

        var values = new Dictionary<string, object?>
        {
            ["cod_filial"] = cadastroBranch,
            ["cst_venda"] = cstSaidaPis,
            ["aliq_pis"] = NormalizePercent(pisCofins.AliquotaSaidaPis),
            ["aliq_cofins"] = NormalizePercent(pisCofins.AliquotaSaidaCofins),
            ["nat_rec"] = naturezaReceita
        };
        // If the Suframa CST is empty, it copies the sale CST; the same applies to the
        // supplier-return CST on the next lines.
        values["cst_venda_suframa"] = NormalizeTaxCode(pisCofins.CstVendaSuframa, 2) ?? cstSaidaPis;
        values["nat_rec_suf"] = NormalizeUpper(pisCofins.NaturezaReceitaSuframa) ?? naturezaReceita;
        values["cst_dev_fornecedor"] = NormalizeTaxCode(pisCofins.CstDevolucaoFornecedor, 2) ?? cstSaidaPis;
        // A client return falls back to the entry CST, not the sale CST, unlike the supplier
        // return above.
        values["cst_dev_cliente"] = NormalizeTaxCode(pisCofins.CstDevolucaoCliente, 2) ?? cstEntradaPis;
        values["nat_rec_dev"] = NormalizeUpper(pisCofins.NaturezaReceitaDevolucao) ?? naturezaReceita;
        values["cst_compra_j"] = cstEntradaPis;
        values["aliq_cred_j_pis"] = aliquotaEntradaPis;
        values["aliq_cred_j_cofins"] = aliquotaEntradaCofins;
        values["tp_cred_pj"] = NormalizeUpper(pisCofins.TipoCreditoPessoaJuridica);
        // Individual-person purchase CST and credit rates fall back to the entry CST and entry
        // rates, so a blank value inherits from the legal-entity purchase fields.
        values["cst_compra_f"] = NormalizeTaxCode(pisCofins.CstCompraPessoaFisica, 2) ?? cstEntradaPis;
        values["aliq_cred_f_pis"] = NormalizePercent(pisCofins.AliquotaCreditoPessoaFisicaPis) ?? aliquotaEntradaPis;
        values["aliq_cred_f_cofins"] = NormalizePercent(pisCofins.AliquotaCreditoPessoaFisicaCofins) ?? aliquotaEntradaCofins;
        values["tp_cred_pf"] = NormalizeUpper(pisCofins.TipoCreditoPessoaFisica);
        values["tp_cred_dev"] = NormalizeUpper(pisCofins.TipoCreditoDevolucao);
        // Runs after every fallback is assigned, so the defaults only fill keys that are still
        // unresolved.
        CompletePisCofinsDefaults(values);

        return values;
    }

    /// <summary>
    /// Throws when neither the input nor the branch supplies an origin UF; it is the only exception
    /// raised in these methods. Common values are completed with defaults before the detail rows
    /// are built from them.
    /// </summary>
    private static IbsCbsNormalized NormalizeIbsCbs(
        IbsCbsTaxInfo ibsCbs,
        IReadOnlyList<IbsCbsTaxInfo> sharedDetails,
        int cadastroBranch,
        string? branchUf)
    {
        var ufOrigem = NormalizeUpper(ibsCbs.UfOrigem) ?? NormalizeUpper(branchUf);
        if (string.IsNullOrWhiteSpace(ufOrigem))
        {
            throw new InvalidOperationException("Nao foi possivel identificar a UF de origem para cadastrar IBS/CBS.");
        }

        var values = new Dictionary<string, object?>
        {
            ["cod_filial"] = cadastroBranch,
            ["uf_origem"] = ufOrigem,
            ["cst_ibs_cbs"] = NormalizeTaxCode(ibsCbs.CstIbsCbs, 3),
            ["classtrib"] = NormalizeClassTrib(ibsCbs.Classtrib),
            ["aliq_ibs_estadual"] = NormalizePercent(ibsCbs.AliqIbsEstadual),
            ["reducao_ibs_estadual"] = NormalizePercent(ibsCbs.ReducaoIbsEstadual),
            ["aliq_ibs_municipal"] = NormalizePercent(ibsCbs.AliqIbsMunicipal),
            ["reducao_ibs_municipal"] = NormalizePercent(ibsCbs.ReducaoIbsMunicipal),
            ["aliq_cbs"] = NormalizePercent(ibsCbs.AliqCbs),
            ["reducao_cbs"] = NormalizePercent(ibsCbs.ReducaoCbs),
            ["cstreg"] = NormalizeTaxCode(ibsCbs.Cstreg, 3),
            ["cclasstribreg"] = NormalizeClassTrib(ibsCbs.Cclasstribreg),
            ["paliqefetregibsuf"] = NormalizePercent(ibsCbs.Paliqefetregibsuf),
            ["paliqefetregibsmun"] = NormalizePercent(ibsCbs.Paliqefetregibsmun),
            ["paliqefetregcbs"] = NormalizePercent(ibsCbs.Paliqefetregcbs)
        };
        CompleteIbsCbsDefaults(values);

        // The primary input comes first in the sources, so on a key collision its row wins over a
        // shared detail's.
        var detailSources = BuildIbsCbsDetailSources(ibsCbs, sharedDetails, branchUf);
        var nfe = BuildIbsCbsNfeDetails(values, detailSources);
        var nfce = BuildIbsCbsNfceDetails(values, detailSources);

        return new IbsCbsNormalized(values, nfe, nfce);
    }

    private static IReadOnlyList<IbsCbsTaxInfo> BuildIbsCbsDetailSources(
        IbsCbsTaxInfo primary,
        IReadOnlyList<IbsCbsTaxInfo> sharedDetails,
        string? branchUf)
    {
        // Shared details without their own UF take the primary's UF, or the branch UF when the
        // primary has none.
        var fallbackUf = NormalizeUpper(primary.UfOrigem) ?? NormalizeUpper(branchUf);
        var sources = new List<IbsCbsTaxInfo>();
        AddIbsCbsSource(sources, primary, fallbackUf);
        foreach (var detail in sharedDetails)
        {
            AddIbsCbsSource(sources, detail, fallbackUf);
        }

        return sources;
    }

    /// <summary>
    /// Skips a source that still has no UF. Otherwise it adds a copy with a resolved origin, with
    /// Nfe.UfDestino forced to that origin, and with empty Nfe/Nfce objects replacing nulls.
    /// Because the record is copied with 'with', the input objects themselves are not changed.
    /// </summary>
    private static void AddIbsCbsSource(List<IbsCbsTaxInfo> sources, IbsCbsTaxInfo tax, string? fallbackUf)
    {
        var ufOrigem = NormalizeUpper(tax.UfOrigem) ?? fallbackUf;
        if (string.IsNullOrWhiteSpace(ufOrigem))
        {
            return;
        }

        var nfe = (tax.Nfe ?? new IbsCbsNfeTaxInfo()) with
        {
            UfDestino = ufOrigem
        };

        sources.Add(tax with
        {
            UfOrigem = ufOrigem,
            Nfe = nfe,
            Nfce = tax.Nfce ?? new IbsCbsNfceTaxInfo()
        });
    }

    /// <summary>
    /// Each source is merged over the common values and expanded into one row per entry of
    /// IbsCbsNfeOperationTypes, with destination UF equal to origin. Rows are deduplicated
    /// case-insensitively by origin, destination, type, CST and classtrib. For example, two sources
    /// sharing UF, CST and classtrib with three operation types give three rows, not six.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> BuildIbsCbsNfeDetails(
        Dictionary<string, object?> common,
        IReadOnlyList<IbsCbsTaxInfo> sources)
    {
        var rows = new List<Dictionary<string, object?>>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            var merged = MergeIbsCbsCommon(common, source);
            var ufOrigem = NormalizeUpper(merged.GetValueOrDefault("uf_origem")?.ToString());
            if (string.IsNullOrWhiteSpace(ufOrigem))
            {
                continue;
            }

            foreach (var operationType in IbsCbsNfeOperationTypes)
            {
                // A fresh dictionary per operation type keeps rows from sharing state with merged
                // or with each other.
                var values = new Dictionary<string, object?>(merged)
                {
                    ["uf_destino"] = ufOrigem,
                    ["tipo"] = operationType,
                    ["id_sub_tipo"] = source.Nfe?.IdSubTipo
                };
                CompleteIbsCbsDefaults(values);

                if (keys.Add(IbsCbsNfeDetailKey(values)))
                {
                    rows.Add(values);
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// Produces one row per source, with tipo_documento defaulting to "CF". Duplicates by
    /// IbsCbsNfceDetailKey are dropped, and the first occurrence is kept.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> BuildIbsCbsNfceDetails(
        Dictionary<string, object?> common,
        IReadOnlyList<IbsCbsTaxInfo> sources)
    {
        var rows = new List<Dictionary<string, object?>>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            var values = MergeIbsCbsCommon(common, source);
            values["tipo_documento"] = NormalizeUpper(source.Nfce?.TipoDocumento) ?? "CF";
            CompleteIbsCbsDefaults(values);

            if (keys.Add(IbsCbsNfceDetailKey(values)))
            {
                rows.Add(values);
            }
        }

        return rows;
    }

    /// <summary>
    /// Copies the fallback, so the common dictionary is never modified. A source value replaces the
    /// fallback only when it normalizes to non-null, and keys not listed here, such as cod_filial,
    /// carry over unchanged.
    /// </summary>
    private static Dictionary<string, object?> MergeIbsCbsCommon(
        Dictionary<string, object?> fallback,
        IbsCbsTaxInfo source)
    {
        var values = new Dictionary<string, object?>(fallback)
        {
            ["uf_origem"] = NormalizeUpper(source.UfOrigem) ?? fallback.GetValueOrDefault("uf_origem"),
            ["cst_ibs_cbs"] = NormalizeTaxCode(source.CstIbsCbs, 3) ?? fallback.GetValueOrDefault("cst_ibs_cbs"),
            ["classtrib"] = NormalizeClassTrib(source.Classtrib) ?? fallback.GetValueOrDefault("classtrib"),
            ["aliq_ibs_estadual"] = NormalizePercent(source.AliqIbsEstadual) ?? fallback.GetValueOrDefault("aliq_ibs_estadual"),
            ["reducao_ibs_estadual"] = NormalizePercent(source.ReducaoIbsEstadual) ?? fallback.GetValueOrDefault("reducao_ibs_estadual"),
            ["aliq_ibs_municipal"] = NormalizePercent(source.AliqIbsMunicipal) ?? fallback.GetValueOrDefault("aliq_ibs_municipal"),
            ["reducao_ibs_municipal"] = NormalizePercent(source.ReducaoIbsMunicipal) ?? fallback.GetValueOrDefault("reducao_ibs_municipal"),
            ["aliq_cbs"] = NormalizePercent(source.AliqCbs) ?? fallback.GetValueOrDefault("aliq_cbs"),
            ["reducao_cbs"] = NormalizePercent(source.ReducaoCbs) ?? fallback.GetValueOrDefault("reducao_cbs"),
            ["cstreg"] = NormalizeTaxCode(source.Cstreg, 3) ?? fallback.GetValueOrDefault("cstreg"),
            ["cclasstribreg"] = NormalizeClassTrib(source.Cclasstribreg) ?? fallback.GetValueOrDefault("cclasstribreg"),
            ["paliqefetregibsuf"] = NormalizePercent(source.Paliqefetregibsuf) ?? fallback.GetValueOrDefault("paliqefetregibsuf"),
            ["paliqefetregibsmun"] = NormalizePercent(source.Paliqefetregibsmun) ?? fallback.GetValueOrDefault("paliqefetregibsmun"),
            ["paliqefetregcbs"] = NormalizePercent(source.Paliqefetregcbs) ?? fallback.GetValueOrDefault("paliqefetregcbs")
        };
        CompleteIbsCbsDefaults(values);
        return values;
    }

    /// <summary>
    /// Covers origin, destination, type, CST and classtrib; rates and sub-type are excluded. With
    /// all five values null the key is "||||".
    /// </summary>
    private static string IbsCbsNfeDetailKey(Dictionary<string, object?> values) =>
        string.Join("|",
            NormalizeUpper(values.GetValueOrDefault("uf_origem")?.ToString()) ?? string.Empty,
            NormalizeUpper(values.GetValueOrDefault("uf_destino")?.ToString()) ?? string.Empty,
            NormalizeIcmsOperationType(values.GetValueOrDefault("tipo")?.ToString()) ?? string.Empty,
            NormalizeTaxCode(values.GetValueOrDefault("cst_ibs_cbs")?.ToString(), 3) ?? string.Empty,
            NormalizeClassTrib(values.GetValueOrDefault("classtrib")?.ToString()) ?? string.Empty);
}
