/*
 * Declares the fields common to stored records, and a generic wrapper that carries a list of items
 * together with a schema number.
 */
namespace ZalveRo.Models;

/// <summary>The fields every stored record has.</summary>
public abstract class AppRecord
{
    public string Id { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime ChangedUtc { get; set; }
    public long Rev { get; set; }
    public string CreatedBy { get; set; } = "";
    public string ChangedBy { get; set; } = "";
}

public sealed class CollectionFile<T>
{
    public int Schema { get; set; } = 1;
    public List<T> Items { get; set; } = new();
}
