/*
 * Turns secret strings and byte arrays into prefixed Base64 text, and turns that text back. On
 * Windows it protects with DPAPI for the current user. Elsewhere it uses AES-GCM with a key from
 * the CORE_SETTINGS_SECRET_KEY variable, or from a random key file in the settings root that is
 * created on first use. The prefix on a stored value selects how it is opened, and values without
 * a known prefix pass through unchanged. The caller's entropy array is extra entropy for DPAPI,
 * and for AES-GCM it is the associated data and the PBKDF2 salt for passphrase keys.
 */
namespace Core.Infrastructure.Settings;

using System.Security.Cryptography;
using System.Text;

internal static class CoreSecretProtector
{
    private const string DpapiPrefix = "dpapi:v1:";
    private const string AesPrefix = "aesgcm:v1:";

    public static string ProtectString(string value, byte[] entropy)
    {
        // Blank values and values that already carry a prefix come back as they are, so protecting
        // twice never adds a second layer.
        if (string.IsNullOrWhiteSpace(value) ||
            value.StartsWith(DpapiPrefix, StringComparison.Ordinal) ||
            value.StartsWith(AesPrefix, StringComparison.Ordinal))
        {
            return value;
        }

        return ProtectBytes(Encoding.UTF8.GetBytes(value), entropy);
    }

    public static string UnprotectString(string value, byte[] entropy)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (value.StartsWith(DpapiPrefix, StringComparison.Ordinal))
        {
            // A DPAPI value can only be opened on Windows; elsewhere the error asks the user to
            // save again, which re-protects the value with AES-GCM.
            if (!OperatingSystem.IsWindows())
            {
                throw new InvalidOperationException(
                    "As credenciais salvas do CORE usam DPAPI do Windows e nao podem ser abertas neste servidor Linux. Salve as configuracoes novamente neste ambiente.");
            }

            try
            {
                var data = Convert.FromBase64String(value[DpapiPrefix.Length..]);
                var bytes = ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                throw new InvalidOperationException(
                    "Nao foi possivel abrir as credenciais salvas do CORE. Elas foram protegidas para este usuario do Windows.",
                    ex);
            }
        }

        if (value.StartsWith(AesPrefix, StringComparison.Ordinal))
        {
            var bytes = UnprotectAes(value[AesPrefix.Length..], entropy);
            return Encoding.UTF8.GetString(bytes);
        }

        // A value with no known prefix is taken to be plain text and returned unchanged.
        return value;
    }

    public static string ProtectBytes(byte[] bytes, byte[] entropy)
    {
        // The branch is chosen by the operating system at protect time, so a file written on
        // Windows holds dpapi values and one written elsewhere holds aesgcm values.
        if (OperatingSystem.IsWindows())
        {
            var data = ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser);
            return DpapiPrefix + Convert.ToBase64String(data);
        }

        return AesPrefix + ProtectAes(bytes, entropy);
    }

    private static string ProtectAes(byte[] bytes, byte[] entropy)
    {
        // Each call draws a fresh random 12-byte nonce, so protecting the same secret twice gives
        // different text.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[bytes.Length];

        using var aes = new AesGcm(LoadOrCreateAesKey(entropy), tag.Length);
        aes.Encrypt(nonce, bytes, cipher, tag, entropy);

        // The payload is laid out as nonce (12 bytes), tag (16 bytes) and ciphertext; for example,
        // a 5-byte secret gives 33 bytes, which Base64 turns into 44 characters.
        var result = new byte[nonce.Length + tag.Length + cipher.Length];
        Buffer.BlockCopy(nonce, 0, result, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, result, nonce.Length, tag.Length);
        Buffer.BlockCopy(cipher, 0, result, nonce.Length + tag.Length, cipher.Length);

        return Convert.ToBase64String(result);
    }

    private static byte[] UnprotectAes(string payloadText, byte[] entropy)
    {
        try
        {
            var payload = Convert.FromBase64String(payloadText);
            // The 28-byte nonce and tag header must be followed by at least one ciphertext byte,
            // which gives the minimum of 29.
            if (payload.Length < 29)
            {
                throw new FormatException("Payload AES invalido.");
            }

            var nonce = payload[..12];
            var tag = payload[12..28];
            var cipher = payload[28..];
            var bytes = new byte[cipher.Length];

            using var aes = new AesGcm(LoadOrCreateAesKey(entropy), tag.Length);
            // Decrypt fails the tag check with a CryptographicException if the key or the entropy
            // differs from the one used to encrypt; that exception is wrapped below.
            aes.Decrypt(nonce, cipher, tag, bytes, entropy);
            return bytes;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new InvalidOperationException(
                "Nao foi possivel abrir as credenciais salvas do CORE neste servidor.",
                ex);
        }
    }

    private static byte[] LoadOrCreateAesKey(byte[] entropy)
    {
        // The environment variable takes precedence over the key file, so setting or changing it
        // leaves aesgcm values written under the other key unreadable.
        var configured = Environment.GetEnvironmentVariable("CORE_SETTINGS_SECRET_KEY");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return DeriveKey(configured, entropy);
        }

        var keyPath = Path.Combine(CoreSettingsPaths.ResolveRoot(), "core-secret.key");
        if (File.Exists(keyPath))
        {
            // The key file's Base64 content is used as the key without any derivation.
            return Convert.FromBase64String(File.ReadAllText(keyPath));
        }

        // On first use, a random 32-byte AES-256 key is written to the settings root and reused on
        // later calls.
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllText(keyPath, Convert.ToBase64String(key));
        TryRestrictKeyFile(keyPath);
        return key;
    }

    private static byte[] DeriveKey(string configured, byte[] entropy)
    {
        try
        {
            var raw = Convert.FromBase64String(configured);
            // A Base64 value that decodes to exactly 32 bytes is used directly as the key; other
            // lengths fall through to derivation.
            if (raw.Length == 32)
            {
                return raw;
            }
        }
        catch (FormatException)
        {
            // Not a Base64 key: derive one from the configured text.
        }

        // PBKDF2-SHA256 with 200,000 iterations and the entropy as salt turns the same passphrase
        // into a different 32-byte key for each store's entropy.
        return Rfc2898DeriveBytes.Pbkdf2(configured, entropy, 200_000, HashAlgorithmName.SHA256, 32);
    }

    private static void TryRestrictKeyFile(string path)
    {
        // Only Unix permissions are adjusted, to owner read and write; on Windows the file keeps
        // its default access.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (IOException)
        {
            // The app may still run if the filesystem does not support POSIX permissions.
        }
        catch (UnauthorizedAccessException)
        {
            // User cannot lower the file permission; keep the generated key available.
        }
    }
}
