/*
 * Keeps CoreSettings as indented JSON in settings.json under the data root, holding the MixFiscal
 * token and the Gestores username and password in protected form. Reads unprotect those fields and
 * fill in the default ICMS CFOP rules when none are stored. They rewrite the file when a fresh
 * protection of what was read differs from what is on disk. GetAsync then layers the Gestores
 * host, port, database and optional credentials from an external connection XML. Saves keep the
 * stored secrets when the incoming ones are blank, and they write through a temp file that
 * replaces the live one while keeping a .bak copy.
 */
namespace Core.Infrastructure.Settings;

using Core.Application.Abstractions;
using Core.Domain.Settings;
using System.Linq;
using System.Text;
using System.Text.Json;

public sealed class FileCoreSettingsStore : ICoreSettingsStore
{
    /// <summary>
    /// This store's own entropy, so secrets protected under the certificate store's entropy cannot
    /// be opened here, and the reverse holds too.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelmeTra.CORE.Settings.v1");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
    private readonly string _path;

    public FileCoreSettingsStore()
    {
        _path = Path.Combine(CoreSettingsPaths.ResolveRoot(), "settings.json");
    }

    public async Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken)
    {
        CoreSettings settings;

        if (!File.Exists(_path))
        {
            settings = new CoreSettings();
        }
        else
        {
            await using var stream = File.OpenRead(_path);
            // A JSON null literal in the file yields default settings instead of null.
            settings = await JsonSerializer.DeserializeAsync<CoreSettings>(stream, JsonOptions, cancellationToken) ?? new CoreSettings();
        }

        var unprotected = NormalizeDefaults(UnprotectSettings(settings));

        // The raw loaded settings are passed so the comparison is made against the on-disk,
        // still-protected form.
        await MigrateSecretsIfNeededAsync(settings, unprotected, cancellationToken);

        return unprotected;
    }

    public async Task<CoreSettings> GetAsync(CancellationToken cancellationToken)
    {
        // Unlike GetCoreAsync, this throws when the connection XML is missing or incomplete, and
        // the values it reads from the XML are returned but never saved.
        return ApplyGestoresConnectionXml(await GetCoreAsync(cancellationToken));
    }

    public async Task<CoreSettings> SaveAsync(CoreSettings settings, CancellationToken cancellationToken)
    {
        // The raw stored settings are read so that blank incoming secrets can be filled from them;
        // a stored secret therefore cannot be cleared by sending it blank.
        var existing = await ReadExistingSettingsAsync(cancellationToken);
        if (existing is not null)
        {
            var gestores = settings.Gestores;
            if (string.IsNullOrWhiteSpace(gestores.Username))
            {
                gestores = gestores with { Username = UnprotectSecret(existing.Gestores.Username) };
            }

            if (string.IsNullOrWhiteSpace(gestores.Password))
            {
                gestores = gestores with { Password = UnprotectSecret(existing.Gestores.Password) };
            }

            settings = settings with
            {
                MixFiscal = settings.MixFiscal with
                {
                    Token = string.IsNullOrWhiteSpace(settings.MixFiscal.Token) ? UnprotectSecret(existing.MixFiscal.Token) : settings.MixFiscal.Token,
                },
                Gestores = gestores,
            };
        }

        // The caller gets the unprotected, normalized settings, while only the protected copy
        // reaches the disk.
        var unprotected = NormalizeDefaults(settings);
        var protectedSettings = ProtectSettings(unprotected);
        await WriteSettingsAsync(protectedSettings, cancellationToken);

        return unprotected;
    }

    private async Task<CoreSettings?> ReadExistingSettingsAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<CoreSettings>(stream, JsonOptions, cancellationToken);
    }

    private async Task MigrateSecretsIfNeededAsync(CoreSettings loaded, CoreSettings unprotected, CancellationToken cancellationToken)
    {
        var protectedSettings = ProtectSettings(unprotected);
        // The rule-count check catches defaults added by NormalizeDefaults that the file lacked,
        // so they get persisted; any difference in the three secret fields also causes a rewrite.
        if (loaded.MixFiscal.Token == protectedSettings.MixFiscal.Token
            && loaded.Gestores.Username == protectedSettings.Gestores.Username
            && loaded.Gestores.Password == protectedSettings.Gestores.Password
            && loaded.Tax.IcmsCfopRules.Count == protectedSettings.Tax.IcmsCfopRules.Count)
        {
            return;
        }

        await WriteSettingsAsync(protectedSettings, cancellationToken);
    }

    private async Task WriteSettingsAsync(CoreSettings settings, CancellationToken cancellationToken)
    {
        // Serialization finishes in the temp file before the live file is swapped, and the
        // previous file is kept as .bak; the first write uses Move because Replace needs an
        // existing destination.
        var tempPath = _path + ".tmp";
        var backupPath = _path + ".bak";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
        }

        if (File.Exists(_path))
        {
            File.Replace(tempPath, _path, backupPath, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(tempPath, _path);
        }
    }

    private static CoreSettings ProtectSettings(CoreSettings settings)
    {
        return settings with
        {
            MixFiscal = settings.MixFiscal with
            {
                Token = ProtectSecret(settings.MixFiscal.Token),
            },
            Gestores = settings.Gestores with
            {
                Username = ProtectSecret(settings.Gestores.Username),
                Password = ProtectSecret(settings.Gestores.Password),
            },
        };
    }

    private static CoreSettings NormalizeDefaults(CoreSettings settings)
    {
        // A non-empty rule list is kept as is; only an empty list is replaced by the full default
        // set.
        if (settings.Tax.IcmsCfopRules.Count > 0)
        {
            return settings;
        }

        return settings with
        {
            Tax = settings.Tax with
            {
                IcmsCfopRules = DefaultIcmsCfopRules.All,
            },
        };
    }

    private static CoreSettings UnprotectSettings(CoreSettings settings)
    {
        return settings with
        {
            MixFiscal = settings.MixFiscal with
            {
                Token = UnprotectSecret(settings.MixFiscal.Token),
            },
            Gestores = settings.Gestores with
            {
                Username = UnprotectSecret(settings.Gestores.Username),
                Password = UnprotectSecret(settings.Gestores.Password),
            },
        };
    }

    private static string ProtectSecret(string value)
    {
        return CoreSecretProtector.ProtectString(value, Entropy);
    }

    private static string UnprotectSecret(string value)
    {
        return CoreSecretProtector.UnprotectString(value, Entropy);
    }

    private static CoreSettings ApplyGestoresConnectionXml(CoreSettings settings)
    {
        // A blank configured path falls back to a fixed Windows path, and that resolved path is
        // stored back into the settings.
        var connectionXmlPath = string.IsNullOrWhiteSpace(settings.Gestores.ConnectionXmlPath)
            ? @"C:\Gestor\Gestores\Conexao.xml"
            : settings.Gestores.ConnectionXmlPath;

        if (!File.Exists(connectionXmlPath))
        {
            throw new FileNotFoundException(
                $"Arquivo de conexao do Gestores nao encontrado: {connectionXmlPath}. O CORE precisa desse arquivo para localizar o servidor do Gestores.",
                connectionXmlPath);
        }

        try
        {
            var document = System.Xml.Linq.XDocument.Load(connectionXmlPath);
            // Only the first ROW element anywhere in the document is read.
            var row = document.Descendants("ROW").FirstOrDefault();
            if (row is null)
            {
                throw new InvalidOperationException($"Arquivo de conexao do Gestores sem elemento ROW: {connectionXmlPath}.");
            }

            // Names are tried in order; for example, a row with both NOM_SVR and HOST uses
            // NOM_SVR.
            var host = ReadAttribute(row, "NOM_SVR", "HOST", "SERVER", "SERVIDOR");
            var port = ReadAttribute(row, "NUM_POR", "PORT", "PORTA");
            var database = ReadAttribute(row, "NOM_DB", "DATABASE", "BANCO", "DB");
            var username = ReadAttribute(row, "NOM_USU", "NOM_USR", "USUARIO", "USERNAME", "USER", "USR", "LOGIN", "NOM_USUARIO");
            var password = ReadAttribute(row, "SENHA", "PASSWORD", "PASS", "PWD", "NOM_SEN", "DES_SEN", "SENHA_BD", "DB_PASSWORD");

            if (string.IsNullOrWhiteSpace(host))
            {
                throw new InvalidOperationException($"Arquivo de conexao do Gestores sem NOM_SVR: {connectionXmlPath}.");
            }

            // A missing port attribute reads as an empty string, which fails parsing and raises
            // this error.
            if (!int.TryParse(port, out var portNumber))
            {
                throw new InvalidOperationException($"Arquivo de conexao do Gestores sem NUM_POR valido: {connectionXmlPath}.");
            }

            if (string.IsNullOrWhiteSpace(database))
            {
                throw new InvalidOperationException($"Arquivo de conexao do Gestores sem NOM_DB: {connectionXmlPath}.");
            }

            return settings with
            {
                Gestores = settings.Gestores with
                {
                    ConnectionXmlPath = connectionXmlPath,
                    Host = host,
                    Port = portNumber,
                    Database = database,
                    Username = string.IsNullOrWhiteSpace(username) ? settings.Gestores.Username : username,
                    Password = string.IsNullOrWhiteSpace(password) ? settings.Gestores.Password : password,
                },
            };
        }
        catch (Exception ex) when (ex is not FileNotFoundException and not InvalidOperationException)
        {
            throw new InvalidOperationException($"Nao foi possivel ler o arquivo de conexao do Gestores: {connectionXmlPath}. Detalhe: {ex.Message}", ex);
        }
    }

    private static string ReadAttribute(System.Xml.Linq.XElement element, params string[] names)
    {
        foreach (var name in names)
        {
            // Attribute names match by local name, ignoring case, and values are trimmed; a
            // whitespace-only value counts as missing, so the next name is tried.
            var value = element.Attributes()
                .FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                ?.Value
                .Trim();

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }
}
