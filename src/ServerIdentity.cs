using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Localka;

/// <summary>
/// The file server's long-lived TLS identity: a self-signed certificate whose private key stays in the
/// user's CNG key store, so paired devices can recognise the same server across restarts.
/// </summary>
public static class ServerIdentity
{
    /// <summary>
    /// The key name is derived from the data folder, so each folder has its own key.
    /// </summary>
    private static string KeyNameFor(string folder)
    {
        // The full path is lower-cased so different spellings of the same folder map to one key.
        // The name keeps the first 16 of the 64 hex digits, which is 64 bits of the hash.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(folder).ToLowerInvariant())));
        return "Localka-Server-v2-" + digest[..16];
    }

    /// <summary>
    /// The key lives in the user's CNG key store, specifically the Microsoft software provider —
    /// not in this file. Only the public certificate is stored on disk.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string folder)
    {
        Directory.CreateDirectory(folder);
        var certificatePath = Path.Combine(folder, "server.cer");
        var keyName = KeyNameFor(folder);
        // Both the file and the key must exist. If either is missing, a new identity is created,
        // which also deletes any leftover key.
        if (File.Exists(certificatePath) && CngKey.Exists(keyName))
        {
            try
            {
                var existingKey = new RSACng(CngKey.Open(keyName));
                using var certificate = new X509Certificate2(File.ReadAllBytes(certificatePath));
                // For example, a certificate whose NotAfter is 10:00 tomorrow is replaced from
                // 10:00 today onward.
                var now = DateTime.UtcNow;
                // Regenerate once it has less than a day of validity left.
                if (certificate.NotBefore.ToUniversalTime() <= now
                    && certificate.NotAfter.ToUniversalTime() > now.AddDays(1))
                {
                    // The returned copy carries the CNG key. The loaded certificate without a key
                    // is disposed by the using.
                    return certificate.CopyWithPrivateKey(existingKey);
                }
                // The expiring key is released here, and Create then deletes and replaces it.
                existingKey.Dispose();
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
            {
            }
        }

        // An unreadable certificate or key is treated as absent and replaced. Other exception
        // types propagate.
        return Create(certificatePath, keyName);
    }

    private static X509Certificate2 Create(string path, string keyName)
    {
        // Replacing the key invalidates every existing pairing.
        if (CngKey.Exists(keyName))
        {
            using var old = CngKey.Open(keyName);
            old.Delete();
        }

        var parameters = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            // No UI options, so creating the key never prompts.
            KeyCreationOptions = CngKeyCreationOptions.None,
            // The private key is never exported.
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption | CngKeyUsages.Signing,
        };
        // This is the key size in bits, passed to CNG as the raw bytes of an int.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072),
            CngPropertyOptions.None));
        var rsa = new RSACng(CngKey.Create(CngAlgorithm.Rsa, keyName, parameters));
        var request = new CertificateRequest("CN=Localka", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is not a CA, and this extension is marked critical. The key usage and
        // enhanced key usage extensions below are critical too.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], true));
        // NotBefore is set five minutes back so that a peer whose clock lags slightly accepts it
        // at once, as does the NotBefore check in LoadOrCreate.
        var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5));

        // Only the public half ever touches disk.
        File.WriteAllBytes(path + ".tmp", certificate.Export(X509ContentType.Cert));
        // The move replaces server.cer in one step, so an interrupted write leaves only the .tmp
        // file.
        File.Move(path + ".tmp", path, overwrite: true);
        return certificate;
    }

    /// <summary>
    /// Remove the identity, so the next start creates a fresh one. Existing pairings stop matching
    /// and the next connection asks again.
    /// </summary>
    public static void Reset(string folder)
    {
        var keyName = KeyNameFor(folder);
        if (CngKey.Exists(keyName))
        {
            using var key = CngKey.Open(keyName);
            key.Delete();
        }
        // The key is already gone at this point. If the certificate file cannot be deleted,
        // LoadOrCreate still rebuilds because the key no longer exists.
        try
        {
            File.Delete(Path.Combine(folder, "server.cer"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
