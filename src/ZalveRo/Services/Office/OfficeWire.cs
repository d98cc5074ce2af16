/*
 * Frames JSON objects for the connection between the office server and its PCs. Write sends a
 * five-byte header: a big-endian length, then a flag byte whose bit 0 marks a gzip body. Read
 * reverses this and returns null only at a clean close between messages. The class also derives
 * certificate fingerprints and short codes, and reads typed fields from messages, falling back to
 * empty or zero.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalveRo.Services.Office;

/// <summary>
/// Length-prefixed JSON messages between the office server and the PCs, gzip-compressed above a set size.
/// </summary>
public static class OfficeWire
{
    public const int Port = 45830;
    public const int DiscoveryPort = 45831;
    public const int Protocol = 1;
    public const string Product = "Lordanex-IT Travel";
    public const string DiscoverText = "LORDANEX-IT-TRAVEL-DISCOVER-1";

    /// <summary>
    /// A null naming policy keeps property names exactly as written.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// Caps the body size as it travels, after any compression; Read uses the same limit for
    /// incoming lengths.
    /// </summary>
    private const int MaxFrame = 128 * 1024 * 1024;
    private const int CompressFrom = 16 * 1024;

    public static void Write(Stream stream, JsonObject message)
    {
        var json = Encoding.UTF8.GetBytes(message.ToJsonString(Json));
        byte flags = 0;
        // For example, a 20,000-byte body is gzipped and flagged 1, while a 1,000-byte body goes
        // out as is with flag 0.
        if (json.Length >= CompressFrom)
        {
            using var buffer = new MemoryStream();
            // The gzip stream is closed before ToArray so its final block is in the buffer;
            // leaveOpen keeps the buffer readable after that.
            using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true)) gzip.Write(json);
            json = buffer.ToArray();
            flags = 1;
        }
        // Checked after compression, so only the bytes actually sent count against the limit.
        if (json.Length > MaxFrame) throw new InvalidDataException("The message is too large.");
        var header = new byte[5];
        BinaryPrimitives.WriteInt32BigEndian(header, json.Length);
        header[4] = flags;
        stream.Write(header);
        stream.Write(json);
        stream.Flush();
    }

    public static JsonObject? Read(Stream stream)
    {
        var header = new byte[5];
        if (!ReadExactly(stream, header)) return null;
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // A negative value or one above MaxFrame is rejected before any buffer is allocated for
        // it.
        if (length is < 0 or > MaxFrame) throw new InvalidDataException("A message with an invalid length was received.");
        var json = new byte[length];
        if (!ReadExactly(stream, json)) throw new EndOfStreamException("The connection closed in the middle of a message.");
        if ((header[4] & 1) != 0)
        {
            // Decompressed through a loop so the expanded size can be capped.
            using var gzip = new GZipStream(new MemoryStream(json), CompressionMode.Decompress);
            using var decompressed = new MemoryStream();
            var part = new byte[81920];
            int read;
            long total = 0;
            while ((read = gzip.Read(part, 0, part.Length)) > 0)
            {
                total += read;
                // Caps the expanded body at 512 MiB even though the compressed frame is at most
                // 128 MiB.
                if (total > 512L * 1024 * 1024) throw new InvalidDataException("The message is too large.");
                decompressed.Write(part, 0, read);
            }
            json = decompressed.ToArray();
        }
        // Anything that parses but is not an object, such as an array or a bare number, is
        // rejected.
        return JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("The message is not a JSON object.");
    }

    /// <summary>False at a clean close before a message; a close in the middle of one throws.</summary>
    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        var at = 0;
        while (at < buffer.Length)
        {
            var read = stream.Read(buffer, at, buffer.Length - at);
            if (read == 0)
            {
                if (at == 0) return false;
                throw new EndOfStreamException("The connection closed in the middle of a message.");
            }
            at += read;
        }
        return true;
    }

    /// <summary>All 32 bytes of SHA-256 over the certificate's DER, in upper-case hex.</summary>
    public static string Fingerprint(X509Certificate certificate) => Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>The first 12 hex characters of the fingerprint, in groups of four, for people to compare by eye.</summary>
    public static string ShortCode(string fingerprint)
    {
        var hex = Normalize(fingerprint);
        // Example: "ab:cd:12:34:56:78:9a..." normalizes to "ABCD123456789A..." and gives
        // "ABCD-1234-5678". Input with fewer than 12 hex digits is returned normalized but
        // ungrouped.
        return hex.Length >= 12 ? $"{hex[..4]}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}" : hex;
    }

    public static string Normalize(string? fingerprint)
    {
        var builder = new StringBuilder();
        // Any character that is not a hex digit, such as a colon or space, is dropped, and letters
        // are upper-cased. A null input gives an empty string.
        foreach (var c in fingerprint ?? "")
            if (Uri.IsHexDigit(c)) builder.Append(char.ToUpperInvariant(c));
        return builder.ToString();
    }

    /// <summary>
    /// A missing property, a non-string value or a null object gives "".
    /// </summary>
    public static string Str(JsonObject? o, string name) => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";

    /// <summary>
    /// Accepts long, int or double values; doubles are truncated toward zero, so 3.9 gives 3.
    /// Anything else gives 0.
    /// </summary>
    public static long Long(JsonObject? o, string name) => o?[name] is JsonValue v
        ? v.TryGetValue(out long l) ? l : v.TryGetValue(out int i) ? i : v.TryGetValue(out double d) ? (long)d : 0L
        : 0L;

    public static long AsLong(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue(out long l) ? l : v.TryGetValue(out int i) ? i : v.TryGetValue(out double d) ? (long)d : 0L
        : 0L;

    /// <summary>
    /// True only for a JSON boolean true; the string "true" gives false.
    /// </summary>
    public static bool Bool(JsonObject? o, string name) => o?[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

/// <summary>
/// One failed step, carrying a stable code beside its message.
/// </summary>
public sealed class OfficeException(string code, string message) : InvalidOperationException(message)
{
    /// <summary>
    /// Machine-readable code that travels beside the human message.
    /// </summary>
    public string Code { get; } = code;
}
