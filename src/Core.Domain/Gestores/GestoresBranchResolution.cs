/*
 * Result of resolving an operational branch to its cadastro branch, with the SharedCadastro flag.
 */
namespace Core.Domain.Gestores;

public sealed record GestoresBranchResolution(int OperationalBranch, int CadastroBranch, bool SharedCadastro);
