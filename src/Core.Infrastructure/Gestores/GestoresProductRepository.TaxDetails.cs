/*
 * Works out which IBS/CBS and ICMS tax detail rows a tax calculation should have, and inserts only
 * the ones not already stored, all inside the caller's transaction. Each completion method first
 * takes a transaction-scoped advisory lock keyed on the calculation id, so concurrent callers for
 * the same id run one after another, and the lock is released at commit or rollback. ICMS sources
 * are normalized, expanded into one row per configured CFOP rule and direction, and de-duplicated
 * by key before being compared with the active rows already in the database. Comparison helpers
 * build SQL predicates that normalize both sides the same way, so formatting differences in stored
 * values do not defeat matching.
 */
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

public sealed partial class GestoresProductRepository : IGestoresProductRepository
{
    /// <summary>
    /// Returns the number of NFe plus NFCe rows inserted, or 0 when every normalized detail already
    /// has an equivalent row linked to this calculation.
    /// </summary>
    private static async Task<int> CompleteMissingIbsCbsDetailsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        long calcId,
        int cadastroBranch,
        IbsCbsNormalized normalized,
        CancellationToken cancellationToken)
    {
        // Takes the lock before any lookup so that two callers cannot both see a detail as missing
        // and both insert it. The key is the bare calculation id, the same key the ICMS path uses.
        await connection.ExecuteAsync(new CommandDefinition(
            "select pg_advisory_xact_lock(@LockKey)",
            new { LockKey = calcId },
            transaction,
            cancellationToken: cancellationToken));

        var inserted = 0;

        foreach (var nfeDetail in normalized.NfeDetails)
        {
            // A detail counts as present only when this calcId is among the equivalent ids found.
            // An identical row that belongs to another calculation does not stop the insert.
            var existing = await FindIbsCbsDetailEquivalentIdsAsync(connection, transaction, schemas, "cal_ibs_cbs_nfe", nfeDetail, cancellationToken);
            if (existing.Contains(calcId))
                continue;

            await InsertIbsCbsNfeDetailAsync(connection, transaction, schemas, calcId, cadastroBranch, nfeDetail, cancellationToken);
            inserted++;
        }

        foreach (var nfceDetail in normalized.NfceDetails)
        {
            var existing = await FindIbsCbsDetailEquivalentIdsAsync(connection, transaction, schemas, "cal_ibs_cbs_nfce", nfceDetail, cancellationToken);
            if (existing.Contains(calcId))
                continue;

            await InsertIbsCbsNfceDetailAsync(connection, transaction, schemas, calcId, cadastroBranch, nfceDetail, cancellationToken);
            inserted++;
        }

        return inserted;
    }

    /// <summary>
    /// Copies the detail into a new dictionary and adds the generated key columns, so the caller's
    /// dictionary is left as it was. The sequence is drawn per table and branch, and the row id is
    /// composed from the branch and that sequence.
    /// </summary>
    private static async Task InsertIbsCbsNfeDetailAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> detailValues,
        CancellationToken cancellationToken)
    {
        var sequence = await NextSequenceAsync(connection, transaction, "cal_ibs_cbs_nfe", cadastroBranch, cancellationToken);
        var values = new Dictionary<string, object?>(detailValues)
        {
            ["id_ibs_cbs_nfe"] = ComposeId(cadastroBranch, sequence),
            ["cod_ibs_cbs_nfe"] = sequence,
            ["id_calc_ibs_cbs"] = calcId,
            ["cod_filial"] = cadastroBranch
        };

        await InsertDynamicAsync(connection, transaction, schemas, "cal_ibs_cbs_nfe", values, cancellationToken);
    }

    /// <summary>
    /// Same as the NFe insert but aimed at cal_ibs_cbs_nfce with its own id and code columns. The
    /// sequence comes from that table's own counter.
    /// </summary>
    private static async Task InsertIbsCbsNfceDetailAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> detailValues,
        CancellationToken cancellationToken)
    {
        var sequence = await NextSequenceAsync(connection, transaction, "cal_ibs_cbs_nfce", cadastroBranch, cancellationToken);
        var values = new Dictionary<string, object?>(detailValues)
        {
            ["id_ibs_cbs_nfce"] = ComposeId(cadastroBranch, sequence),
            ["cod_ibs_cbs_nfce"] = sequence,
            ["id_calc_ibs_cbs"] = calcId,
            ["cod_filial"] = cadastroBranch
        };

        await InsertDynamicAsync(connection, transaction, schemas, "cal_ibs_cbs_nfce", values, cancellationToken);
    }

    /// <summary>
    /// Appends one SQL predicate and one parameter per comparable column, applying the same
    /// normalization to the column and the value. Columns in skip, compared without regard to case,
    /// or that HasColumn rejects for the table are left out, so the interpolated column names are
    /// limited to those the schema map holds.
    /// </summary>
    private static void AddComparisonPredicates(
        List<string> predicates,
        Dictionary<string, object?> parameters,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        string table,
        string alias,
        Dictionary<string, object?> normalized,
        IReadOnlyCollection<string> skip)
    {
        var skipped = new HashSet<string>(skip, StringComparer.OrdinalIgnoreCase);
        foreach (var (column, value) in OrderedComparisonEntries(table, normalized))
        {
            if (skipped.Contains(column) || !HasColumn(schemas, table, column))
                continue;

            // Parameter names come from the dictionary's current size, so several calls can share
            // one parameters dictionary. For example, with two entries already present the next
            // name is p_2.
            var paramName = $"p_{parameters.Count}";
            if (string.Equals(column, "tipo", StringComparison.OrdinalIgnoreCase))
            {
                // The operation type is mapped to its one-letter code on the column side and
                // normalized in C# on the value side. For example, a stored 'Entrada de
                // Transferencia' matches a value of 'T'.
                predicates.Add(IcmsOperationTypeSql($"{alias}.{column}") + $" = coalesce(@{paramName}::text, '')");
                parameters[paramName] = NormalizeIcmsOperationType(value?.ToString()) ?? string.Empty;
            }
            else if (string.Equals(column, "cfop", StringComparison.OrdinalIgnoreCase))
            {
                // Strips every non-digit from both sides, so a stored '5.102' equals a value of
                // 5102.
                predicates.Add($"coalesce(regexp_replace({alias}.{column}::text, '[^0-9]', '', 'g'), '') = coalesce(@{paramName}::text, '')");
                parameters[paramName] = OnlyDigits(value?.ToString()) ?? string.Empty;
            }
            else if (column.StartsWith("tp_cred", StringComparison.OrdinalIgnoreCase) || column.Contains("tipo_credito", StringComparison.OrdinalIgnoreCase))
            {
                // Credit-type columns are compared as digits padded to three places, so a stored
                // '1' equals '001'. An empty value pads to '000' on both sides.
                predicates.Add($"lpad(coalesce(regexp_replace({alias}.{column}::text, '[^0-9]', '', 'g'), ''), 3, '0') = lpad(coalesce(@{paramName}::text, ''), 3, '0')");
                parameters[paramName] = OptionalTextCode(value, 3) ?? string.Empty;
            }
            else if (string.Equals(column, "cst", StringComparison.OrdinalIgnoreCase) || string.Equals(column, "csosn", StringComparison.OrdinalIgnoreCase))
            {
                // CST and CSOSN codes get the same treatment of digits only, left-padded to three.
                // The value side is normalized by NormalizeTaxCode instead.
                predicates.Add($"lpad(coalesce(regexp_replace({alias}.{column}::text, '[^0-9]', '', 'g'), ''), 3, '0') = lpad(coalesce(@{paramName}::text, ''), 3, '0')");
                parameters[paramName] = NormalizeTaxCode(value?.ToString(), 3) ?? string.Empty;
            }
            else if (value is decimal)
            {
                // Decimals are compared after rounding to four places, with null treated as 0. As
                // a result, a NULL column matches a value of 0.
                predicates.Add($"round(coalesce({alias}.{column}, 0)::numeric, 4) = round(coalesce(@{paramName}::numeric, 0), 4)");
                parameters[paramName] = value;
            }
            else if (value is int or long)
            {
                // Integers are compared with NULL coalesced to 0, and the parameter is cast to
                // bigint.
                predicates.Add($"coalesce({alias}.{column}, 0) = coalesce(@{paramName}::bigint, 0)");
                parameters[paramName] = value;
            }
            else
            {
                // Any other value is compared as trimmed upper-case text, with NULL on either side
                // treated as an empty string.
                predicates.Add($"coalesce(trim(upper({alias}.{column}::text)), '') = coalesce(trim(upper(@{paramName}::text)), '')");
                parameters[paramName] = ToDbParameterValue(value);
            }
        }
    }

    /// <summary>
    /// Yields the entries of normalized, and so sets the order of predicates and parameter names.
    /// For fis_figura, the columns listed in PisCofinsComparisonOrder come first in that order, and
    /// the rest follow in dictionary order.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, object?>> OrderedComparisonEntries(string table, Dictionary<string, object?> normalized)
    {
        if (!string.Equals(table, "fis_figura", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var item in normalized)
                yield return item;
            yield break;
        }

        // Tracks what has already been yielded, ignoring case, so a key from the ordered list is
        // not emitted again in the second pass.
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in PisCofinsComparisonOrder)
        {
            if (!normalized.TryGetValue(column, out var value))
                continue;

            emitted.Add(column);
            yield return new KeyValuePair<string, object?>(column, value);
        }

        foreach (var item in normalized)
        {
            if (emitted.Add(item.Key))
                yield return item;
        }
    }

    /// <summary>
    /// Builds a SQL CASE that maps a text expression to a one-letter operation code. Full
    /// Portuguese words map to C, E, V, S, T, A, D or L. Any other single character passes through
    /// upper-cased, and anything else, including NULL, becomes an empty string.
    /// </summary>
    private static string IcmsOperationTypeSql(string expression)
        => $"""
            case
                when upper(trim(coalesce({expression}::text, ''))) in ('C', 'COMPRA') then 'C'
                when upper(trim(coalesce({expression}::text, ''))) in ('E', 'ENTRADA') then 'E'
                when upper(trim(coalesce({expression}::text, ''))) in ('V', 'VENDA') then 'V'
                when upper(trim(coalesce({expression}::text, ''))) in ('S', 'SAIDA') then 'S'
                when upper(trim(coalesce({expression}::text, ''))) in ('T', 'ENTRADA TRANSFERENCIA', 'ENTRADA DE TRANSFERENCIA', 'TRANSFERENCIA ENTRADA') then 'T'
                when upper(trim(coalesce({expression}::text, ''))) in ('A', 'SAIDA TRANSFERENCIA', 'SAIDA DE TRANSFERENCIA', 'SAIDA PARA TRANSFERENCIA', 'TRANSFERENCIA SAIDA') then 'A'
                when upper(trim(coalesce({expression}::text, ''))) in ('D', 'ENTRADA DEVOLUCAO', 'ENTRADA DE DEVOLUCAO', 'DEVOLUCAO ENTRADA') then 'D'
                when upper(trim(coalesce({expression}::text, ''))) in ('L', 'SAIDA DEVOLUCAO', 'SAIDA DE DEVOLUCAO', 'SAIDA PARA DEVOLUCAO', 'DEVOLUCAO SAIDA') then 'L'
                when length(upper(trim(coalesce({expression}::text, '')))) = 1 then upper(trim(coalesce({expression}::text, '')))
                else ''
            end
            """;

    /// <summary>
    /// Returns the first column of the first row. It gives null when there is no row or the value
    /// is SQL NULL.
    /// </summary>
    private static async Task<long?> ExecuteNullableLongAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        Dictionary<string, object?> parameters,
        CancellationToken cancellationToken)
        => await connection.ExecuteScalarAsync<long?>(new CommandDefinition(sql, parameters, transaction: transaction, cancellationToken: cancellationToken));

    /// <summary>
    /// Materializes every row's single long column into a list, so the caller gets no lazy
    /// enumeration.
    /// </summary>
    private static async Task<List<long>> ExecuteLongListAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        Dictionary<string, object?> parameters,
        CancellationToken cancellationToken)
        => (await connection.QueryAsync<long>(new CommandDefinition(sql, parameters, transaction: transaction, cancellationToken: cancellationToken))).ToList();

    /// <summary>
    /// Keeps only the keys in IcmsCoreComparisonColumns that the input holds. Absent columns are
    /// left out rather than set to null, and lookups in the result ignore case.
    /// </summary>
    private static Dictionary<string, object?> IcmsCoreComparison(Dictionary<string, object?> normalized)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in IcmsCoreComparisonColumns)
        {
            if (normalized.TryGetValue(column, out var value))
                result[column] = value;
        }
        return result;
    }

    /// <summary>
    /// The primary detail goes first unchanged. Each shared detail is normalized and then passed to
    /// ApplyConfiguredCfopToPrimary.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> BuildIcmsDetailSources(
        IReadOnlyList<IcmsTaxInfo> sharedDetails,
        Dictionary<string, object?> primary,
        int cadastroBranch,
        string cbenef,
        string? branchUf,
        IReadOnlyList<IcmsCfopRule> cfopRules)
    {
        var result = new List<Dictionary<string, object?>> { primary };
        foreach (var source in sharedDetails)
        {
            // The origin UF falls back from the source's origin to its destination, and then to
            // the branch UF.
            var ufOrigem = NormalizeUpper(source.UfOrigem) ?? NormalizeUpper(source.UfDestino) ?? branchUf;
            var normalized = NormalizeIcms(source, cadastroBranch, cbenef, ufOrigem);
            ApplyConfiguredCfopToPrimary(normalized, cfopRules);
            result.Add(normalized);
        }
        return result;
    }

    /// <summary>
    /// Flattens the CFOP expansion of every source into one list. Rows with the same IcmsDetailKey
    /// are dropped after the first, so earlier sources win.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> BuildDesiredIcmsDetails(
        IReadOnlyList<Dictionary<string, object?>> normalizedDetails,
        IReadOnlyList<IcmsCfopRule> cfopRules)
    {
        var details = new List<Dictionary<string, object?>>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in normalizedDetails)
        foreach (var detail in BuildIcmsDetails(source, cfopRules))
        {
            if (seen.Add(IcmsDetailKey(detail)))
                details.Add(detail);
        }

        return details;
    }

    /// <summary>
    /// Produces at most one ECF row per source. Sources for which BuildIcmsEcfDetail returns null
    /// are skipped, and the rest are de-duplicated by IcmsEcfDetailKey with the first one kept.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> BuildDesiredIcmsEcfDetails(
        IReadOnlyList<Dictionary<string, object?>> normalizedDetails,
        IReadOnlyList<IcmsCfopRule> cfopRules)
    {
        var details = new List<Dictionary<string, object?>>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in normalizedDetails)
        {
            var detail = BuildIcmsEcfDetail(source, cfopRules);
            if (detail is null)
                continue;

            if (seen.Add(IcmsEcfDetailKey(detail)))
                details.Add(detail);
        }

        return details;
    }

    /// <summary>
    /// Returns the total inserted across cal_icms_uf and calc_icms_ecf. Only rows whose key is
    /// missing are added, and rows already stored are never updated.
    /// </summary>
    private static async Task<int> CompleteMissingIcmsDetailsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        long calcId,
        int cadastroBranch,
        IReadOnlyList<Dictionary<string, object?>> normalizedDetails,
        IReadOnlyList<IcmsCfopRule> cfopRules,
        CancellationToken cancellationToken)
    {
        await LockIcmsDetailsAsync(connection, transaction, calcId, cancellationToken);

        var desiredDetails = BuildDesiredIcmsDetails(normalizedDetails, cfopRules);
        var existingKeys = await ReadExistingIcmsDetailKeysAsync(connection, transaction, calcId, cadastroBranch, cancellationToken);
        var inserted = 0;
        foreach (var detail in desiredDetails)
        {
            var key = IcmsDetailKey(detail);
            // Adding to existingKeys both tests for a stored row and records the new key. A later
            // desired detail with the same key is therefore skipped as well.
            if (!existingKeys.Add(key))
                continue;

            await InsertIcmsDetailAsync(connection, transaction, schemas, calcId, cadastroBranch, detail, cancellationToken);
            inserted++;
        }

        var desiredEcfDetails = BuildDesiredIcmsEcfDetails(normalizedDetails, cfopRules);
        // When no ECF details are wanted, the existing ECF rows are not read at all.
        if (desiredEcfDetails.Count > 0)
        {
            var existingEcfKeys = await ReadExistingIcmsEcfDetailKeysAsync(connection, transaction, calcId, cadastroBranch, cancellationToken);
            foreach (var detail in desiredEcfDetails)
            {
                var key = IcmsEcfDetailKey(detail);
                if (!existingEcfKeys.Add(key))
                    continue;

                await InsertIcmsEcfDetailAsync(connection, transaction, schemas, calcId, cadastroBranch, detail, cancellationToken);
                inserted++;
            }
        }

        return inserted;
    }

    private static async Task LockIcmsDetailsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long calcId,
        CancellationToken cancellationToken)
    {
        await connection.ExecuteAsync(new CommandDefinition(
            "select pg_advisory_xact_lock(@LockKey)",
            new { LockKey = calcId },
            transaction,
            cancellationToken: cancellationToken));
    }

    private static async Task<HashSet<string>> ReadExistingIcmsDetailKeysAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long calcId,
        int cadastroBranch,
        CancellationToken cancellationToken)
    {
        // The filter only counts active rows for this calculation and branch.
        var rows = await connection.QueryAsync<(object? Tipo, object? UfOrigem, object? UfDestino, object? Cfop)>(new CommandDefinition(
            """
            select tipo, uf_origem, uf_destino, cfop
            from cal_icms_uf
            where id_calc_icms = @CalcId
              and cod_filial = @CadastroBranch
              and coalesce(upper(nullif(trim(to_jsonb(cal_icms_uf)->>'sit'), '')), 'A') = 'A'
            """,
            new { CalcId = calcId, CadastroBranch = cadastroBranch },
            transaction,
            cancellationToken: cancellationToken));

        // Keys are built with the same IcmsDetailKey used for desired rows, so raw column values
        // must produce the same text as normalized ones to match.
        return rows.Select(row => IcmsDetailKey(row.Tipo, row.UfOrigem, row.UfDestino, row.Cfop)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static async Task<HashSet<string>> ReadExistingIcmsEcfDetailKeysAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long calcId,
        int cadastroBranch,
        CancellationToken cancellationToken)
    {
        // Reads the fields that make up the ECF key, with the same active-row rule as cal_icms_uf.
        var rows = await connection.QueryAsync<(object? ST, object? UfOrigem, object? Cfop, object? Cst, object? Csosn)>(new CommandDefinition(
            """
            select st, uf_origem, cfop, cst, csosn
            from calc_icms_ecf
            where id_calc_icms = @CalcId
              and cod_filial = @CadastroBranch
              and coalesce(upper(nullif(trim(to_jsonb(calc_icms_ecf)->>'sit'), '')), 'A') = 'A'
            """,
            new { CalcId = calcId, CadastroBranch = cadastroBranch },
            transaction,
            cancellationToken: cancellationToken));

        return rows.Select(row => IcmsEcfDetailKey(row.ST, row.UfOrigem, row.Cfop, row.Cst, row.Csosn)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the generated id, code, parent and branch columns straight into the given dictionary
    /// before inserting. The caller's detail therefore carries these values afterwards.
    /// </summary>
    private static async Task InsertIcmsDetailAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> detailValues,
        CancellationToken cancellationToken)
    {
        var sequence = await NextSequenceAsync(connection, transaction, "cal_icms_uf", cadastroBranch, cancellationToken);
        detailValues["id_calc_uf"] = ComposeId(cadastroBranch, sequence);
        detailValues["cod_calc_uf"] = sequence;
        detailValues["id_calc_icms"] = calcId;
        detailValues["cod_filial"] = cadastroBranch;
        await InsertDynamicAsync(connection, transaction, schemas, "cal_icms_uf", detailValues, cancellationToken);
    }

    /// <summary>
    /// Same as the cal_icms_uf insert, but it draws its sequence from calc_icms_ecf and fills that
    /// table's id and code columns.
    /// </summary>
    private static async Task InsertIcmsEcfDetailAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        long calcId,
        int cadastroBranch,
        Dictionary<string, object?> detailValues,
        CancellationToken cancellationToken)
    {
        var sequence = await NextSequenceAsync(connection, transaction, "calc_icms_ecf", cadastroBranch, cancellationToken);
        detailValues["id_calc_ecf"] = ComposeId(cadastroBranch, sequence);
        detailValues["cod_calc_ecf"] = sequence;
        detailValues["id_calc_icms"] = calcId;
        detailValues["cod_filial"] = cadastroBranch;
        await InsertDynamicAsync(connection, transaction, schemas, "calc_icms_ecf", detailValues, cancellationToken);
    }

    private static void ApplyConfiguredCfopToPrimary(
        Dictionary<string, object?> normalized,
        IReadOnlyList<IcmsCfopRule> cfopRules)
    {
        // A missing or blank origin UF leaves the detail untouched, even when a rule matches.
        var ufOrigem = normalized.TryGetValue("uf_origem", out var ufValue) ? NormalizeUpper(ufValue?.ToString()) : null;
        // The operation type defaults to 'V' when absent or when it cannot be normalized.
        var tipoOperacao = normalized.TryGetValue("tipo", out var tipoValue)
            ? NormalizeIcmsOperationType(tipoValue?.ToString()) ?? "V"
            : "V";
        var rule = FindCfopRule(cfopRules, normalized, tipoOperacao);
        if (rule is null || string.IsNullOrWhiteSpace(ufOrigem))
            return;

        // On a match the row becomes an intrastate row, with the destination set to the origin.
        // The CFOP is replaced by the digits of the rule's state CFOP.
        normalized["tipo"] = tipoOperacao;
        normalized["uf_origem"] = ufOrigem;
        normalized["uf_destino"] = ufOrigem;
        normalized["cfop"] = OnlyDigits(rule.CfopEstadual);
    }

    /// <summary>
    /// Expands one normalized detail into a row per matching rule and direction. When no rule
    /// matches, or no UF can be found, a single copy of the input is returned.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> BuildIcmsDetails(
        Dictionary<string, object?> normalized,
        IReadOnlyList<IcmsCfopRule> cfopRules)
    {
        var matchingRules = MatchingCfopRules(cfopRules, normalized).ToList();

        if (matchingRules.Count == 0)
            return [new Dictionary<string, object?>(normalized)];

        var originUf = NormalizeUpper(normalized.GetValueOrDefault("uf_origem")?.ToString())
            ?? NormalizeUpper(normalized.GetValueOrDefault("uf_destino")?.ToString());
        if (string.IsNullOrWhiteSpace(originUf))
            return [new Dictionary<string, object?>(normalized)];

        var details = new List<Dictionary<string, object?>>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rule in matchingRules)
        {
            // Rules whose type cannot be normalized produce no rows.
            var tipo = NormalizeIcmsOperationType(rule.Tipo);
            if (string.IsNullOrWhiteSpace(tipo))
                continue;

            // Every usable rule yields the intrastate row, from origin to origin with the state
            // CFOP.
            AddIcmsDetail(details, seen, normalized, tipo, originUf, originUf, rule.CfopEstadual);

            var cfopInterestadual = OnlyDigits(rule.CfopInterestadual);
            if (string.IsNullOrWhiteSpace(cfopInterestadual))
                continue;

            // An interstate CFOP adds a second row using "OT" for the other state. Incoming rules
            // put OT as the origin, and others put it as the destination. For example, with origin
            // SP, an outgoing type V rule and CFOPs 5102 and 6102, the rows are V|SP|SP|5102 and
            // V|SP|OT|6102.
            if (ResolveOperationDirection(rule) == IcmsOperationDirection.Incoming)
                AddIcmsDetail(details, seen, normalized, tipo, "OT", originUf, cfopInterestadual);
            else
                AddIcmsDetail(details, seen, normalized, tipo, originUf, "OT", cfopInterestadual);
        }

        // If every rule was skipped, the unexpanded copy is returned, so the result is never
        // empty.
        return details.Count > 0 ? details : [new Dictionary<string, object?>(normalized)];
    }

    /// <summary>
    /// Adds a copy of the source with the four key fields overridden. It skips blank CFOPs or
    /// types, and any combination already in seen.
    /// </summary>
    private static void AddIcmsDetail(
        List<Dictionary<string, object?>> details,
        HashSet<string> seen,
        Dictionary<string, object?> source,
        string tipo,
        string ufOrigem,
        string ufDestino,
        string cfop)
    {
        var normalizedCfop = OnlyDigits(cfop);
        if (string.IsNullOrWhiteSpace(normalizedCfop))
            return;

        var normalizedTipo = NormalizeIcmsOperationType(tipo);
        if (string.IsNullOrWhiteSpace(normalizedTipo))
            return;

        // This local key uses normalized type and CFOP plus the UFs as given, so it de-duplicates
        // within one expansion only. Cross-source de-duplication is left to IcmsDetailKey.
        var key = $"{normalizedTipo}|{ufOrigem}|{ufDestino}|{normalizedCfop}";
        if (!seen.Add(key))
            return;

        var detail = new Dictionary<string, object?>(source)
        {
            ["tipo"] = normalizedTipo,
            ["uf_origem"] = ufOrigem,
            ["uf_destino"] = ufDestino,
            ["cfop"] = normalizedCfop
        };

        details.Add(detail);
    }
}
