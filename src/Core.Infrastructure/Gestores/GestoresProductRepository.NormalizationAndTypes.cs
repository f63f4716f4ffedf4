/*
 * Normalizes operation types, tax codes, percentages and database values for the product
 * repository, and defines the private row and record shapes its queries fill. Text helpers reduce
 * input to a canonical form: operation names become single-letter codes, and tax codes become
 * zero-padded digit strings. Numeric helpers round every value to four decimals, away from zero.
 * The only mutable state here is the async-local audit user; the remaining fields are fixed arrays
 * built once at type initialization.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Core.Application.Abstractions;
using Core.Domain.Gestores;

namespace Core.Infrastructure.Gestores;

public sealed partial class GestoresProductRepository : IGestoresProductRepository
{
    /// <summary>
    /// AsyncLocal gives each async call chain its own value, so a user set in one request's flow is
    /// not seen by concurrent requests.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentAuditUser = new();

    /// <summary>
    /// ToArray copies the sequence names into an array once, when the type is first initialized.
    /// </summary>
    private static readonly string[] RequiredSequences =
        GestoresSequenceTables.ProductRegistrationRequired.ToArray();

    private static readonly string[] PisCofinsComparisonOrder =
    [
        "tp_cred_pj",
        "tp_cred_pf",
        "tp_cred_dev",
        "cst_compra_j",
        "cst_compra_f",
        "cst_dev_cliente",
        "cst_dev_fornecedor",
        "cst_venda",
        "cst_venda_suframa",
        "aliq_cred_j_pis",
        "aliq_cred_j_cofins",
        "aliq_cred_f_pis",
        "aliq_cred_f_cofins",
        "aliq_pis",
        "aliq_cofins",
        "nat_rec",
        "nat_rec_suf",
        "nat_rec_dev"
    ];

    /// <summary>
    /// These eight codes are exactly the results of the named arms in NormalizeIcmsOperationType.
    /// </summary>
    private static readonly string[] IbsCbsNfeOperationTypes =
    ["C", "E", "V", "S", "T", "A", "D", "L"];

    private static readonly string[] IcmsCoreComparisonColumns =
    [
        "cod_filial",
        "cst",
        "csosn",
        "aliq_icms",
        "aliq_reducao",
        "pfcp",
        "aliq_icms_st",
        "st_reducao",
        "mva",
        "modbc",
        "cbenef",
        "aliq_icms_diferido",
        "aliq_icms_monofasico",
        "ccredpresumido",
        "pcredpresumido",
        "calcular_icms_desonerado"
    ];

    /// <summary>
    /// Maps free-text operation names to one-letter codes after three steps: NormalizeUpper, accent
    /// removal, and collapsing space runs. For example, "Saída  de  transferência" becomes "SAIDA
    /// DE TRANSFERENCIA" and maps to "A", provided NormalizeUpper upper-cases it.
    /// </summary>
    private static string? NormalizeIcmsOperationType(string? value)
    {
        var normalized = NormalizeUpper(value);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        var withoutDiacritics = RemoveDiacritics(normalized);
        // Splitting on spaces with RemoveEmptyEntries and TrimEntries rejoins words with single
        // spaces, so "SAIDA   DE" matches "SAIDA DE". Only the space character is treated as a
        // separator.
        var collapsed = string.Join(
            ' ',
            withoutDiacritics.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        // Unmatched text of length one is passed through from normalized, with its accents kept.
        // Any other unmatched text yields null.
        return collapsed switch
        {
            "COMPRA" or "C" => "C",
            "ENTRADA" or "E" => "E",
            "VENDA" or "V" => "V",
            "SAIDA" or "S" => "S",
            "ENTRADA TRANSFERENCIA"
                or "TRANSFERENCIA ENTRADA"
                or "ENTRADA DE TRANSFERENCIA"
                or "T"
                => "T",
            "SAIDA PARA TRANSFERENCIA"
                or "SAIDA TRANSFERENCIA"
                or "TRANSFERENCIA SAIDA"
                or "SAIDA DE TRANSFERENCIA"
                or "A"
                => "A",
            "ENTRADA DEVOLUCAO"
                or "DEVOLUCAO ENTRADA"
                or "ENTRADA DE DEVOLUCAO"
                or "D"
                => "D",
            "SAIDA PARA DEVOLUCAO"
                or "SAIDA DEVOLUCAO"
                or "DEVOLUCAO SAIDA"
                or "SAIDA DE DEVOLUCAO"
                or "L"
                => "L",
            _ => normalized.Length == 1 ? normalized : null
        };
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus combining marks. The marks are
    /// dropped, and FormC recomposes what remains, so "Í" becomes "I" and "Ç" becomes "C".
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
        var normalized = value.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);

        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Keeps only digit characters, e.g. "12.345-6" gives "123456". Returns null when the input is
    /// blank or contains no digits.
    /// </summary>
    private static string? OnlyDigits(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // char.IsDigit accepts Unicode decimal digits from any script, not only ASCII 0-9.
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return string.IsNullOrWhiteSpace(digits) ? null : digits;
    }

    /// <summary>
    /// Prefers the trimmed barcode and falls back to the trimmed query. A null query yields an
    /// empty string instead of null.
    /// </summary>
    private static string ResolveBarcode(string? barcode, string query)
    {
        return !string.IsNullOrWhiteSpace(barcode)
            ? barcode.Trim()
            : query?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Example: NormalizeTaxCode("1234.56", 8) strips to "123456" and pads it to "00123456".
    /// PadLeft never truncates, so longer input keeps its length.
    /// </summary>
    private static string? NormalizeTaxCode(string? value, int size)
    {
        var digits = OnlyDigits(value);
        return digits is null ? null : digits.PadLeft(size, '0');
    }

    /// <summary>
    /// Digits are padded to six places, e.g. "1.01" becomes "000101". Text with no digits falls
    /// back to NormalizeUpper of the raw value.
    /// </summary>
    private static string? NormalizeClassTrib(string? value)
    {
        var digits = OnlyDigits(value);
        if (!string.IsNullOrWhiteSpace(digits))
            return digits.PadLeft(6, '0');

        return NormalizeUpper(value);
    }

    /// <summary>
    /// Rounds to four decimals away from zero, so 12.34565 becomes 12.3457 and -12.34565 becomes
    /// -12.3457.
    /// </summary>
    private static decimal NormalizePercent(decimal value)
        => decimal.Round(value, 4, MidpointRounding.AwayFromZero);

    private static decimal? NormalizePercent(decimal? value)
        => value is null
            ? null
            : decimal.Round(value.Value, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Null and DBNull give 0, and decimals are rounded directly. Other values go through ToString
    /// and are parsed with the invariant culture first, then pt-BR. Text that parses in neither
    /// culture yields 0 instead of throwing.
    /// </summary>
    private static decimal DecimalOrZero(object? value)
    {
        if (value is null || value is DBNull)
            return 0m;

        if (value is decimal decimalValue)
            return decimal.Round(decimalValue, 4, MidpointRounding.AwayFromZero);

        var text = value.ToString();
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ||
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out parsed))
        {
            return decimal.Round(parsed, 4, MidpointRounding.AwayFromZero);
        }

        return 0m;
    }

    /// <summary>
    /// Carries the same fields as TaxReferenceRow plus a Warning text.
    /// </summary>
    private sealed record TaxReference(
        int ProductCode,
        string Description,
        long? IcmsId,
        long? FigureId,
        long? IbsCbsId,
        string Warning);

    private sealed class TaxReferenceRow
    {
        public int ProductCode { get; init; }
        public string Description { get; init; } = string.Empty;
        public long? IcmsId { get; init; }
        public long? FigureId { get; init; }
        public long? IbsCbsId { get; init; }
    }

    /// <summary>
    /// The three JSON fields default to "{}", an empty JSON object, and ImageMimeType defaults to
    /// "image/jpeg".
    /// </summary>
    private sealed class ProductGestoresLookupRow
    {
        public bool Exists { get; init; }
        public long? ProductId { get; init; }
        public int? ProductCode { get; init; }
        public string Barcode { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string Ncm { get; init; } = string.Empty;
        public string Cest { get; init; } = string.Empty;
        public string Setor { get; init; } = string.Empty;
        public string Categoria { get; init; } = string.Empty;
        public string Unit { get; init; } = string.Empty;
        public string Brand { get; init; } = string.Empty;
        public bool Inactive { get; init; }
        public string IcmsDescription { get; init; } = string.Empty;
        public string PisCofinsDescription { get; init; } = string.Empty;
        public string IbsCbsDescription { get; init; } = string.Empty;
        public string IcmsJson { get; init; } = "{}";
        public string PisCofinsJson { get; init; } = "{}";
        public string IbsCbsJson { get; init; } = "{}";
        public bool IcmsExcluded { get; init; }
        public bool PisCofinsExcluded { get; init; }
        public bool IbsCbsExcluded { get; init; }
        public string Status { get; init; } = string.Empty;
        public string ImageBase64 { get; init; } = string.Empty;
        public string ImageMimeType { get; init; } = "image/jpeg";
    }

    /// <summary>
    /// Groups the shared IBS/CBS values with separate lists of detail rows for NF-e and NFC-e.
    /// </summary>
    private sealed record IbsCbsNormalized(
        Dictionary<string, object?> Common,
        IReadOnlyList<Dictionary<string, object?>> NfeDetails,
        IReadOnlyList<Dictionary<string, object?>> NfceDetails);

    /// <summary>
    /// AlreadyExisted tells whether ProductId refers to a product that existed before this save.
    /// </summary>
    private sealed record ProductPersistenceResult(long ProductId, bool AlreadyExisted);
}
