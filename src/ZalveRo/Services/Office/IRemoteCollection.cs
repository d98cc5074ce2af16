using System.Text.Json.Nodes;

namespace ZalveRo.Services.Office;

/// What makes a repository show what another PC last saved, without discarding anything here is editing.
public interface IRemoteCollection
{
    string Name { get; }
    void ApplyRemote(IReadOnlyList<(string Id, JsonObject? Record, long Rev)> changes);

    // The office has no records at all for this collection. Unlike ApplyRemote with an empty list,
    // which is the harmless "nothing new" answer.
    void Forget();
}
