using Core.Application.Abstractions;

namespace Core.Infrastructure.Imports;

// Registered by AddCoreInfrastructure; no code in this source calls it yet.
public sealed class GestoresImportRepository : IGestoresImportRepository
{
}
