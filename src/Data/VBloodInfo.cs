using Stunlock.Core;

namespace DragUI.Data;

// A V Blood's identity and where to find it. Act 5 rows are labelled as shards.
sealed record VBloodInfo(string Name, PrefabGUID Guid, string PrefabName, int Act, string Region, int DefaultRespawnSeconds)
{
    /// <summary>
    /// Only Act 5 becomes "Shard"; any other value shows as "Act N".
    /// </summary>
    public string ActLabel => Act == 5 ? "Shard" : $"Act {Act}";
}
