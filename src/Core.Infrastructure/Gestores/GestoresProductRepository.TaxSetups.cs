/*
 * Finds or creates the tax setups a product registration in the Gestores database points to, all
 * on the caller's connection and transaction. One path picks a fallback tax reference from an
 * existing active product, first by the same NCM and then by the closest description. The other
 * path ensures ICMS, PIS/COFINS and IBS/CBS records exist. Each Ensure method returns null when
 * the incoming data has no CST, reuses an equivalent record when the lookup finds one, and
 * otherwise takes a code from the branch sequence, builds the id and inserts the header and its
 * detail rows. Each reuse, completion or insert appends a message to the shared actions list.
 */
using System.Globalization;
using System.Text;
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

public sealed partial class GestoresProductRepository : IGestoresProductRepository
{
    /// <summary>
    /// Returns a reference copied from another product, with a user-facing Warning in Portuguese
    /// saying how it was chosen. The NCM match is tried first and the description match only if
    /// that finds nothing. Null means neither lookup found a candidate.
    /// </summary>
    private static async Task<TaxReference?> ResolveTaxReferenceAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        GestoresSettings settings,
        ProductCandidate product,
        string barcode,
        CancellationToken cancellationToken)
    {
        // A value made only of zeros, such as "00000000", carries no real classification, so it is
        // treated as no NCM and the search goes straight to the description.
        var ncm = OnlyDigits(product.Ncm);
        if (ncm is not null && ncm.Trim('0').Length == 0) ncm = null;

        if (!string.IsNullOrWhiteSpace(ncm))
        {
            var byNcm = await FindTaxReferenceByNcmAsync(
                connection,
                transaction,
                settings,
                ncm,
                barcode,
                cancellationToken);
            if (byNcm is not null)
            {
                // The record comes back from ToTaxReference with an empty Warning. The `with`
                // expression copies it and sets the message that tells the user the tax data came
                // from another product with the same NCM.
                return byNcm with
                {
                    Warning = "Olha, eu não recebi o retorno completo da MixFiscal para este produto, mas encontrei um produto com o mesmo NCM e usei a tributação dele. Revise o cadastro se necessário.",
                };
            }
        }

        // The trimmed text is compared against each candidate's desc_produto in
        // FindTaxReferenceBySimilarDescriptionAsync.
        var description = product.Description.Trim();
        if (!string.IsNullOrWhiteSpace(description))
        {
            var byDescription = await FindTaxReferenceBySimilarDescriptionAsync(
                connection,
                transaction,
                settings,
                description,
                barcode,
                cancellationToken);
            if (byDescription is not null)
            {
                return byDescription with
                {
                    Warning = "Bom, para este produto não veio muita coisa do retorno da MixFiscal. Talvez seja melhor avisar a MixFiscal por meio do www.mixfiscal.com.br, mas mesmo assim eu cadastrei usando um produto com descrição parecida. Revise o cadastro se necessário.",
                };
            }
        }

        // Null leaves the caller with no fallback tax reference.
        return null;
    }

    /// <summary>
    /// Returns at most one product from the registration branch or the working branch whose NCM
    /// digits equal the given ones. The candidate must have a different barcode, both an ICMS and a
    /// figure id, and must not be inactive or excluded. Optional columns such as sit, inativo and
    /// id_calc_ibs_cbs are read through to_jsonb(est_produto)-&gt;&gt;, which gives null instead of
    /// a SQL error when the column is absent. A missing sit counts as 'A' and a missing inativo as
    /// 'N'. Ordering prefers the working branch, then rows that already have an IBS/CBS id, then
    /// the lowest product code.
    /// </summary>
    private static async Task<TaxReference?> FindTaxReferenceByNcmAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        GestoresSettings settings,
        string ncm,
        string barcode,
        CancellationToken cancellationToken)
    {
        return (await connection.QueryAsync<TaxReferenceRow>(new CommandDefinition(
            """
            select
                cod_produto as ProductCode,
                coalesce(desc_produto, '') as Description,
                id_calc_icms as IcmsId,
                id_figura as FigureId,
                nullif(to_jsonb(est_produto)->>'id_calc_ibs_cbs', '')::bigint as IbsCbsId
            from est_produto
            where cod_filial in (@Branch, @CadastroBranch)
              and nullif(regexp_replace(coalesce(ncm, ''), '\D', '', 'g'), '') = @Ncm
              and coalesce(nullif(trim(cod_barra), ''), '') <> @Barcode
              and id_calc_icms is not null
              and id_figura is not null
              and coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'inativo'), '')), 'N') <> 'S'
              and data_ex is null
            order by
              case when cod_filial = @Branch then 0 else 1 end,
              case when nullif(to_jsonb(est_produto)->>'id_calc_ibs_cbs', '') is null then 1 else 0 end,
              cod_produto
            limit 1
            """,
            new { settings.Branch, settings.CadastroBranch, Ncm = ncm, Barcode = barcode },
            transaction,
            cancellationToken: cancellationToken))).Select(ToTaxReference).FirstOrDefault();
    }

    /// <summary>
    /// Loads up to 500 candidates ranked by working branch, presence of an IBS/CBS id and newest
    /// registration date, then scores them in memory. A product outside those 500 is never scored,
    /// even if its description is closer.
    /// </summary>
    private static async Task<TaxReference?> FindTaxReferenceBySimilarDescriptionAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        GestoresSettings settings,
        string description,
        string barcode,
        CancellationToken cancellationToken)
    {
        var rows = await connection.QueryAsync<TaxReferenceRow>(new CommandDefinition(
            """
            select
                cod_produto as ProductCode,
                coalesce(desc_produto, '') as Description,
                id_calc_icms as IcmsId,
                id_figura as FigureId,
                nullif(to_jsonb(est_produto)->>'id_calc_ibs_cbs', '')::bigint as IbsCbsId
            from est_produto
            where cod_filial in (@Branch, @CadastroBranch)
              and coalesce(nullif(trim(cod_barra), ''), '') <> @Barcode
              and id_calc_icms is not null
              and id_figura is not null
              and nullif(trim(coalesce(desc_produto, '')), '') is not null
              and coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'sit'), '')), 'A') = 'A'
              and coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'inativo'), '')), 'N') <> 'S'
              and data_ex is null
            order by
              case when cod_filial = @Branch then 0 else 1 end,
              case when nullif(to_jsonb(est_produto)->>'id_calc_ibs_cbs', '') is null then 1 else 0 end,
              data_cadastro desc nulls last,
              cod_produto desc
            limit 500
            """,
            new { settings.Branch, settings.CadastroBranch, Barcode = barcode },
            transaction,
            cancellationToken: cancellationToken));

        // Only scores of 0.80 or more qualify, and the highest score wins. LINQ ordering is
        // stable, so on an equal score and equal IBS/CBS presence the SQL order decides: newest
        // registration first, then the highest cod_produto.
        return rows
            .Select(row => new
            {
                Row = row,
                Score = Similarity(description, row.Description),
            })
            .Where(item => item.Score >= 0.80)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Row.IbsCbsId is null ? 1 : 0)
            .Select(item => ToTaxReference(item.Row))
            .FirstOrDefault();
    }

    /// <summary>
    /// Warning starts empty here and is filled in by ResolveTaxReferenceAsync through a `with`
    /// copy.
    /// </summary>
    private static TaxReference ToTaxReference(TaxReferenceRow row)
        => new(row.ProductCode, row.Description, row.IcmsId, row.FigureId, row.IbsCbsId, string.Empty);

    /// <summary>
    /// The result runs from 0 to 1 and is the larger of an edit-distance ratio and a token overlap.
    /// "ARROZ TIPO 1 5KG" against "ARROZ TIPO 1 1KG" has distance 1 over length 16, so charScore is
    /// 0.9375. The token score is 0.75, and 0.9375 is returned. Either side being empty after
    /// normalization gives 0.
    /// </summary>
    private static double Similarity(string left, string right)
    {
        var a = NormalizeComparisonText(left);
        var b = NormalizeComparisonText(right);
        // A description made only of punctuation normalizes to empty and can never reach the 0.80
        // threshold.
        if (a.Length == 0 || b.Length == 0) return 0;
        if (a == b) return 1;

        var distance = LevenshteinDistance(a, b);
        // Dividing by the longer length keeps the ratio within 0 to 1, since the distance never
        // exceeds that length.
        var charScore = 1d - (distance / (double)Math.Max(a.Length, b.Length));
        var tokenScore = TokenSimilarity(a, b);
        return Math.Max(charScore, tokenScore);
    }

    /// <summary>
    /// Dice coefficient over the sets of distinct words, so repeated words count once.
    /// {ARROZ,TIPO,1,5KG} and {ARROZ,TIPO,1,1KG} share 3 words, giving 2*3/(4+4) = 0.75.
    /// </summary>
    private static double TokenSimilarity(string left, string right)
    {
        var leftTokens = left.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        var rightTokens = right.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        if (leftTokens.Count == 0 || rightTokens.Count == 0) return 0;

        var intersection = leftTokens.Count(token => rightTokens.Contains(token));
        return (2d * intersection) / (leftTokens.Count + rightTokens.Count);
    }

    /// <summary>
    /// Produces the comparison form: accents removed, letters and digits uppercased, and whitespace
    /// runs collapsed to single spaces with no leading or trailing space. Other characters are
    /// dropped without leaving a space, so "Pão  de Açúcar!" becomes "PAO DE ACUCAR" and
    /// "COCA-COLA" becomes "COCACOLA".
    /// </summary>
    private static string NormalizeComparisonText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // FormD splits an accented letter such as "ã" into a base letter and a combining mark. The
        // mark is NonSpacingMark and is skipped below.
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch)) builder.Append(char.ToUpperInvariant(ch));
            else if (char.IsWhiteSpace(ch)) builder.Append(' ');
        }

        // Splitting and rejoining removes the doubled, leading and trailing spaces left by
        // whitespace runs.
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Edit distance counting insertions, deletions and substitutions, keeping only two rows of the
    /// table, so memory grows with the right string and time with the product of both lengths.
    /// "5KG" against "1KG" gives 1.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var j = 0; j <= right.Length; j++) previous[j] = j;

        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                // A substitution is free when the characters match. The other two terms are an
                // insertion and a deletion, each costing 1.
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[right.Length];
    }

    /// <summary>
    /// Returns the branch UF trimmed and uppercased, or null when the uf column is blank or the
    /// branch has no row.
    /// </summary>
    private static async Task<string?> LoadBranchUfAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branch,
        CancellationToken cancellationToken)
    {
        return await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            select nullif(trim(upper(coalesce(uf, ''))), '')
            from cad_filiais
            where cod_filial = @Branch
            limit 1
            """,
            new { Branch = branch },
            transaction,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Returns null when the tax carries neither a CST nor a CSOSN. It throws when the branch UF is
    /// unknown. The primary data is normalized and given the configured CFOP before the equivalence
    /// lookup, so the lookup compares the final values. A match is reused and only its missing
    /// UF/operation details are added. Otherwise a new header is inserted with cenario_mix "CORE",
    /// followed by its detail and ECF detail rows.
    /// </summary>
    private static async Task<long?> EnsureIcmsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        IReadOnlyList<IcmsCfopRule> cfopRules,
        IcmsTaxInfo tax,
        IReadOnlyList<IcmsTaxInfo> sharedDetails,
        string cbenef,
        string? branchUf,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(tax.CstSaida) && string.IsNullOrWhiteSpace(tax.Csosn))
            return null;

        // The destination UF goes into the normalized data and the detail rows, so the method
        // cannot go on without it.
        var ufDestino = NormalizeUpper(branchUf);
        if (string.IsNullOrWhiteSpace(ufDestino))
            throw new InvalidOperationException($"Nao foi possivel identificar a UF da filial {settings.Branch} para comparar/cadastrar ICMS.");

        var normalized = NormalizeIcms(tax, settings.CadastroBranch, cbenef, ufDestino);
        ApplyConfiguredCfopToPrimary(normalized, cfopRules);
        var normalizedDetails = BuildIcmsDetailSources(sharedDetails, normalized, settings.CadastroBranch, cbenef, ufDestino, cfopRules);
        var current = await FindIcmsEquivalentAsync(connection, transaction, schemas, normalized, cancellationToken);
        if (current is not null)
        {
            var completedDetails = await CompleteMissingIcmsDetailsAsync(
                connection,
                transaction,
                schemas,
                current.Value,
                settings.CadastroBranch,
                normalizedDetails,
                cfopRules,
                cancellationToken);
            // The message is written only when details were actually added, so reusing an already
            // complete record adds nothing to actions.
            if (completedDetails > 0)
                actions.Add($"ICMS existente completado com {completedDetails} detalhe(s) por UF/operacao.");

            return current;
        }

        // Codes are numbered per registration branch, and the id combines that branch with the
        // code.
        var codigo = await NextSequenceAsync(connection, transaction, "cal_icms", settings.CadastroBranch, cancellationToken);
        var id = ComposeId(settings.CadastroBranch, codigo);
        var description = BuildIcmsDescription(normalized);

        // The header row is written before the detail rows, which carry its id_calc_icms.
        await InsertDynamicAsync(connection, transaction, schemas, "cal_icms", new Dictionary<string, object?>
        {
            ["id_calc_icms"] = id,
            ["cod_calc_icms"] = codigo,
            ["cod_filial"] = settings.CadastroBranch,
            ["desc_calc_icms"] = description,
            ["cenario_mix"] = "CORE",
        }, cancellationToken);

        foreach (var detail in BuildDesiredIcmsDetails(normalizedDetails, cfopRules))
            await InsertIcmsDetailAsync(connection, transaction, schemas, id, settings.CadastroBranch, detail, cancellationToken);

        foreach (var ecfDetail in BuildDesiredIcmsEcfDetails(normalizedDetails, cfopRules))
            await InsertIcmsEcfDetailAsync(connection, transaction, schemas, id, settings.CadastroBranch, ecfDetail, cancellationToken);

        actions.Add($"ICMS cadastrado: {description}");
        return id;
    }

    /// <summary>
    /// Returns null when there is neither an output nor an input PIS CST. An existing fis_figura
    /// row whose compared columns match every normalized value except cod_filial is reused.
    /// Otherwise a new row is inserted.
    /// </summary>
    private static async Task<long?> EnsurePisCofinsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        PisCofinsTaxInfo tax,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(tax.CstSaidaPis) && string.IsNullOrWhiteSpace(tax.CstEntradaPis))
            return null;

        var normalized = NormalizePisCofins(tax, settings.CadastroBranch);
        var current = await FindSingleTableEquivalentAsync(connection, transaction, schemas, "fis_figura", "id_figura", normalized, cancellationToken);
        if (current is not null) return current;

        var codigo = await NextSequenceAsync(connection, transaction, "fis_figura", settings.CadastroBranch, cancellationToken);
        var id = ComposeId(settings.CadastroBranch, codigo);
        var description = BuildPisCofinsDescription(normalized);

        // The insert copies the normalized columns and adds the id, code, branch and description,
        // so the new row holds exactly the values the lookup compared.
        var values = new Dictionary<string, object?>(normalized)
        {
            ["id_figura"] = id,
            ["cod_filial"] = settings.CadastroBranch,
            ["cod_figura"] = codigo,
            ["desc_figura"] = description,
        };

        await InsertDynamicAsync(connection, transaction, schemas, "fis_figura", values, cancellationToken);
        actions.Add($"PIS/COFINS cadastrado: {description}");
        return id;
    }

    /// <summary>
    /// Returns null when there is neither a CST nor a cClassTrib. It throws unless the header table
    /// and both NF-e and NFC-e detail tables exist. Reuse comes in two steps: an id matching every
    /// detail, then an id matching any one detail, which is completed with its missing operation
    /// types. If neither is found, a new header and all its detail rows are inserted.
    /// </summary>
    private static async Task<long?> EnsureIbsCbsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        IbsCbsTaxInfo tax,
        IReadOnlyList<IbsCbsTaxInfo> sharedDetails,
        string? branchUf,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(tax.CstIbsCbs) && string.IsNullOrWhiteSpace(tax.Classtrib))
            return null;

        if (!schemas.ContainsKey("cal_ibs_cbs") || !schemas.ContainsKey("cal_ibs_cbs_nfe") || !schemas.ContainsKey("cal_ibs_cbs_nfce"))
            throw new InvalidOperationException("As tabelas de IBS/CBS nao foram localizadas no Gestores.");

        var normalized = NormalizeIbsCbs(tax, sharedDetails, settings.CadastroBranch, branchUf);
        var current = await FindIbsCbsEquivalentAsync(connection, transaction, schemas, normalized, cancellationToken);
        if (current is not null) return current;

        var partial = await FindIbsCbsPartialEquivalentAsync(connection, transaction, schemas, normalized, cancellationToken);
        // A partial match is returned as is after completion, even when no detail had to be added.
        if (partial is not null)
        {
            var missing = await CompleteMissingIbsCbsDetailsAsync(connection, transaction, schemas, partial.Value, settings.CadastroBranch, normalized, cancellationToken);
            if (missing > 0) actions.Add($"IBS/CBS existente completado com {missing} tipo(s) operacional(is).");
            return partial;
        }

        var codigo = await NextSequenceAsync(connection, transaction, "cal_ibs_cbs", settings.CadastroBranch, cancellationToken);
        var id = ComposeId(settings.CadastroBranch, codigo);
        var description = BuildIbsCbsDescription(normalized.Common);

        await InsertDynamicAsync(connection, transaction, schemas, "cal_ibs_cbs", new Dictionary<string, object?>
        {
            ["id_calc_ibs_cbs"] = id,
            ["cod_calc_ibs_cbs"] = codigo,
            ["cod_filial"] = settings.CadastroBranch,
            ["desc_calc_ibs_cbs"] = description,
        }, cancellationToken);

        foreach (var detail in normalized.NfeDetails)
            await InsertIbsCbsNfeDetailAsync(connection, transaction, schemas, id, settings.CadastroBranch, detail, cancellationToken);

        foreach (var detail in normalized.NfceDetails)
            await InsertIbsCbsNfceDetailAsync(connection, transaction, schemas, id, settings.CadastroBranch, detail, cancellationToken);

        actions.Add($"IBS/CBS cadastrado: {description}");
        return id;
    }

    /// <summary>
    /// Looks for an active ICMS header at the registration branch with at least one active UF row
    /// matching the core comparison columns. A single matching UF row is enough. The lowest id
    /// wins. It throws when the cal_icms_uf table is absent.
    /// </summary>
    private static async Task<long?> FindIcmsEquivalentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        Dictionary<string, object?> normalized,
        CancellationToken cancellationToken)
    {
        if (!schemas.ContainsKey("cal_icms_uf"))
            throw new InvalidOperationException("A tabela cal_icms_uf nao foi localizada no Gestores.");

        var predicates = new List<string>
        {
            "ic.cod_filial = @cod_filial_cadastro",
            "uf.cod_filial = @cod_filial_cadastro",
            ActiveSitPredicate("ic"),
            ActiveSitPredicate("uf"),
        };
        var parameters = new Dictionary<string, object?> { ["cod_filial_cadastro"] = normalized["cod_filial"] };
        // cod_filial is left out of the column comparison because the branch filter is already in
        // the fixed predicates through @cod_filial_cadastro.
        AddComparisonPredicates(predicates, parameters, schemas, "cal_icms_uf", "uf", IcmsCoreComparison(normalized), ["cod_filial"]);

        var sql =
            "select ic.id_calc_icms\n" +
            "from cal_icms ic\n" +
            "join cal_icms_uf uf on uf.id_calc_icms = ic.id_calc_icms\n" +
            $"where {string.Join("\n  and ", predicates)}\n" +
            "order by ic.id_calc_icms\n" +
            "limit 1";

        return await ExecuteNullableLongAsync(connection, transaction, sql, parameters, cancellationToken);
    }

    /// <summary>
    /// Generic single-table lookup. The table and id column names go straight into the SQL, while
    /// the compared values are passed as parameters.
    /// </summary>
    private static async Task<long?> FindSingleTableEquivalentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        string table,
        string idColumn,
        Dictionary<string, object?> normalized,
        CancellationToken cancellationToken)
    {
        var predicates = new List<string> { "t.cod_filial = @cod_filial_cadastro", ActiveSitPredicate("t") };
        var parameters = new Dictionary<string, object?> { ["cod_filial_cadastro"] = normalized["cod_filial"] };
        AddComparisonPredicates(predicates, parameters, schemas, table, "t", normalized, ["cod_filial"]);
        var sql =
            $"select t.{idColumn}\n" +
            $"from {table} t\n" +
            $"where {string.Join("\n  and ", predicates)}\n" +
            $"order by t.{idColumn}\n" +
            "limit 1";
        return await ExecuteNullableLongAsync(connection, transaction, sql, parameters, cancellationToken);
    }

    /// <summary>
    /// Collects candidate header ids for each NFC-e and NF-e detail and keeps only the ids found
    /// for every detail. Lists [3,7] and [7,9] give 7. At most 50 ids per detail take part.
    /// </summary>
    private static async Task<long?> FindIbsCbsEquivalentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        IbsCbsNormalized normalized,
        CancellationToken cancellationToken)
    {
        var matches = new List<List<long>>();
        foreach (var detail in normalized.NfceDetails)
            matches.Add(await FindIbsCbsDetailEquivalentIdsAsync(connection, transaction, schemas, "cal_ibs_cbs_nfce", detail, cancellationToken));
        foreach (var detail in normalized.NfeDetails)
            matches.Add(await FindIbsCbsDetailEquivalentIdsAsync(connection, transaction, schemas, "cal_ibs_cbs_nfe", detail, cancellationToken));

        // Returns null when there are no details or any detail has no candidate. This also keeps
        // matches[0] from being read on an empty list.
        if (matches.Count == 0 || matches.Any(match => match.Count == 0)) return null;

        // Casting to long? makes an empty intersection return null instead of 0.
        return matches
            .Skip(1)
            .Aggregate((IEnumerable<long>)matches[0], (current, next) => current.Intersect(next))
            .Cast<long?>()
            .OrderBy(id => id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the lowest id matching the first detail that has any match. NF-e details are checked
    /// before NFC-e ones.
    /// </summary>
    private static async Task<long?> FindIbsCbsPartialEquivalentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        IbsCbsNormalized normalized,
        CancellationToken cancellationToken)
    {
        foreach (var detail in normalized.NfeDetails)
        {
            var ids = await FindIbsCbsDetailEquivalentIdsAsync(connection, transaction, schemas, "cal_ibs_cbs_nfe", detail, cancellationToken);
            // Casting to long? lets FirstOrDefault yield null, so the loop moves on when this
            // detail has no match.
            var match = ids.Cast<long?>().OrderBy(value => value).FirstOrDefault();
            if (match is not null) return match;
        }

        foreach (var detail in normalized.NfceDetails)
        {
            var ids = await FindIbsCbsDetailEquivalentIdsAsync(connection, transaction, schemas, "cal_ibs_cbs_nfce", detail, cancellationToken);
            var match = ids.Cast<long?>().OrderBy(value => value).FirstOrDefault();
            if (match is not null) return match;
        }

        return null;
    }

    /// <summary>
    /// Returns the ids of active headers at the registration branch that have an active row in
    /// detailTable matching the normalized columns. The ids are ascending and capped at 50. A
    /// header appears once per matching detail row.
    /// </summary>
    private static async Task<List<long>> FindIbsCbsDetailEquivalentIdsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        string detailTable,
        Dictionary<string, object?> normalized,
        CancellationToken cancellationToken)
    {
        var predicates = new List<string>
        {
            "c.cod_filial = @cod_filial_cadastro",
            "d.cod_filial = @cod_filial_cadastro",
            ActiveSitPredicate("c"),
            ActiveSitPredicate("d"),
        };
        var parameters = new Dictionary<string, object?> { ["cod_filial_cadastro"] = normalized["cod_filial"] };
        AddComparisonPredicates(predicates, parameters, schemas, detailTable, "d", normalized, ["cod_filial"]);

        var sql =
            "select c.id_calc_ibs_cbs\n" +
            "from cal_ibs_cbs c\n" +
            $"join {detailTable} d on d.id_calc_ibs_cbs = c.id_calc_ibs_cbs\n" +
            $"where {string.Join("\n  and ", predicates)}\n" +
            "order by c.id_calc_ibs_cbs\n" +
            "limit 50";

        return await ExecuteLongListAsync(connection, transaction, sql, parameters, cancellationToken);
    }
}
