// A host's part and no more: joins the services, saves the settings it is given, then looks a
// product up at MixFiscal and registers it in Gestores.
using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Core.Domain.Products;
using Core.Domain.Settings;
using Core.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

var options = new Dictionary<string, string>();
var query = string.Empty;
// Each "--name" followed by another argument becomes an option, and a later duplicate overwrites
// the earlier one. Any other argument, including a trailing "--name" with nothing after it,
// replaces the query, so the last bare argument wins. Example: "--branch 3 789" gives
// options["branch"] = "3" and query "789".
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
        options[args[i][2..]] = args[++i];
    else
        query = args[i];
}

// A required option throws ArgumentException only when it is first read, so a missing one surfaces
// while the settings object is built, before SaveAsync runs; --gestores-password is the one option
// read with a default.
string Option(string name) => options.TryGetValue(name, out var value) ? value : throw new ArgumentException($"Informe --{name}.");
var cancellationToken = CancellationToken.None;

using var provider = new ServiceCollection().AddCoreInfrastructure().BuildServiceProvider();
using var scope = provider.CreateScope();
var services = scope.ServiceProvider;

var store = services.GetRequiredService<ICoreSettingsStore>();
// Settings are saved first and then read back, so the rest of the run, including settings.Tax,
// uses what GetAsync returns rather than this object; int.Parse throws on a non-numeric --branch.
await store.SaveAsync(new CoreSettings
{
    MixFiscal = new MixFiscalSettings { BaseUrl = Option("mixfiscal-url"), Token = Option("mixfiscal-token") },
    Gestores = new GestoresSettings
    {
        ConnectionXmlPath = Option("conexao"),
        Password = options.GetValueOrDefault("gestores-password", string.Empty),
        Branch = int.Parse(Option("branch")),
    },
}, cancellationToken);
var settings = await store.GetAsync(cancellationToken);

var sequences = services.GetRequiredService<IGestoresSequenceService>();
// The resolved cadastro branch is copied into a new GestoresSettings through with, and that copy,
// not settings.Gestores, is used for validation, branch listing, registration and the read-back.
var resolution = await sequences.ResolveCadastroBranchAsync(settings.Gestores, 0, cancellationToken);
var gestores = settings.Gestores with { CadastroBranch = resolution.CadastroBranch };
var counters = await sequences.ValidateSequencesAsync(gestores, 0, GestoresSequenceTables.ProductRegistrationRequired, cancellationToken);
Console.WriteLine($"Filial {resolution.OperationalBranch}, cadastro na filial {resolution.CadastroBranch}.");
// Missing seg_tabela counters end the run with exit code 1 before MixFiscal is queried.
if (!counters.Valid)
{
    Console.WriteLine("Faltam contadores em seg_tabela: " + string.Join(", ", counters.MissingTables));
    return 1;
}

var repository = services.GetRequiredService<IGestoresProductRepository>();
// Single throws unless exactly one listed branch has the operational code; that branch's UF and
// CNPJ go into the lookup.
var branch = (await repository.ListBranchesAsync(gestores, cancellationToken)).Single(item => item.Code == resolution.OperationalBranch);
var product = await services.GetRequiredService<IMixFiscalConsultaClient>().LookupProductAsync(
    settings.MixFiscal,
    new ProductLookupRequest { Query = query, UfSaida = branch.Uf, CnpjEmpresa = branch.Cnpj },
    cancellationToken);
if (product is null)
{
    Console.WriteLine($"A MixFiscal nao encontrou o produto {query}.");
    return 1;
}

Console.WriteLine($"MixFiscal: {product.Barcode} {product.Description}");
Console.WriteLine($"  {product.Icms.Description} | {product.PisCofins.Description} | {product.IbsCbs.Description}");

var result = await repository.RegisterProductAsync(gestores, new ProductRegistrationOptions
{
    Product = product,
    DefaultGroup = "GERAL",
    DefaultSubgroup = "GERAL",
    IcmsCfopRules = settings.Tax.IcmsCfopRules,
    AuditGestoresUserId = int.Parse(Option("audit-user-id")),
}, cancellationToken);
Console.WriteLine(result.Message);
foreach (var action in result.Actions)
    Console.WriteLine("  - " + action);
foreach (var warning in result.Warnings)
    Console.WriteLine("  ! " + warning);

// The product is read back by the MixFiscal barcode whether or not registration succeeded, so this
// report also runs after a failure.
var registered = await repository.GetByBarcodeAsync(product.Barcode, gestores, cancellationToken);
Console.WriteLine($"Gestores: {registered.Status} Id {registered.ProductId}, codigo {registered.ProductCode}: {registered.Description} ({registered.Setor}/{registered.Categoria}, {registered.Unit}), NCM {registered.Ncm}");
Console.WriteLine($"  {registered.IcmsDescription} | {registered.PisCofinsDescription} | {registered.IbsCbsDescription} | foto: {(registered.ImageBase64.Length > 0 ? registered.ImageMimeType : "nenhuma")}");
// Exit code 0 only when registration reports success.
return result.Success ? 0 : 1;
