/*
 * Reads from and writes to a PostgreSQL ERP database through Dapper, and each public method opens
 * its own connection from the settings' connection string. Validation checks that the required
 * sequence rows exist in seg_tabela for the registration branch, and the listing methods return
 * active branches and brands. RegisterProductAsync drives the main path: it sets
 * CurrentAuditUser.Value, opens one transaction and loads the column sets of the target tables. It
 * then ensures the group, subgroup, brand, unit and tax records, borrows tax ids from a similar
 * product when some are missing, and writes the product, price, stock and photo before committing.
 */
using System.Data;
using System.Text.Json;
using Core.Application.Abstractions;
using Core.Domain.Products;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

public sealed partial class GestoresProductRepository(IHttpClientFactory httpClientFactory) : IGestoresProductRepository
{
    private const string DefaultAuditUser = "Core";

    /// <summary>
    /// Reports which entries of RequiredSequences have no seg_tabela row for
    /// settings.CadastroBranch. The lookup set ignores case, so "EST_GRUPO" in the database matches
    /// "est_grupo". The status is valid only when nothing is missing, and any exception is returned
    /// as a status instead of being thrown.
    /// </summary>
    public async Task<GestoresStatus> ValidateAsync(GestoresSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = new NpgsqlConnection(settings.ToConnectionString());
            await connection.OpenAsync(cancellationToken);

            // Npgsql sends the array as a PostgreSQL array parameter, so "= any(@Tables)" matches
            // every required name in a single round trip.
            var existing = (await connection.QueryAsync<string>(
                """
                select tabela
                from seg_tabela
                where cod_filial = @CadastroBranch
                  and tabela = any(@Tables)
                """,
                new { settings.CadastroBranch, Tables = RequiredSequences })).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var missing = RequiredSequences.Where(table => !existing.Contains(table)).ToArray();
            return new GestoresStatus(missing.Length == 0, "Conexao Gestores validada.", missing);
        }
        catch (Exception ex)
        {
            // None of the sequences could be confirmed, so the failed status lists every required
            // sequence as missing and carries the exception message.
            return new GestoresStatus(false, ex.Message, RequiredSequences);
        }
    }

    /// <summary>
    /// Returns branches whose data_ex is null, ordered by cod_filial. Any failure is rethrown as
    /// InvalidOperationException with the original exception kept as the inner exception.
    /// </summary>
    public async Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(GestoresSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = new NpgsqlConnection(settings.ToConnectionString());
            await connection.OpenAsync(cancellationToken);

            // Name prefers the trimmed fantasia, then razao_social, then "Filial <code>", and
            // LegalName tries the first two in the reverse order. Cnpj keeps only digits, so
            // "12.345.678/0001-90" becomes "12345678000190". The regime and sit values are read
            // through to_jsonb, so a column that does not exist yields null instead of a SQL
            // error: TaxRegime falls through to '', and a missing or blank sit counts as active
            // 'A'.
            var branches = await connection.QueryAsync<ProductBranch>(new CommandDefinition(
                """
                select
                    cod_filial as Code,
                    coalesce(nullif(trim(fantasia), ''), nullif(trim(razao_social), ''), 'Filial ' || cod_filial::text) as Name,
                    coalesce(nullif(trim(razao_social), ''), nullif(trim(fantasia), ''), 'Filial ' || cod_filial::text) as LegalName,
                    regexp_replace(coalesce(cnpj, ''), '[^0-9]', '', 'g') as Cnpj,
                    coalesce(cidade, '') as City,
                    coalesce(uf, '') as Uf,
                    coalesce(
                        nullif(to_jsonb(cad_filiais)->>'crt', ''),
                        nullif(to_jsonb(cad_filiais)->>'regime_tributario', ''),
                        nullif(to_jsonb(cad_filiais)->>'cod_regime_tributario', ''),
                        nullif(to_jsonb(cad_filiais)->>'regime', ''),
                        ''
                    ) as TaxRegime
                from cad_filiais
                where data_ex is null
                  and coalesce(upper(nullif(trim(to_jsonb(cad_filiais)->>'sit'), '')), 'A') = 'A'
                order by cod_filial
                """,
                cancellationToken: cancellationToken));

            return branches.ToArray();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Nao foi possivel carregar as filiais do Gestores: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Copies the lookup row field by field. The three JSON tax columns are turned into text maps
    /// by ReadJsonTextMap, so malformed or empty JSON gives empty maps instead of failing.
    /// </summary>
    private static ProductGestoresInfo ToProductGestoresInfo(ProductGestoresLookupRow row)
    {
        return new ProductGestoresInfo
        {
            Exists = row.Exists,
            ProductId = row.ProductId,
            ProductCode = row.ProductCode,
            Inactive = row.Inactive,
            Barcode = row.Barcode,
            Description = row.Description,
            Ncm = row.Ncm,
            Cest = row.Cest,
            Setor = row.Setor,
            Categoria = row.Categoria,
            Unit = row.Unit,
            Brand = row.Brand,
            IcmsExcluded = row.IcmsExcluded,
            PisCofinsExcluded = row.PisCofinsExcluded,
            IbsCbsExcluded = row.IbsCbsExcluded,
            IcmsDescription = row.IcmsDescription,
            PisCofinsDescription = row.PisCofinsDescription,
            IbsCbsDescription = row.IbsCbsDescription,
            Icms = ReadJsonTextMap(row.IcmsJson),
            PisCofins = ReadJsonTextMap(row.PisCofinsJson),
            IbsCbs = ReadJsonTextMap(row.IbsCbsJson),
            Status = row.Status,
            ImageBase64 = row.ImageBase64,
            ImageMimeType = row.ImageMimeType
        };
    }

    /// <summary>
    /// Flattens a JSON object into a map of strings with case-insensitive keys. It returns an empty
    /// map for null or whitespace input, for a root that is not an object, and for unparsable JSON.
    /// Example: {"cst":"00","aliq":18.5,"ativo":true,"x":null} gives cst=00, aliq=18.5, ativo=true
    /// and x="".
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadJsonTextMap(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, string>();
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, string>();
            }

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Strings lose their quotes, numbers keep their raw text (18.50 stays "18.50"),
                // and nested arrays or objects are stored as raw JSON. A key repeated under
                // different case overwrites the earlier value.
                result[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
                    JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                    JsonValueKind.Number => property.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => property.Value.GetRawText()
                };
            }

            return result;
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Lists the active brands of settings.CadastroBranch ordered by upper-cased description, then
    /// code. A blank description is shown as "Marca &lt;code&gt;". Unlike ListBranchesAsync,
    /// exceptions propagate unwrapped.
    /// </summary>
    public async Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(GestoresSettings settings, CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        var brands = await connection.QueryAsync<ProductBrand>(new CommandDefinition(
            """
            select
                id_marca as Id,
                cod_marca as Code,
                coalesce(nullif(trim(desc_marca), ''), 'Marca ' || cod_marca::text) as Description
            from est_marca
            where cod_filial = @CadastroBranch
              and coalesce(upper(nullif(trim(to_jsonb(est_marca)->>'sit'), '')), 'A') = 'A'
            order by upper(coalesce(desc_marca, '')), cod_marca
            """,
            new { settings.CadastroBranch },
            cancellationToken: cancellationToken));

        return brands.ToArray();
    }

    /// <summary>
    /// Registers or corrects one product inside a single transaction and reports the outcome as a
    /// result object. The actions list collects the steps taken and the warnings list collects the
    /// fallbacks used.
    /// </summary>
    public async Task<ProductRegistrationResult> RegisterProductAsync(
        GestoresSettings settings,
        ProductRegistrationOptions options,
        CancellationToken cancellationToken)
    {
        var actions = new List<string>();
        var warnings = new List<string>();
        // The previous audit user is saved so that the finally block can restore it whether the
        // registration succeeds or fails.
        var previousAuditUser = CurrentAuditUser.Value;

        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);
        // The audit user is resolved on the open connection before the transaction begins. A
        // failure here, or while opening the connection, happens outside the try and propagates as
        // an exception rather than a failed result.
        var auditUser = await ResolveAuditUserAsync(connection, options, cancellationToken);
        CurrentAuditUser.Value = auditUser;

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // The column sets are loaded inside the transaction first, because every later insert
            // receives them.
            var schemas = await LoadSchemasAsync(connection, transaction, cancellationToken);
            var product = options.Product;
            var barcode = ResolveBarcode(product.Barcode, product.Query);
            var currentProductId = await FindProductIdAsync(connection, transaction, settings, barcode, cancellationToken);
            var productExists = currentProductId.HasValue;
            // A new product always gets a group, subgroup and brand. An existing product gets them
            // only when the matching option is set; otherwise the id stays null. Example: an
            // existing product with UpdateBrand false gets brandId = null.
            var shouldUpdateGroupSubgroup = !productExists || options.UpdateGroupSubgroup;
            var shouldUpdateBrand = !productExists || options.UpdateBrand;
            // The group description is the Coalesce of product.Setor and options.DefaultGroup.
            var groupId = shouldUpdateGroupSubgroup
                ? await EnsureGroupAsync(connection, transaction, schemas, settings, Coalesce(product.Setor, options.DefaultGroup), actions, cancellationToken)
                : null;
            // The subgroup is looked up under the groupId just resolved, so the same subgroup name
            // under two groups gives two separate rows.
            var subgroupId = shouldUpdateGroupSubgroup
                ? await EnsureSubgroupAsync(connection, transaction, schemas, settings, groupId, Coalesce(product.Categoria, options.DefaultSubgroup), actions, cancellationToken)
                : null;
            var brandId = shouldUpdateBrand
                ? await EnsureBrandAsync(connection, transaction, schemas, settings, options.BrandId, options.Brand, actions, cancellationToken)
                : null;
            // The unit is ensured for new and existing products alike.
            var unitId = await EnsureUnitAsync(connection, transaction, schemas, settings, product.Unit, actions, cancellationToken);
            // Both lookups use settings.Branch, the operating branch, and not CadastroBranch. A
            // missing stock location throws here, which rolls everything back.
            var stockLocationId = await LoadPrimaryStockLocationIdAsync(connection, transaction, settings.Branch, cancellationToken);
            var branchUf = await LoadBranchUfAsync(connection, transaction, settings.Branch, cancellationToken);

            var icmsId = await EnsureIcmsAsync(
                connection,
                transaction,
                schemas,
                settings,
                options.IcmsCfopRules,
                product.Icms,
                options.IcmsDetails,
                product.Cbenef,
                branchUf,
                actions,
                cancellationToken);
            var figureId = await EnsurePisCofinsAsync(connection, transaction, schemas, settings, product.PisCofins, actions, cancellationToken);
            var ibsCbsId = await EnsureIbsCbsAsync(connection, transaction, schemas, settings, product.IbsCbs, options.IbsCbsDetails, branchUf, actions, cancellationToken);

            // When any of the three tax ids is missing, the ids are borrowed from a representative
            // product. ??= fills only the ids that are still null, so an id ensured from the
            // product's own data is never overwritten.
            if (icmsId is null || figureId is null || ibsCbsId is null)
            {
                var representativeTaxReference = await ResolveTaxReferenceAsync(connection, transaction, settings, product, barcode, cancellationToken);
                if (representativeTaxReference is not null)
                {
                    icmsId ??= representativeTaxReference.IcmsId;
                    figureId ??= representativeTaxReference.FigureId;
                    ibsCbsId ??= representativeTaxReference.IbsCbsId;
                    warnings.Add(representativeTaxReference.Warning);
                    actions.Add($"Tributação reaproveitada do produto {representativeTaxReference.ProductCode} - {representativeTaxReference.Description}.");
                }
            }

            // ICMS and PIS/COFINS are mandatory, but IBS/CBS may remain null and the product is
            // still written.
            if (icmsId is null || figureId is null)
            {
                throw new InvalidOperationException("Não foi possível cadastrar com segurança: a MixFiscal não retornou tributação completa e o CORE não encontrou produto parecido no Gestores para reaproveitar ICMS e PIS/COFINS. Se houvesse um certificado A1 configurado, o CORE poderia tentar consultar o GTIN oficial da SEFAZ/SVRS antes de pedir o cadastro manual. O cadastro precisa ser revisado manualmente.");
            }

            var persistence = await InsertOrUpdateProductAsync(
                connection,
                transaction,
                schemas,
                settings,
                options,
                currentProductId,
                groupId,
                subgroupId,
                brandId,
                unitId,
                stockLocationId,
                icmsId,
                figureId,
                ibsCbsId,
                actions,
                cancellationToken);

            // The price, stock and photo steps all use the id returned by persistence. The stock
            // step is told the product is new only when no row existed before.
            await EnsureProductPriceAsync(connection, transaction, schemas, settings, options, persistence.ProductId, actions, cancellationToken);
            await EnsureProductStockAsync(
                connection,
                transaction,
                schemas,
                settings,
                options,
                persistence.ProductId,
                isNewProduct: !persistence.AlreadyExisted,
                actions,
                cancellationToken);
            await EnsureProductPhotoAsync(connection, transaction, schemas, settings, options, persistence.ProductId, actions, warnings, cancellationToken);

            // The commit happens only after every step succeeds, and the message depends on
            // whether the product was corrected or created.
            await transaction.CommitAsync(cancellationToken);
            var message = persistence.AlreadyExisted ? "Produto corrigido no Gestores." : "Produto cadastrado no Gestores.";
            return new ProductRegistrationResult(true, persistence.ProductId, message, actions, warnings);
        }
        catch (Exception ex)
        {
            // The rollback undoes every insert, yet the returned actions still list the steps
            // recorded before the failure. FriendlyRegistrationError turns the exception into the
            // result message.
            await transaction.RollbackAsync(cancellationToken);
            return new ProductRegistrationResult(false, null, FriendlyRegistrationError(ex), actions, warnings);
        }
        finally
        {
            CurrentAuditUser.Value = previousAuditUser;
        }
    }

    /// <summary>
    /// Maps each listed table to its set of column names in the public schema, with
    /// case-insensitive table and column names. A table that does not exist in the database gets no
    /// key; EnsureBrandAsync and EnsureUnitAsync test for this to skip their work.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, HashSet<string>>> LoadSchemasAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Dapper fills the tuple by column position, so table_name must stay first and column_name
        // second.
        var rows = await connection.QueryAsync<(string TableName, string ColumnName)>(new CommandDefinition(
            """
            select table_name, column_name
            from information_schema.columns
            where table_schema = 'public'
              and table_name = any(@Tables)
            """,
            new
            {
                Tables = new[]
                {
                    "est_produto",
                    "est_produto_foto",
                    "est_produto_preco",
                    "est_estoque",
                    "est_grupo",
                    "est_subgrupo",
                    "est_marca",
                    "cad_unidade",
                    "est_local_estoque",
                    "cal_icms",
                    "cal_icms_uf",
                    "calc_icms_ecf",
                    "fis_figura",
                    "cal_ibs_cbs",
                    "cal_ibs_cbs_nfe",
                    "cal_ibs_cbs_nfce"
                }
            },
            transaction: transaction,
            cancellationToken: cancellationToken));

        return rows
            .GroupBy(row => row.TableName)
            .ToDictionary(group => group.Key, group => group.Select(row => row.ColumnName).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the id of an active group of CadastroBranch whose trimmed description matches
    /// ignoring case, so " bebidas" matches "BEBIDAS". Otherwise it creates one with the next
    /// est_grupo code and an id built by ComposeId from the branch and that code.
    /// </summary>
    private static async Task<long?> EnsureGroupAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        string description,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        var existing = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            select id_grupo
            from est_grupo
            where cod_filial = @CadastroBranch
              and upper(trim(desc_grupo)) = upper(trim(@Description))
              and coalesce(upper(nullif(trim(to_jsonb(est_grupo)->>'sit'), '')), 'A') = 'A'
            limit 1
            """,
            new { settings.CadastroBranch, Description = description },
            transaction: transaction,
            cancellationToken: cancellationToken));
        if (existing is not null)
        {
            return existing;
        }

        // A sequence number is taken only when an insert is actually needed.
        var nextCode = await NextSequenceAsync(connection, transaction, "est_grupo", settings.CadastroBranch, cancellationToken);
        var id = ComposeId(settings.CadastroBranch, nextCode);
        await InsertDynamicAsync(connection, transaction, schemas, "est_grupo", new Dictionary<string, object?>
        {
            ["id_grupo"] = id,
            ["cod_filial"] = settings.CadastroBranch,
            ["cod_grupo"] = nextCode,
            ["desc_grupo"] = description,
            ["custo_operacional"] = 0
        }, cancellationToken);
        actions.Add($"Grupo cadastrado: {description}");
        return id;
    }

    /// <summary>
    /// Matches a subgroup by branch, group id and description. This lookup has no sit filter, so an
    /// inactive subgroup with the same name is matched too.
    /// </summary>
    private static async Task<long?> EnsureSubgroupAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        long? groupId,
        string description,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        var existing = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            select id_subgrupo
            from est_subgrupo
            where cod_filial = @CadastroBranch
              and id_grupo = @GroupId
              and upper(trim(desc_subgrupo)) = upper(trim(@Description))
            limit 1
            """,
            new { settings.CadastroBranch, GroupId = groupId, Description = description },
            transaction: transaction,
            cancellationToken: cancellationToken));
        if (existing is not null)
        {
            return existing;
        }

        var nextCode = await NextSequenceAsync(connection, transaction, "est_subgrupo", settings.CadastroBranch, cancellationToken);
        var id = ComposeId(settings.CadastroBranch, nextCode);
        await InsertDynamicAsync(connection, transaction, schemas, "est_subgrupo", new Dictionary<string, object?>
        {
            ["id_subgrupo"] = id,
            ["id_grupo"] = groupId,
            ["cod_filial"] = settings.CadastroBranch,
            ["cod_subgrupo"] = nextCode,
            ["desc_subgrupo"] = description,
            ["custo_operacional"] = 0
        }, cancellationToken);
        actions.Add($"Subgrupo cadastrado: {description}");
        return id;
    }

    /// <summary>
    /// The brand is resolved in order. If the est_marca table is absent, it returns null. An
    /// explicit brandId is used only when it is active and belongs to CadastroBranch. A blank
    /// description means no brand. Otherwise it matches by description or creates a new brand.
    /// Example: brandId 5 from another branch with description "ACME" falls through to the lookup
    /// by "ACME".
    /// </summary>
    private static async Task<long?> EnsureBrandAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        long? brandId,
        string description,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        if (!schemas.ContainsKey("est_marca"))
        {
            return null;
        }

        if (brandId is not null)
        {
            var existingById = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
                """
                select id_marca
                from est_marca
                where id_marca = @BrandId
                  and cod_filial = @CadastroBranch
                  and coalesce(upper(nullif(trim(to_jsonb(est_marca)->>'sit'), '')), 'A') = 'A'
                limit 1
                """,
                new { BrandId = brandId, settings.CadastroBranch },
                transaction: transaction,
                cancellationToken: cancellationToken));
            if (existingById is not null)
            {
                return existingById;
            }
        }

        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        var existing = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            select id_marca
            from est_marca
            where cod_filial = @CadastroBranch
              and upper(trim(desc_marca)) = upper(trim(@Description))
              and coalesce(upper(nullif(trim(to_jsonb(est_marca)->>'sit'), '')), 'A') = 'A'
            limit 1
            """,
            new { settings.CadastroBranch, Description = description },
            transaction: transaction,
            cancellationToken: cancellationToken));
        if (existing is not null)
        {
            return existing;
        }

        var nextCode = await NextSequenceAsync(connection, transaction, "est_marca", settings.CadastroBranch, cancellationToken);
        var id = ComposeId(settings.CadastroBranch, nextCode);
        await InsertDynamicAsync(connection, transaction, schemas, "est_marca", new Dictionary<string, object?>
        {
            ["id_marca"] = id,
            ["cod_filial"] = settings.CadastroBranch,
            ["cod_marca"] = nextCode,
            ["desc_marca"] = description
        }, cancellationToken);
        actions.Add($"Marca cadastrada: {description}");
        return id;
    }

    /// <summary>
    /// Normalizes the unit by trimming and upper-casing, and uses "UN" when it is blank, so " kg "
    /// becomes "KG". The SQL compares against upper(trim(sigla_un)), which is why the parameter
    /// must already be upper-cased. A new unit uses the normalized text as both sigla and
    /// description and is marked fracionar 'S'.
    /// </summary>
    private static async Task<long?> EnsureUnitAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        string unit,
        List<string> actions,
        CancellationToken cancellationToken)
    {
        // If the cad_unidade table is absent, no unit is linked and null is returned.
        if (!schemas.ContainsKey("cad_unidade"))
        {
            return null;
        }

        var normalized = string.IsNullOrWhiteSpace(unit) ? "UN" : unit.Trim().ToUpperInvariant();
        var existing = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            select id_unidade
            from cad_unidade
            where cod_filial = @CadastroBranch
              and upper(trim(sigla_un)) = @Unit
              and coalesce(upper(nullif(trim(to_jsonb(cad_unidade)->>'sit'), '')), 'A') = 'A'
            limit 1
            """,
            new { settings.CadastroBranch, Unit = normalized },
            transaction: transaction,
            cancellationToken: cancellationToken));
        if (existing is not null)
        {
            return existing;
        }

        var nextCode = await NextSequenceAsync(connection, transaction, "cad_unidade", settings.CadastroBranch, cancellationToken);
        var id = ComposeId(settings.CadastroBranch, nextCode);
        await InsertDynamicAsync(connection, transaction, schemas, "cad_unidade", new Dictionary<string, object?>
        {
            ["id_unidade"] = id,
            ["cod_filial"] = settings.CadastroBranch,
            ["cod_unidade"] = nextCode,
            ["sigla_un"] = normalized,
            ["desc_un"] = normalized,
            ["fracionar"] = "S"
        }, cancellationToken);
        actions.Add($"Unidade cadastrada: {normalized}");
        return id;
    }

    /// <summary>
    /// Reads the stock location configured in tab_configuracao for the branch, requiring both the
    /// configuration row and the location to be active and not deleted. Without an order by, limit
    /// 1 returns whichever qualifying row comes first.
    /// </summary>
    private static async Task<long?> LoadPrimaryStockLocationIdAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int branch,
        CancellationToken cancellationToken)
    {
        var localId = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            select ele.id_local
            from tab_configuracao tc
            join est_local_estoque ele on ele.id_local = tc.id_local
            where tc.cod_filial = @Branch
              and tc.id_local is not null
              and coalesce(upper(nullif(trim(to_jsonb(tc)->>'sit'), '')), 'A') = 'A'
              and tc.data_ex is null
              and coalesce(upper(nullif(trim(to_jsonb(ele)->>'sit'), '')), 'A') = 'A'
              and ele.data_ex is null
            limit 1
            """,
            new { Branch = branch },
            transaction: transaction,
            cancellationToken: cancellationToken));

        // A missing location throws, so the nullable return value is never null.
        if (localId is null)
        {
            throw new InvalidOperationException($"Necessario definir o local de estoque padrao no Gestores para a filial {branch}.");
        }

        return localId.Value;
    }
}
