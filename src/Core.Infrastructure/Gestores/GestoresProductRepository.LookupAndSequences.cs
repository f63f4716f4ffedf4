/*
 * Looks up one current product by barcode for a branch, with its descriptive fields, tax
 * classification rows and a photo, and hands out numbers from the seg_tabela counters.
 * GetByBarcodeAsync runs a single query that also resolves the shared catalogue branch, then maps
 * the row through ToProductGestoresInfo or returns a not-found result. NextSequenceAsync runs on
 * the caller's connection and transaction, so a counter bump commits or rolls back with the
 * caller's work.
 */
using Core.Application.Abstractions;
using Core.Domain.Gestores;
using Core.Domain.Products;
using Core.Domain.Settings;
using Dapper;
using Npgsql;

namespace Core.Infrastructure.Gestores;

public sealed partial class GestoresProductRepository : IGestoresProductRepository
{
    private enum IcmsOperationDirection
    {
        Incoming = 0,
        Outgoing = 1
    }

    /// <summary>
    /// Neither a blank barcode nor a barcode with no current row throws: both return Exists = false
    /// with a status message, and a blank barcode returns before any connection is opened.
    /// </summary>
    public async Task<ProductGestoresInfo> GetByBarcodeAsync(string barcode, GestoresSettings settings, CancellationToken cancellationToken)
    {
        var normalizedBarcode = ResolveBarcode(barcode, barcode);

        if (string.IsNullOrWhiteSpace(normalizedBarcode))
        {
            return new ProductGestoresInfo
            {
                Exists = false,
                Status = "Codigo de barras vazio para consulta no Gestores."
            };
        }

        await using var connection = new NpgsqlConnection(settings.ToConnectionString());
        await connection.OpenAsync(cancellationToken);

        // Columns that may be absent are read through to_jsonb(row)->>'name', which gives null
        // instead of a query error, and nullif(trim(...)) turns blanks into null before coalesce
        // applies the default. Only rows whose sit is blank or 'A' qualify, while inativo 'S' only
        // sets Inactive, so an inactive product is still found. A tax row counts as excluded only
        // when it was joined and has a data_ex value or a sit other than 'A': sit 'I' gives true,
        // and no joined row gives false.
        const string sql = """
select
    true as Exists,
    p.id_produto as ProductId,
    p.cod_produto as ProductCode,
    coalesce(upper(nullif(trim(to_jsonb(p)->>'inativo'), '')), 'N') = 'S' as Inactive,
    coalesce(p.cod_barra, '') as Barcode,
    coalesce(p.desc_produto, '') as Description,
    coalesce(p.ncm, '') as Ncm,
    coalesce(p.cest, '') as Cest,
    coalesce(g.desc_grupo, '') as Setor,
    coalesce(sg.desc_subgrupo, '') as Categoria,
    coalesce(nullif(trim(to_jsonb(un)->>'sigla_un'), ''), nullif(trim(to_jsonb(p)->>'unidade'), ''), '') as Unit,
    coalesce(m.desc_marca, '') as Brand,
    coalesce(
        icms.id_calc_icms is not null and (
            nullif(to_jsonb(icms)->>'data_ex', '') is not null or
            coalesce(upper(nullif(trim(to_jsonb(icms)->>'sit'), '')), 'A') <> 'A'
        ),
        false
    ) as IcmsExcluded,
    coalesce(
        fig.id_figura is not null and (
            nullif(to_jsonb(fig)->>'data_ex', '') is not null or
            coalesce(upper(nullif(trim(to_jsonb(fig)->>'sit'), '')), 'A') <> 'A'
        ),
        false
    ) as PisCofinsExcluded,
    coalesce(
        ibscbs.id_calc_ibs_cbs is not null and (
            nullif(to_jsonb(ibscbs)->>'data_ex', '') is not null or
            coalesce(upper(nullif(trim(to_jsonb(ibscbs)->>'sit'), '')), 'A') <> 'A'
        ),
        false
    ) as IbsCbsExcluded,
    coalesce(icms.desc_calc_icms, '') as IcmsDescription,
    coalesce(fig.desc_figura, '') as PisCofinsDescription,
    coalesce(ibscbs.desc_calc_ibs_cbs, '') as IbsCbsDescription,
    coalesce(to_jsonb(icms)::text, '{}') as IcmsJson,
    coalesce(to_jsonb(fig)::text, '{}') as PisCofinsJson,
    coalesce(to_jsonb(ibscbs)::text, '{}') as IbsCbsJson,
    'Produto ja cadastrado no Gestores.' as Status,
    coalesce(foto.image_base64, '') as ImageBase64,
    'image/jpeg' as ImageMimeType
from est_produto p
left join est_grupo g on g.id_grupo = p.id_grupo
left join est_subgrupo sg on sg.id_subgrupo = p.id_subgrupo
left join est_marca m on m.id_marca = p.id_marca
left join cad_unidade un on un.id_unidade = p.id_unidade
left join cal_icms icms on icms.id_calc_icms = p.id_calc_icms
left join fis_figura fig on fig.id_figura = p.id_figura
left join cal_ibs_cbs ibscbs on ibscbs.id_calc_ibs_cbs = nullif(to_jsonb(p)->>'id_calc_ibs_cbs', '')::bigint
left join lateral (
    select encode(f.foto, 'base64') as image_base64
    from est_produto_foto f
    where f.id_produto = p.id_produto
      and f.cod_filial = p.cod_filial
      and f.foto is not null
      and octet_length(f.foto) > 0
    order by
      case when coalesce(upper(nullif(trim(f.padrao), '')), 'N') = 'S' then 0 else 1 end,
      f.cod_foto desc
    limit 1
) foto on true
where p.cod_barra = @Barcode
  and p.cod_filial in (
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
  and coalesce(upper(nullif(trim(to_jsonb(p)->>'sit'), '')), 'A') = 'A'
order by
  case when p.cod_filial = @Branch then 0 else 1 end
limit 1
""";

        // The branch filter accepts @Branch and the branch that cad_filiais_compartilhar_dados
        // links it to, or settings.CadastroBranch when no link exists, and the ordering makes
        // @Branch's own row win. Example: branch 3 is linked to branch 1 and both hold the
        // barcode, so branch 3's row is returned. Its photo comes only from branch 3, with padrao
        // 'S' first and then the highest cod_foto.
        var product = await connection.QueryFirstOrDefaultAsync<ProductGestoresLookupRow>(
            new CommandDefinition(sql, new
            {
                Barcode = normalizedBarcode,
                settings.Branch,
                settings.CadastroBranch
            }, cancellationToken: cancellationToken));

        return product is null
            ? new ProductGestoresInfo
            {
                Exists = false,
                Status = "Produto ainda nao cadastrado no Gestores."
            }
            : ToProductGestoresInfo(product);
    }

    /// <summary>
    /// Tables that GestoresSequenceColumns.TryGetCodeColumn does not map are rejected before any
    /// SQL runs. UPDATE ... RETURNING increments and reads in one statement, and its row lock lasts
    /// until the caller's transaction ends, so two concurrent callers cannot get the same number.
    /// Example: seq 41 becomes 42, and 42 is returned.
    /// </summary>
    private static async Task<int> NextSequenceAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string table,
        int cadastroBranch,
        CancellationToken cancellationToken)
    {
        if (!GestoresSequenceColumns.TryGetCodeColumn(table, out _))
        {
            throw new InvalidOperationException($"Tabela '{table}' sem coluna de sequencia mapeada no CORE.");
        }

        const string sql = """
update seg_tabela
set seq = seq + 1
where tabela = @Table
  and cod_filial = @CadastroBranch
returning seq
""";

        var sequence = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
            sql,
            new { Table = table, CadastroBranch = cadastroBranch },
            transaction,
            cancellationToken: cancellationToken));

        // A null scalar means no seg_tabela row matched the table and branch, and the row is not
        // created here.
        if (!sequence.HasValue)
        {
            throw new InvalidOperationException($"Nao existe linha em seg_tabela para tabela '{table}' e filial {cadastroBranch}.");
        }

        return sequence.Value;
    }
}
