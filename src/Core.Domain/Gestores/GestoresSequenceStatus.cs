/*
 * Outcome of a seg_tabela counter check; the example program stops when Valid is false and lists
 * MissingTables.
 */
namespace Core.Domain.Gestores;

public sealed record GestoresSequenceStatus(
    int OperationalBranch,
    int CadastroBranch,
    bool SharedCadastro,
    bool Valid,
    IReadOnlyList<string> RequiredTables,
    IReadOnlyList<string> MissingTables);
