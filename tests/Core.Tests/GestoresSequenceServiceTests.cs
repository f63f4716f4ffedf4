/*
 * Checks how the sequence service maps an operational branch to its registration branch, and how
 * it cleans a list of counter tables before checking each one, using the seeded database of the
 * class fixture.
 */
using Core.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

public class GestoresSequenceServiceTests(GestoresDatabase database) : IClassFixture<GestoresDatabase>
{
    private readonly IGestoresSequenceService _service = TestHost.Create(out _).CreateScope().ServiceProvider.GetRequiredService<IGestoresSequenceService>();

    [Fact]
    public async Task ResolvesTheRegistrationBranch()
    {
        // Branch 2 resolves to registration branch 1 and counts as shared, branch 1 is its own,
        // and passing 0 falls back to Settings.Branch (here 2).
        var linked = await _service.ResolveCadastroBranchAsync(database.Settings, 2, CancellationToken.None);
        var own = await _service.ResolveCadastroBranchAsync(database.Settings, 1, CancellationToken.None);
        var fromSettings = await _service.ResolveCadastroBranchAsync(database.Settings with { Branch = 2 }, 0, CancellationToken.None);

        Assert.Equal((2, 1, true), (linked.OperationalBranch, linked.CadastroBranch, linked.SharedCadastro));
        Assert.Equal((1, 1, false), (own.OperationalBranch, own.CadastroBranch, own.SharedCadastro));
        Assert.Equal((2, 1, true), (fromSettings.OperationalBranch, fromSettings.CadastroBranch, fromSettings.SharedCadastro));
    }

    [Fact]
    public async Task ValidateSequencesCleansTheListAndNamesTablesWithoutACounter()
    {
        var status = await _service.ValidateSequencesAsync(
            database.Settings,
            2,
            [" est_marca", "EST_MARCA", " ", "est_grupo", "est_sem_contador"],
            CancellationToken.None);

        Assert.Equal(["est_marca", "est_grupo", "est_sem_contador"], status.RequiredTables);
        Assert.Equal(["est_sem_contador"], status.MissingTables);
        Assert.False(status.Valid);
        Assert.Equal(1, status.CadastroBranch);
    }
}
