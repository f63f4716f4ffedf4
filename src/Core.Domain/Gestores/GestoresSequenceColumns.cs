namespace Core.Domain.Gestores;

/// <summary>
/// The Gestores tables whose codes are drawn from the seg_tabela counters, each with the column
/// that holds the code. Table names compare without regard to case.
/// </summary>
public static class GestoresSequenceColumns
{
    public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["est_produto"] = "cod_produto",
        ["est_grupo"] = "cod_grupo",
        ["est_subgrupo"] = "cod_subgrupo",
        ["est_marca"] = "cod_marca",
        ["cad_unidade"] = "cod_unidade",
        ["cal_icms"] = "cod_calc_icms",
        ["cal_icms_uf"] = "cod_calc_uf",
        ["calc_icms_ecf"] = "cod_calc_ecf",
        ["fis_figura"] = "cod_figura",
        ["cal_ibs_cbs"] = "cod_calc_ibs_cbs",
        ["cal_ibs_cbs_nfe"] = "cod_ibs_cbs_nfe",
        ["cal_ibs_cbs_nfce"] = "cod_ibs_cbs_nfce",
        ["est_produto_preco"] = "cod_pr_preco",
        ["est_estoque"] = "cod_estoque",
        ["est_produto_foto"] = "cod_foto",
    };

    public static bool TryGetCodeColumn(string table, out string column)
    {
        return All.TryGetValue(table, out column!);
    }
}
