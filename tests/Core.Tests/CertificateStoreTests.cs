/*
 * Checks the A1 certificate store resolved from a test host. The first test makes a self-signed
 * RSA certificate, exports it as a password-protected PKCS#12 file, saves it and compares the
 * reported status with the certificate before removing it. The second test feeds the store inputs
 * it must refuse, compares each refusal message and then expects nothing to be configured.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Core.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

public class CertificateStoreTests
{
    private const string Password = "senha-pfx";
    private readonly ISefazGtinCertificateStore _store = TestHost.Create(out _).GetRequiredService<ISefazGtinCertificateStore>();

    /// <summary>
    /// The certificate is valid from one year before notAfter up to notAfter, so a past date yields
    /// a certificate that is already expired. The subject's serial number supplies the document the
    /// store reports.
    /// </summary>
    private static X509Certificate2 MakeCertificate(DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Loja Exemplo, SERIALNUMBER=123.456.789-01", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(notAfter.AddYears(-1), notAfter);
    }

    [Fact]
    public async Task SaveReportsTheCertificateAndRemoveClearsIt()
    {
        using var certificate = MakeCertificate(DateTimeOffset.Now.AddYears(1));

        await _store.SaveAsync("loja.pfx", certificate.Export(X509ContentType.Pkcs12, Password), Password, CancellationToken.None);
        var status = await _store.GetStatusAsync(CancellationToken.None);

        Assert.True(status.Configured);
        Assert.Equal("loja.pfx", status.FileName);
        Assert.Equal(certificate.Subject, status.Subject);
        // The document is the subject's serial number with digits only, e.g. "123.456.789-01"
        // becomes "12345678901".
        Assert.Equal("12345678901", status.Document);
        Assert.Equal(new DateTimeOffset(certificate.NotAfter), status.ValidUntil);

        await _store.RemoveAsync(CancellationToken.None);
        Assert.False((await _store.GetStatusAsync(CancellationToken.None)).Configured);
    }

    [Fact]
    public async Task SaveRefusesWhatIsNotAValidA1Certificate()
    {
        using var valid = MakeCertificate(DateTimeOffset.Now.AddYears(1));
        using var expired = MakeCertificate(DateTimeOffset.Now.AddDays(-1));
        // Reloading the certificate-only export drops the private key, so the PKCS#12 file built
        // from it later has no key.
        using var publicOnly = X509CertificateLoader.LoadCertificate(valid.Export(X509ContentType.Cert));
        var pfx = valid.Export(X509ContentType.Pkcs12, Password);

        // Returns the message of the InvalidOperationException that SaveAsync must throw; the test
        // fails if nothing, or another exception type, is thrown.
        async Task<string> Refusal(string fileName, byte[] bytes, string password) =>
            (await Assert.ThrowsAsync<InvalidOperationException>(() => _store.SaveAsync(fileName, bytes, password, CancellationToken.None))).Message;

        Assert.Equal("Não foi possível abrir o certificado A1 com a senha informada.", await Refusal("loja.pfx", pfx, "errada"));
        // The password is correct here, so the refusal rests on the ".cer" extension alone.
        Assert.Equal("O certificado A1 precisa estar em formato .pfx ou .p12.", await Refusal("loja.cer", pfx, Password));
        Assert.Equal("O certificado A1 está vencido.", await Refusal("loja.p12", expired.Export(X509ContentType.Pkcs12, Password), Password));
        // StartsWith is used because the refusal message goes on past this opening sentence.
        Assert.StartsWith("O arquivo informado não possui chave privada.", await Refusal("loja.pfx", publicOnly.Export(X509ContentType.Pkcs12, Password), Password));
        Assert.False((await _store.GetStatusAsync(CancellationToken.None)).Configured);
    }
}
