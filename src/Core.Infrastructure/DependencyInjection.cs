/*
 * Registers the infrastructure services with the dependency-injection container in one chainable
 * extension call. The settings store, the certificate store, the fiscal description service and
 * the import batch store are singletons. Three clients are typed HTTP clients created through
 * AddHttpClient. The Gestores sequence, import and product services are scoped.
 */
namespace Core.Infrastructure;

using Core.Application.Abstractions;
using Core.Application.Products;
using Core.Infrastructure.Gestores;
using Core.Infrastructure.Imports;
using Core.Infrastructure.MixFiscal;
using Core.Infrastructure.One;
using Core.Infrastructure.RemoteEngine;
using Core.Infrastructure.Settings;
using Microsoft.Extensions.DependencyInjection;

public static class DependencyInjection
{
    public static IServiceCollection AddCoreInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<ICoreSettingsStore, FileCoreSettingsStore>();
        services.AddSingleton<ISefazGtinCertificateStore, SefazGtinCertificateStore>();
        services.AddSingleton<FiscalDescriptionService>();
        services.AddHttpClient<IMixFiscalConsultaClient, MixFiscalConsultaClient>();
        services.AddHttpClient<IOneCoreClient, OneCoreClient>();
        services.AddHttpClient<IRemoteEngineJobClient, RemoteEngineJobClient>();
        services.AddScoped<IGestoresSequenceService, GestoresSequenceService>();
        services.AddScoped<IGestoresImportRepository, GestoresImportRepository>();
        // The file-backed batch store is a singleton, so every scope shares one instance, unlike
        // the scoped Gestores repositories registered around it.
        services.AddSingleton<IImportBatchStore, FileImportBatchStore>();
        services.AddScoped<IGestoresProductRepository, GestoresProductRepository>();
        return services;
    }
}
