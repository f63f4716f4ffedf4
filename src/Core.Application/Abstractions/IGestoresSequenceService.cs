/*
 * Resolves the cadastro branch for an operational branch and checks named tables for sequence
 * counters; the example program feeds the resolved branch into validation.
 */
using Core.Domain.Gestores;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IGestoresSequenceService
{
    Task<GestoresBranchResolution> ResolveCadastroBranchAsync(GestoresSettings settings, int operationalBranch, CancellationToken cancellationToken);

    Task<GestoresSequenceStatus> ValidateSequencesAsync(
        GestoresSettings settings,
        int operationalBranch,
        IReadOnlyList<string> tables,
        CancellationToken cancellationToken);
}
