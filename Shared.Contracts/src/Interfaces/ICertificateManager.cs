/*
 * Loads an X509 certificate from a file path, with an optional password, and validates a
 * certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace Shared.Contracts.Interfaces;

public interface ICertificateManager
{
    X509Certificate2 LoadCertificate(string path, string? password = null);
    bool ValidateCertificate(X509Certificate2 certificate);
}
