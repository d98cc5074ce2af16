/*
 * Keeps one RSA server certificate per folder: if the PFX file is missing, it builds and saves a
 * self-signed one. On every call the returned certificate is loaded from that file, so the first
 * run and later runs give the same key.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalveRo.Services.Office;

/// <summary>
/// The server keeps one self-signed certificate: created on first use, loaded from the folder from then on.
/// </summary>
public static class OfficeCertificate
{
    public static X509Certificate2 LoadOrCreate(string folder, string machine)
    {
        var path = Path.Combine(folder, "office-server.pfx");
        // On Windows the private key is placed in the machine key store and kept after the object
        // is disposed.
        var flags = OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet
            : X509KeyStorageFlags.DefaultKeySet;
        if (!File.Exists(path))
        {
            using var key = RSA.Create(3072);
            // Only letters and digits of the machine name are kept, e.g. "OFFICE-PC 1" becomes
            // "OFFICEPC1".
            var name = new X500DistinguishedName("CN=Lordanex-IT Travel Server " + new string(machine.Where(char.IsLetterOrDigit).ToArray()));
            var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, true));
            // Backdated one day and valid for twenty years.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            // Exported without a password, and the exported bytes are zeroed even if the write
            // fails.
            var pfx = created.Export(X509ContentType.Pfx);
            try { File.WriteAllBytes(path, pfx); }
            finally { CryptographicOperations.ZeroMemory(pfx); }
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null, flags);
    }
}
