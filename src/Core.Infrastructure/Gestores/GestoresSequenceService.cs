/*
 * Works out which branch holds the shared registrations for an operational branch and checks that
 * seg_tabela has a counter row for each required table at that branch. ValidateSequencesAsync
 * first calls ResolveCadastroBranchAsync, which opens and disposes its own connection, then opens
 * a second connection for the counter check.
 */
using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

public sealed class GestoresSequenceService : IGestoresSequenceService
{
    /// <summary>
    /// An operationalBranch of 0 means settings.Branch is used. Without a link row the branch
    /// registers for itself. Example: settings.Branch 5 linked to 2 gives (5, 2, SharedCadastro
    /// true), and an unlinked branch 5 gives (5, 5, false).
    /// </summary>
    public async Task<GestoresBranchResolution> ResolveCadastroBranchAsync(GestoresSettings settings, int operationalBranch, CancellationToken cancellationToken)
    {
        var branch = operationalBranch == 0 ? settings.Branch : operationalBranch;

        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        const string sql = """
select cd.cod_filial
from cad_filiais_compartilhar_dados cd
where cd.filial_comp = @Branch
limit 1
""";

        var cadastroBranch = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
            sql,
            new { Branch = branch },
            cancellationToken: cancellationToken));

        var resolvedCadastroBranch = cadastroBranch ?? branch;

        return new GestoresBranchResolution(
            OperationalBranch: branch,
            CadastroBranch: resolvedCadastroBranch,
            SharedCadastro: resolvedCadastroBranch != branch);
    }

    public async Task<GestoresSequenceStatus> ValidateSequencesAsync(
        GestoresSettings settings,
        int operationalBranch,
        IReadOnlyList<string> tables,
        CancellationToken cancellationToken)
    {
        var resolution = await ResolveCadastroBranchAsync(settings, operationalBranch, cancellationToken);

        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        // Blank names are dropped, the rest are trimmed, and case-insensitive duplicates are
        // removed, keeping the first spelling. An empty list sends an empty array, finds no rows
        // and reports valid. Example: [" est_marca", "EST_MARCA", "est_grupo"] gives required
        // [est_marca, est_grupo]; if only est_marca has a row, missing is [est_grupo] and the flag
        // is false.
        var required = tables
            .Where(table => !string.IsNullOrWhiteSpace(table))
            .Select(table => table.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        const string sql = """
select tabela
from seg_tabela
where cod_filial = @CadastroBranch
  and tabela = any(@Tables)
""";

        var rows = await connection.QueryAsync<string>(new CommandDefinition(
            sql,
            new { resolution.CadastroBranch, Tables = required },
            cancellationToken: cancellationToken));

        var existing = rows.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = required.Where(table => !existing.Contains(table)).ToArray();

        return new GestoresSequenceStatus(
            resolution.OperationalBranch,
            resolution.CadastroBranch,
            resolution.SharedCadastro,
            missing.Length == 0,
            required,
            missing);
    }
}
