using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalveRo.Services.Office;

/// <summary>Which office server this PC uses, pinned to its certificate. Stored per PC as office.json.</summary>
public sealed class OfficeConfig
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; } = OfficeWire.Port;
    public string Fingerprint { get; set; } = "";
    public string ServerName { get; set; } = "";

    public static string FilePath => Path.Combine(AppPaths.LocalFolder, "office.json");

    /// <summary>This PC's settings; not connected when there are none or they cannot be read.</summary>
    public static OfficeConfig Load()
    {
        try { return JsonFile.Read<OfficeConfig>(FilePath) ?? new OfficeConfig(); }
        catch (InvalidOperationException) { return new OfficeConfig(); }
    }

    public void Save()
    {
        Fingerprint = OfficeWire.Normalize(Fingerprint);
        JsonFile.Write(FilePath, this);
    }
}

/// <summary>An office server that answered the search on the local network.</summary>
public sealed class FoundServer
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public string Fingerprint { get; set; } = "";
    public string Version { get; set; } = "";
    public string Code => OfficeWire.ShortCode(Fingerprint);
}

public static class JsonNodeExtensions
{
    /// <summary>The node read as <typeparamref name="T"/>, the way the office server writes it.</summary>
    public static T? Into<T>(this JsonNode? node) => node is null ? default : node.Deserialize<T>(OfficeWire.Json);
}
