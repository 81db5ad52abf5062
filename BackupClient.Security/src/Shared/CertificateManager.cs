using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Serilog;
using Shared.Contracts.Interfaces;

namespace Shared.Security.Certificates;

/// <summary>Loads client certificates from PFX/CER files and checks their validity window and chain.</summary>
public sealed class CertificateManager : ICertificateManager
{
    private readonly ILogger _logger = Log.ForContext<CertificateManager>();

    public X509Certificate2 LoadCertificate(string path, string? password = null)
    {
        try
        {
            return X509CertificateLoader.LoadPkcs12FromFile(path, password);
        }
        catch (CryptographicException)
        {
            // Not a PKCS#12 container: a plain DER/PEM certificate without a private key.
            return X509CertificateLoader.LoadCertificateFromFile(path);
        }
    }

    public bool ValidateCertificate(X509Certificate2 certificate)
    {
        var now = DateTime.Now;
        if (now < certificate.NotBefore || now > certificate.NotAfter)
        {
            _logger.Warning("Sertifika geçerlilik süresi dışında: {Thumbprint} ({From} - {To})",
                certificate.Thumbprint, certificate.NotBefore, certificate.NotAfter);
            return false;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        var ok = chain.Build(certificate);
        if (!ok)
        {
            _logger.Warning("Sertifika zinciri doğrulanamadı: {Status}",
                string.Join(", ", chain.ChainStatus.Select(s => s.Status)));
        }

        return ok;
    }
}
