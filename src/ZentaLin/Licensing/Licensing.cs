/*
 * Makes and checks signed licence keys, and derives a short code naming a PC. Create serializes a
 * payload to JSON, signs those exact bytes with ECDSA over SHA-256, and returns the product
 * prefix, the base64url body, a dot and the base64url signature. TryRead strips whitespace, checks
 * the prefix, verifies the signature against a base64 public key, and only then deserializes and
 * checks the product and version. PcCode hashes the product with the machine's identity, and
 * NormalizePc brings typed codes into the same grouped form that Create stores.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZentaLin.Licensing;

/// <summary>What a licence key says — signed by ZentaLin, so it cannot be typed up for free.</summary>
public sealed class LicensePayload
{
    public int V { get; set; } = 1;
    public string Product { get; set; } = "ZentaLin Fleet";
    public string Id { get; set; } = "";
    public string Company { get; set; } = "";
    public string Pc { get; set; } = "";
    public DateTime IssuedUtc { get; set; }
    public DateTime? Expires { get; set; }
    public string Notes { get; set; } = "";
}

public static class LicenseFormat
{
    // One number is a key for that product only.
    public const string Fleet = "ZentaLin Fleet";
    public const string Supplies = "ZentaLin Supplies";
    public const string Sim = "ZentaLin SIM";
    public const string Admin = "ZentaLin Admin";
    public const string Travel = "Lordanex-IT Travel";

    public static readonly string[] Products = { Fleet, Supplies, Sim, Admin, Travel };

    private const string PrivateHeader = "ZENTALIN FLEET SIGNING KEY (keep secret)";

    /// Each product's keys start with its own prefix, so a key says right away which app it opens
    /// (and a key pasted in the wrong app is recognised and explained).
    public static string PrefixFor(string product) => product switch
    {
        Supplies => "NXS1-",
        Sim => "NXM1-",
        Admin => "NXA1-",
        Travel => "NXT1-",
        _ => "NXF1-",
    };

    public static string Create(LicensePayload payload, ECDsa signingKey)
    {
        // With no Id set, one is made from the first 12 hex digits of a new GUID, upper-cased; the
        // payload itself is changed, so the caller sees the Id, Pc and Expires that went into the
        // key.
        if (payload.Id.Length == 0)
            payload.Id = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        payload.Pc = NormalizePc(payload.Pc);
        // Only the date of the expiry is kept; the time of day is dropped before signing.
        payload.Expires = payload.Expires?.Date;
        var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload);
        // The signature covers these exact bytes, which is why TryRead verifies the raw body
        // before it deserializes anything.
        var sig = signingKey.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Base64url leaves no '+', '/' or '=' in the key, so the dot between body and signature is
        // its only dot.
        return PrefixFor(payload.Product) + B64(body) + "." + B64(sig);
    }

    public static bool TryRead(string text, string? publicKey, string product, out LicensePayload? payload, out string error)
    {
        payload = null;
        var expected = PrefixFor(product);
        // Whitespace is removed anywhere in the text, so a key broken over lines or pasted with
        // spaces still reads.
        var key = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (key.Length == 0) { error = "Paste the licence key."; return false; }
        // A licence key is for one product. Say so if someone pastes it in the wrong app.
        var other = Products.FirstOrDefault(p => p != product && key.StartsWith(PrefixFor(p), StringComparison.Ordinal));
        if (other is not null)
        {
            error = "This licence key is for another ZentaLin app, not " + product + ".";
            return false;
        }
        // The key must hold exactly one dot, and the 4000-character cap stops decoding of
        // oversized text.
        if (!key.StartsWith(expected, StringComparison.Ordinal) || key.Count(c => c == '.') != 1 || key.Length > 4000)
        { error = "This is not a " + product + " licence key."; return false; }
        if (string.IsNullOrWhiteSpace(publicKey)) { error = "This copy of " + product + " was built without a licence public key, so keys cannot be checked."; return false; }
        try
        {
            // The dot-count check above guarantees this split gives exactly two parts.
            var parts = key[expected.Length..].Split('.');
            var body = FromB64(parts[0]);
            var sig = FromB64(parts[1]);
            using var ecdsa = ECDsa.Create();
            // The public key is the base64 SubjectPublicKeyInfo text that PublicKeyText produces.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);
            if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { error = "This licence key is not valid (it was changed, or not made for this app)."; return false; }
            payload = System.Text.Json.JsonSerializer.Deserialize<LicensePayload>(body);
            // Even with a good signature, the product named inside the body must match and V must
            // be 1.
            if (payload is null || payload.Product != product || payload.V != 1)
            { payload = null; error = "This licence key is for a different product."; return false; }
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException
                                   or System.Text.Json.JsonException or ArgumentException)
        { error = "This licence key is damaged. Copy the whole key again."; return false; }
    }

    public static ECDsa NewSigningKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// The public key as text, ready for DevOptions.LicensePublicKey.
    public static string PublicKeyText(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// The signing key, for keeping somewhere safe — one file per product.
    public static string ExportSigningKey(ECDsa key, string password)
    {
        // The private key is encrypted with AES-256-CBC, the password being stretched with SHA-256
        // over 600000 iterations.
        var pkcs8 = key.ExportEncryptedPkcs8PrivateKey(password,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600000));
        // The file holds a header line, the base64 key wrapped over lines, an end line, and a
        // PUBLIC line carrying the public key text.
        return "-----" + PrivateHeader + "-----\n"
             + Convert.ToBase64String(pkcs8, Base64FormattingOptions.InsertLineBreaks)
             + "\n-----END-----\nPUBLIC " + PublicKeyText(key) + "\n";
    }

    public static ECDsa ImportSigningKey(string fileText, string password)
    {
        // Dropping every line that starts with "-----" or "PUBLIC " and joining the trimmed rest
        // gives back the base64 of the encrypted key.
        var b64 = string.Concat(fileText.Split('\n').Where(l => !l.StartsWith("-----") && !l.StartsWith("PUBLIC ")).Select(l => l.Trim()));
        var key = ECDsa.Create();
        // Bad base64 becomes a CryptographicException; any other failure, such as a wrong
        // password, is rethrown as is; the key is disposed either way.
        try { key.ImportEncryptedPkcs8PrivateKey(password, Convert.FromBase64String(b64), out _); }
        catch (FormatException) { key.Dispose(); throw new CryptographicException("The signing key file is damaged."); }
        catch { key.Dispose(); throw; }
        return key;
    }

    // ---------- PC code ----------

    const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// The short, stable code that names this PC: 16 characters in four groups of four.
    public static string PcCode(string product)
    {
        string machine = "";                         // OS-specific identity, so it is a best-effort fallback too
        try
        {
            // The 64-bit registry view is asked for explicitly, so the value read does not depend
            // on the process being 32- or 64-bit.
            using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var cg = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machine = cg?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException or IOException)
        { /* fall back on the machine name below */ }
        // A missing or empty registry value falls back on the machine name.
        if (machine.Length == 0) machine = Environment.MachineName;
        // The product is mixed in, so one PC gives a different code per product; trimming and
        // upper-casing keep case from changing it.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(product + "|" + machine.Trim().ToUpperInvariant()));
        var sb = new StringBuilder();
        // Each of the first 16 hash bytes picks a letter by its value modulo 32; for example, byte
        // 200 gives 200 % 32 = 8, the character '8'.
        for (int i = 0; i < 16; i++) sb.Append(Crockford[hash[i] % 32]);
        return Format(sb.ToString());
    }

    /// Uppercase letters and digits in the readable alphabet, in groups of four.
    public static string NormalizePc(string code)
    {
        // Only letters and digits survive, so hyphens and spaces typed by a person are dropped.
        var c = new string((code ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        c = c.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        return c.Length == 0 ? "" : Format(c);
    }

    public static bool IsValidPc(string code)
    {
        // Valid only when exactly 16 characters remain and each is in the alphabet.
        var c = NormalizePc(code).Replace("-", "");
        return c.Length == 16 && c.All(ch => Crockford.Contains(ch));
    }

    /// <summary>
    /// Example: "ABCDEFGHJ" has length 9, so (9 + 3) / 4 = 3 groups: "ABCD-EFGH-J".
    /// </summary>
    static string Format(string c) => string.Join("-", Enumerable.Range(0, (c.Length + 3) / 4).Select(i => c.Substring(i * 4, Math.Min(4, c.Length - i * 4))));

    static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] FromB64(string text)
    {
        var t = text.Replace('-', '+').Replace('_', '/');
        // Example: a length of 10 gives (4 - 10 % 4) % 4 = 2 '=' signs; a length of 8 gives none.
        var padded = t + new string('=', (4 - t.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }
}
