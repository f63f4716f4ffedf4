/*
 * Writes a product photo into the caller's open transaction and provides the shared helpers the
 * rest of the repository uses to write rows. The photo path sets a savepoint and locks the active
 * product row. It then picks the current photo and turns either uploaded base64 or a downloaded
 * http(s) image into a JPEG of at most 900 pixels per side. Finally it clears the default flag and
 * either rewrites the current photo row or inserts a new one. The dynamic insert and update
 * helpers add audit stamps, keep only columns present in the schema map, and cut strings to the
 * table's declared character lengths. Other helpers look up branches, stock locations and products
 * by barcode, resolve the audit user from seg_usuario, and turn unique-key violations into a
 * message about sequences.
 */
using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Core.Domain.Settings;
using Core.Domain.Products;
using Dapper;
using Npgsql;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace Core.Infrastructure.Gestores;

public sealed partial class GestoresProductRepository : IGestoresProductRepository
{
    /// <summary>
    /// Returns without a warning when est_produto_foto is absent from the schema map or no image
    /// was given. Uploaded base64 takes precedence over the URL. Outcomes go into the caller's
    /// actions and warnings lists. Any failure except cancellation is rolled back to the savepoint
    /// and reported as a warning, so the product write itself survives.
    /// </summary>
    private async Task EnsureProductPhotoAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        GestoresSettings settings,
        ProductRegistrationOptions options,
        long productId,
        List<string> actions,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var imageUrl = options.Product.ImageUrl.Trim();
        var uploadedImage = options.Product.UploadedImageBase64.Trim();
        if (!schemas.ContainsKey("est_produto_foto") ||
            (string.IsNullOrWhiteSpace(imageUrl) && string.IsNullOrWhiteSpace(uploadedImage)))
        {
            return;
        }

        try
        {
            // A failed photo statement aborts only what follows this savepoint, so the product can
            // still be committed with the failure as a warning.
            await transaction.SaveAsync("produto_foto", cancellationToken);
            // The sit value is read through to_jsonb, so a table without a sit column, or a null
            // or blank sit, counts as active ('A'). FOR UPDATE keeps the product row locked until
            // the transaction ends, which serializes concurrent photo writes for the same product.
            var productBranch = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
                """
                select p.cod_filial
                from est_produto p
                where p.id_produto = @ProductId
                  and coalesce(upper(nullif(trim(to_jsonb(p)->>'sit'), '')), 'A') = 'A'
                for update
                """,
                new { ProductId = productId },
                transaction,
                cancellationToken: cancellationToken));

            // Null means no active product row was found with this id, so there is nothing to
            // attach the photo to.
            if (productBranch is null)
            {
                warnings.Add("A foto recebida não foi gravada porque o produto não foi localizado no Gestores.");
                return;
            }

            // Only non-empty photos on the product's own branch are considered. The default photo
            // ('S') comes first, then the highest cod_foto. For example, with cod_foto 3 flagged
            // 'N' and cod_foto 2 flagged 'S', the photo with cod_foto 2 is chosen.
            var currentPhotoId = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
                """
                select f.id_foto
                from est_produto_foto f
                where f.id_produto = @ProductId
                  and f.cod_filial = @ProductBranch
                  and f.foto is not null
                  and octet_length(f.foto) > 0
                order by
                  case when coalesce(upper(nullif(trim(f.padrao), '')), 'N') = 'S' then 0 else 1 end,
                  f.cod_foto desc
                limit 1
                """,
                new { ProductId = productId, ProductBranch = productBranch.Value },
                transaction,
                cancellationToken: cancellationToken));

            // An existing photo is kept unless UpdatePhoto is set, and the method returns before
            // any download or decoding work.
            if (currentPhotoId is not null && !options.UpdatePhoto)
            {
                return;
            }

            // Decoding errors, HTTP errors and unreadable image data all throw here and end up in
            // the catch below as warnings.
            var imageBytes = !string.IsNullOrWhiteSpace(uploadedImage)
                ? await ConvertProductImageAsJpegAsync(DecodeUploadedImage(uploadedImage), cancellationToken)
                : await DownloadProductImageAsJpegAsync(imageUrl, cancellationToken);
            if (imageBytes.Length == 0)
            {
                warnings.Add("A foto recebida não foi gravada porque o arquivo de imagem está vazio.");
                return;
            }

            // Every default flag for this product and branch is cleared before the written photo
            // is set to 'S'. This leaves the photo written here as the only default.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                update est_produto_foto
                set padrao = 'N'
                where id_produto = @ProductId
                  and cod_filial = @ProductBranch
                  and coalesce(upper(nullif(trim(padrao), '')), 'N') = 'S'
                """,
                new { ProductId = productId, ProductBranch = productBranch.Value },
                transaction,
                cancellationToken: cancellationToken));

            // The current photo's row is reused, so its bytes are replaced instead of another
            // photo row being added.
            if (currentPhotoId is not null)
            {
                await UpdateDynamicAsync(
                    connection,
                    transaction,
                    schemas,
                    "est_produto_foto",
                    "id_foto",
                    currentPhotoId.Value,
                    new Dictionary<string, object?>
                    {
                        ["desc_foto"] = "Foto Integração",
                        ["foto"] = imageBytes,
                        ["padrao"] = "S"
                    },
                    cancellationToken);
                actions.Add("Foto do produto atualizada no Gestores.");
                return;
            }

            // The sequence and composed id are based on CadastroBranch, while cod_filial on the
            // new row is the product's own branch.
            var sequence = await NextSequenceAsync(
                connection,
                transaction,
                "est_produto_foto",
                settings.CadastroBranch,
                cancellationToken);
            await InsertDynamicAsync(
                connection,
                transaction,
                schemas,
                "est_produto_foto",
                new Dictionary<string, object?>
                {
                    ["id_foto"] = ComposeId(settings.CadastroBranch, sequence),
                    ["id_produto"] = productId,
                    ["cod_filial"] = productBranch.Value,
                    ["cod_foto"] = sequence,
                    ["desc_foto"] = "Foto Integração",
                    ["foto"] = imageBytes,
                    ["padrao"] = "S"
                },
                cancellationToken);
            actions.Add("Foto recebida da integração gravada no Gestores.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Rolling back to the savepoint undoes only the photo statements, including the flag
            // reset above. The transaction stays usable for the product writes. Cancellation is
            // excluded so that it propagates and aborts the whole registration.
            await transaction.RollbackAsync("produto_foto", cancellationToken);
            warnings.Add($"A foto recebida não foi gravada no Gestores: {exception.Message}");
        }
    }

    /// <summary>
    /// Accepts a data URL by dropping everything up to the first comma, so
    /// "data:image/png;base64,AAAA" becomes "AAAA". It then removes whitespace and restores missing
    /// padding, so a length of 10 gets two '=' and becomes 12. Input that is still invalid makes
    /// Convert.FromBase64String throw FormatException, which the caller reports as a warning.
    /// </summary>
    private static byte[] DecodeUploadedImage(string imageBase64)
    {
        var normalized = imageBase64.Contains(',', StringComparison.Ordinal)
            ? imageBase64[(imageBase64.IndexOf(',', StringComparison.Ordinal) + 1)..]
            : imageBase64;
        normalized = new string(normalized.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        var missingPadding = normalized.Length % 4;
        if (missingPadding > 0)
        {
            normalized = normalized.PadRight(normalized.Length + (4 - missingPadding), '=');
        }

        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Wraps the bytes in a stream and hands off to the stream overload, so both image sources
    /// share one conversion path.
    /// </summary>
    private static async Task<byte[]> ConvertProductImageAsJpegAsync(byte[] imageBytes, CancellationToken cancellationToken)
    {
        await using var input = new MemoryStream(imageBytes);
        return await ConvertProductImageAsJpegAsync(input, cancellationToken);
    }

    /// <summary>
    /// Only absolute http or https URLs are accepted; anything else throws before any request is
    /// made.
    /// </summary>
    private async Task<byte[]> DownloadProductImageAsJpegAsync(string imageUrl, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("URL da imagem do produto invalida.");
        }

        // The named client comes from the factory, and the 20-second timeout is set on this
        // instance before its only request.
        var client = httpClientFactory.CreateClient(nameof(GestoresProductRepository));
        client.Timeout = TimeSpan.FromSeconds(20);

        // ResponseHeadersRead lets the body stream straight into the image decoder.
        // EnsureSuccessStatusCode then throws on any non-success status.
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await ConvertProductImageAsJpegAsync(input, cancellationToken);
    }

    /// <summary>
    /// The image format is detected from the stream. AutoOrient applies the stored orientation, and
    /// images larger than 900 on either side shrink to fit 900x900 while keeping their aspect
    /// ratio. For example, 1800x1200 becomes 900x600. Smaller images are never enlarged. The result
    /// is always re-encoded as JPEG at quality 86.
    /// </summary>
    private static async Task<byte[]> ConvertProductImageAsJpegAsync(Stream input, CancellationToken cancellationToken)
    {
        using var image = await Image.LoadAsync(input, cancellationToken);
        image.Mutate(context =>
        {
            context.AutoOrient();
            if (image.Width > 900 || image.Height > 900)
            {
                context.Resize(new ResizeOptions
                {
                    Mode = ResizeMode.Max,
                    Size = new Size(900, 900)
                });
            }
        });

        await using var output = new MemoryStream();
        await image.SaveAsJpegAsync(output, new JpegEncoder
        {
            Quality = 86
        }, cancellationToken);

        return output.ToArray();
    }

    /// <summary>
    /// Returns active stock locations of the branch and of its base branch. The base branch is the
    /// cod_filial that cad_filiais_compartilhar_dados maps the branch to, or CadastroBranch when
    /// there is no mapping. The branch's own locations come first, then the rest ordered by
    /// cod_local and id_local. EnsureProductStockAsync creates one stock row per id returned here.
    /// </summary>
    private static async Task<IReadOnlyList<long>> LoadStockLocationIdsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        GestoresSettings settings,
        int branch,
        CancellationToken cancellationToken)
    {
        var ids = await connection.QueryAsync<long>(new CommandDefinition(
            """
            with base_branch as (
                select coalesce(
                    (
                        select cd.cod_filial
                        from cad_filiais_compartilhar_dados cd
                        where cd.filial_comp = @Branch
                        limit 1
                    ),
                    @CadastroBranch
                ) as cod_filial
            )
            select id_local
            from est_local_estoque
            where cod_filial in (@Branch, (select cod_filial from base_branch))
              and data_ex is null
              and coalesce(upper(nullif(trim(to_jsonb(est_local_estoque)->>'sit'), '')), 'A') = 'A'
            order by
              case when cod_filial = @Branch then 0 else 1 end,
              cod_local,
              id_local
            """,
            new { Branch = branch, CadastroBranch = settings.CadastroBranch },
            transaction,
            cancellationToken: cancellationToken));

        return ids.Distinct().ToArray();
    }

    /// <summary>
    /// Lists branches without data_ex that have an active sit, in ascending order. The price and
    /// stock creation loops both iterate this list.
    /// </summary>
    private static async Task<IReadOnlyList<int>> ActiveBranchesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        var branches = await connection.QueryAsync<int>(new CommandDefinition(
            """
            select distinct f.cod_filial
            from cad_filiais f
            where f.data_ex is null
              and coalesce(upper(nullif(trim(to_jsonb(f)->>'sit'), '')), 'A') = 'A'
            order by f.cod_filial
            """,
            transaction: transaction,
            cancellationToken: cancellationToken));

        return branches.ToArray();
    }

    /// <summary>
    /// A blank barcode returns null without querying. Otherwise it matches cod_barra exactly within
    /// settings.Branch and its base branch (same rule as LoadStockLocationIdsAsync), preferring the
    /// branch's own product.
    /// </summary>
    private static async Task<long?> FindProductIdAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        GestoresSettings settings,
        string barcode,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return null;
        }

        return await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            select id_produto
            from est_produto
            where cod_barra = @Barcode
              and cod_filial in (
                @Branch,
                coalesce(
                    (
                        select cd.cod_filial
                        from cad_filiais_compartilhar_dados cd
                        where cd.filial_comp = @Branch
                        limit 1
                    ),
                    @CadastroBranch
                )
              )
              and coalesce(upper(nullif(trim(to_jsonb(est_produto)->>'sit'), '')), 'A') = 'A'
            order by
              case when cod_filial = @Branch then 0 else 1 end
            limit 1
            """,
            new { Barcode = barcode, Branch = settings.Branch, CadastroBranch = settings.CadastroBranch },
            transaction,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The audit stamps use TryAdd, so values the caller supplied win. Keys that are not columns of
    /// the table in the schema map are dropped, so callers may pass a superset. Throws when no
    /// known column remains.
    /// </summary>
    private static async Task InsertDynamicAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        string table,
        Dictionary<string, object?> values,
        CancellationToken cancellationToken)
    {
        StampValues(values);

        var usable = values
            .Where(item => HasColumn(schemas, table, item.Key))
            .ToArray();
        if (usable.Length == 0)
        {
            throw new InvalidOperationException($"Tabela {table} sem colunas conhecidas para gravacao.");
        }

        // Columns without a recorded limit get 0 from GetValueOrDefault, which ToDbParameterValue
        // treats as "no limit".
        var stringLimits = await LoadStringColumnLimitsAsync(connection, transaction, table, cancellationToken);
        var columns = string.Join(", ", usable.Select(item => item.Key));
        var parameters = string.Join(", ", usable.Select(item => "@" + item.Key));
        await connection.ExecuteAsync(new CommandDefinition(
            $"insert into {table} ({columns}) values ({parameters})",
            usable.ToDictionary(item => item.Key, item => ToDbParameterValue(item.Value, stringLimits.GetValueOrDefault(item.Key))),
            transaction,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Only the alteration stamps are added, so the creation stamps of the existing row are left
    /// alone. The key parameter is assigned last, so it replaces any value given under the same
    /// name.
    /// </summary>
    private static async Task UpdateDynamicAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        IReadOnlyDictionary<string, HashSet<string>> schemas,
        string table,
        string keyColumn,
        long keyValue,
        Dictionary<string, object?> values,
        CancellationToken cancellationToken)
    {
        StampAlterValues(values);

        var usable = values
            .Where(item => HasColumn(schemas, table, item.Key))
            .ToArray();

        var stringLimits = await LoadStringColumnLimitsAsync(connection, transaction, table, cancellationToken);
        var set = string.Join(", ", usable.Select(item => $"{item.Key} = @{item.Key}"));
        var parameters = usable.ToDictionary(item => item.Key, item => ToDbParameterValue(item.Value, stringLimits.GetValueOrDefault(item.Key)));
        parameters[keyColumn] = keyValue;

        await connection.ExecuteAsync(new CommandDefinition(
            $"update {table} set {set} where {keyColumn} = @{keyColumn}",
            parameters,
            transaction,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Creation stamps go first, then the alteration stamps, then sistema 'F' and sit 'A'. Each is
    /// added only if the caller did not set it.
    /// </summary>
    private static void StampValues(Dictionary<string, object?> values)
    {
        values.TryAdd("data_in", DateTime.Today);
        values.TryAdd("hora_in", DateTime.Now.TimeOfDay);
        values.TryAdd("use_in", ResolveAuditUser());
        StampAlterValues(values);
        values.TryAdd("sistema", "F");
        values.TryAdd("sit", "A");
    }

    private static void StampAlterValues(Dictionary<string, object?> values)
    {
        values.TryAdd("data_al", DateTime.Today);
        values.TryAdd("hora_al", DateTime.Now.TimeOfDay);
        values.TryAdd("use_al", ResolveAuditUser());
    }

    /// <summary>
    /// Falls back to DefaultAuditUser whenever the current value is blank.
    /// </summary>
    private static string ResolveAuditUser()
    {
        var resolved = CurrentAuditUser.Value;
        return string.IsNullOrWhiteSpace(resolved) ? DefaultAuditUser : resolved;
    }

    /// <summary>
    /// A blank value becomes DefaultAuditUser; anything else is trimmed and cut to 120 characters.
    /// </summary>
    private static string NormalizeAuditUser(string? auditUser)
    {
        var normalized = string.IsNullOrWhiteSpace(auditUser) ? DefaultAuditUser : auditUser.Trim();
        return normalized.Length <= 120 ? normalized : normalized[..120];
    }

    /// <summary>
    /// Resolution order is the seg_usuario lookup by user or person id, then options.AuditUser if
    /// it is non-blank and has no '@'. If neither applies it throws, so a value that looks like an
    /// e-mail never becomes the audit user.
    /// </summary>
    private static async Task<string> ResolveAuditUserAsync(
        NpgsqlConnection connection,
        ProductRegistrationOptions options,
        CancellationToken cancellationToken)
    {
        var gestoresUser = await ResolveAuditUserFromGestoresAsync(
            connection,
            options.AuditGestoresUserId,
            options.AuditGestoresPersonId,
            cancellationToken);
        if (!string.IsNullOrWhiteSpace(gestoresUser))
        {
            return NormalizeAuditUser(gestoresUser);
        }

        if (!string.IsNullOrWhiteSpace(options.AuditUser) &&
            !options.AuditUser.Contains('@', StringComparison.Ordinal))
        {
            return NormalizeAuditUser(options.AuditUser);
        }

        throw new InvalidOperationException("Nao foi possivel resolver o usuario Gestores alterador em seg_usuario. A gravacao foi bloqueada para nao auditar com usuario One, e-mail ou identificador cru.");
    }

    /// <summary>
    /// When both ids are null it returns empty without a query. id_pessoa is read through to_jsonb,
    /// so a table without that column simply never matches by person. A direct user id match is
    /// preferred, then an active user, then the lowest id_usuario. The name is desc_usuario,
    /// falling back to cod_usuario.
    /// </summary>
    private static async Task<string> ResolveAuditUserFromGestoresAsync(
        NpgsqlConnection connection,
        int? gestoresUserId,
        int? gestoresPersonId,
        CancellationToken cancellationToken)
    {
        if (gestoresUserId is null && gestoresPersonId is null)
        {
            return string.Empty;
        }

        var userName = await connection.QueryFirstOrDefaultAsync<string?>(new CommandDefinition(
            """
            select coalesce(
                nullif(trim(to_jsonb(u)->>'desc_usuario'), ''),
                nullif(trim(to_jsonb(u)->>'cod_usuario'), '')
            )
            from seg_usuario u
            where (
                @GestoresUserId is not null
                and u.id_usuario = @GestoresUserId
            ) or (
                @GestoresPersonId is not null
                and nullif(to_jsonb(u)->>'id_pessoa', '')::bigint = @GestoresPersonId
            )
            order by
                case
                    when @GestoresUserId is not null and u.id_usuario = @GestoresUserId then 0
                    else 1
                end,
                case when coalesce(upper(nullif(trim(to_jsonb(u)->>'sit'), '')), 'A') = 'A' then 0 else 1 end,
                u.id_usuario
            limit 1
            """,
            new { GestoresUserId = gestoresUserId, GestoresPersonId = gestoresPersonId },
            cancellationToken: cancellationToken));

        return userName ?? string.Empty;
    }

    private static bool HasColumn(IReadOnlyDictionary<string, HashSet<string>> schemas, string table, string column)
    {
        return schemas.TryGetValue(table, out var columns) && columns.Contains(column);
    }

    /// <summary>
    /// Joins the decimal digits instead of doing arithmetic: branch 2 with code 15 gives 215, and
    /// with code 150 gives 2150. long.Parse throws if the joined digits exceed the range of long.
    /// </summary>
    private static long ComposeId(int cadastroBranch, int code)
    {
        return long.Parse($"{cadastroBranch}{code}");
    }

    /// <summary>
    /// Whitespace-only values count as missing; a non-blank value is returned untrimmed.
    /// </summary>
    private static string Coalesce(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// DBNull becomes null. A string longer than a positive maxLength is cut; for example, a limit
    /// of 10 keeps the first 10 of 12 characters. A null or zero limit leaves the value unchanged.
    /// </summary>
    private static object? ToDbParameterValue(object? value, int? maxLength = null)
    {
        if (value is DBNull)
        {
            return null;
        }

        if (value is string text && maxLength is > 0 && text.Length > maxLength.Value)
        {
            return text[..maxLength.Value];
        }

        return value;
    }

    /// <summary>
    /// Only public-schema character varying and character columns with a declared length are
    /// returned, so text columns are never truncated. Keys are case-insensitive to match dictionary
    /// keys written in any case.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, int>> LoadStringColumnLimitsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string table,
        CancellationToken cancellationToken)
    {
        var rows = await connection.QueryAsync<(string ColumnName, int MaxLength)>(new CommandDefinition(
            """
            select column_name as ColumnName, character_maximum_length as MaxLength
            from information_schema.columns
            where table_schema = 'public'
              and table_name = @Table
              and character_maximum_length is not null
              and data_type in ('character varying', 'character')
            """,
            new { Table = table },
            transaction,
            cancellationToken: cancellationToken));

        return rows.ToDictionary(row => row.ColumnName, row => row.MaxLength, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cuts a value to at most max characters; new products use it for the 25-character desc_pdv.
    /// </summary>
    private static string Abbreviate(string value, int max)
    {
        return value.Length <= max ? value : value[..max];
    }

    private static string Shorten(string text, int length)
    {
        return text.Length <= length ? text : text[..length];
    }

    /// <summary>
    /// Only a unique violation whose table can be matched to a sequenced table gets the support
    /// message. In every other case the outermost exception's message is returned unchanged.
    /// </summary>
    private static string FriendlyRegistrationError(Exception exception)
    {
        var duplicateException = FindDuplicateKeyException(exception);
        if (duplicateException is null)
        {
            return exception.Message;
        }

        var table = ResolveSequenceTableFromDuplicateKey(duplicateException);
        if (string.IsNullOrWhiteSpace(table))
        {
            return exception.Message;
        }

        return $"É necessário um pequeno ajuste de sequência no Gestores. Por favor informe ao suporte para verificar a sequência da tabela {table} para poder continuar cadastrando.";
    }

    /// <summary>
    /// 23505 is the PostgreSQL SQLSTATE for unique_violation. The chain is walked from the
    /// outermost exception inward, and the first match is returned.
    /// </summary>
    private static PostgresException? FindDuplicateKeyException(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is PostgresException postgres && string.Equals(postgres.SqlState, "23505", StringComparison.Ordinal))
            {
                return postgres;
            }
        }

        return null;
    }

    /// <summary>
    /// The table name reported by the error is tried first, if it is a key of
    /// GestoresSequenceColumns.All. Next comes the constraint name without a "_pkey" suffix, so
    /// "est_estoque_pkey" becomes "est_estoque". Last is the first key, in that collection's
    /// enumeration order, that the constraint name contains.
    /// </summary>
    private static string? ResolveSequenceTableFromDuplicateKey(PostgresException exception)
    {
        if (!string.IsNullOrWhiteSpace(exception.TableName) &&
            GestoresSequenceColumns.All.ContainsKey(exception.TableName))
        {
            return exception.TableName;
        }

        var constraint = exception.ConstraintName;
        if (string.IsNullOrWhiteSpace(constraint))
        {
            return null;
        }

        if (constraint.EndsWith("_pkey", StringComparison.OrdinalIgnoreCase))
        {
            var fromPrimaryKey = constraint[..^"_pkey".Length];
            if (GestoresSequenceColumns.All.ContainsKey(fromPrimaryKey))
            {
                return fromPrimaryKey;
            }
        }

        return GestoresSequenceColumns.All.Keys
            .FirstOrDefault(table => constraint.Contains(table, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces the same active-row test the queries above write inline: a missing, null or blank
    /// sit counts as 'A'. The alias is inserted directly into the SQL text.
    /// </summary>
    private static string ActiveSitPredicate(string alias)
    {
        return $"coalesce(upper(nullif(trim(to_jsonb({alias})->>'sit'), '')), 'A') = 'A'";
    }

    /// <summary>
    /// Returns null for blank input, otherwise the trimmed value in invariant upper case.
    /// </summary>
    private static string? NormalizeUpper(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    }
}
