using System.Collections.Concurrent;
using WelroRo.Client.Storage;

namespace WelroRo.Client.Identity;

/// <summary>
/// Remembers the first revocation key seen for each discovery id, so a later,
/// different key can be told apart. The pins are kept in the client database.
/// </summary>
public sealed class RevocationPinStore
{
    private sealed class Pin
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public required string Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("key")] public required string Key { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("first_seen")] public DateTime FirstSeen { get; set; }
    }

    private readonly DocCollection<Pin> _docs;
    private readonly List<Pin> _pins;
    private readonly object _lock = new();

    public RevocationPinStore(ClientDatabase db)
    {
        _docs = new DocCollection<Pin>(db, "revocation_pins", pin => pin.Id);
        _pins = _docs.Load();
    }

    public string? Find(string discoveryId)
    {
        lock (_lock)
            return _pins.Find(pin => pin.Id == discoveryId)?.Key;
    }

    /// <summary>Pins the key on first sight; afterwards tells whether the key matches the pinned one.</summary>
    public bool TryPin(string discoveryId, string keyBase64)
    {
        // A blank key is never pinned and reads as a mismatch.
        if (string.IsNullOrWhiteSpace(keyBase64)) return false;
        lock (_lock)
        {
            // First key wins: a later different key never replaces the pin, it only returns false.
            var existing = _pins.Find(pin => pin.Id == discoveryId);
            if (existing != null) return existing.Key == keyBase64;
            _pins.Add(new Pin { Id = discoveryId, Key = keyBase64, FirstSeen = DateTime.UtcNow });
            // Saves the whole list while still holding the lock, so concurrent pins cannot write
            // an older list over a newer one.
            _docs.Save(_pins);
            return true;
        }
    }

    public IReadOnlyList<(string Id, string Key)> All
    {
        get
        {
            // Returns a copy, so callers can iterate while other threads pin.
            lock (_lock)
                return _pins.Select(pin => (pin.Id, pin.Key)).ToList();
        }
    }
}
