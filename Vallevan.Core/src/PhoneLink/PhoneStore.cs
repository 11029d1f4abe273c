using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Localization;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// The paired phones (name, token hash, received summaries) and the firewall rules Vallevan added,
/// kept in one owner-only JSON file in the config directory.
/// </summary>
public sealed class PhoneStore
{
    public const string FileName = "telefonlar.json";

    private readonly string _path;
    private readonly Lock _gate = new();
    private List<PairedPhone> _phones = [];
    private List<PhoneFirewallRule> _rules = [];

    public PhoneStore(string configDir)
    {
        _path = Path.Combine(configDir, FileName);
        try
        {
            if (File.Exists(_path))
            {
                var file = JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(_path));
                _phones = file?.Phones ?? [];
                _rules = file?.FirewallRules ?? [];
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LoadNote = L.T($"Eşli telefonlar okunamadı ({ex.Message}); telefonları yeniden eşlemeniz gerekebilir.");
        }
    }

    /// <summary>Raised after any change (on the thread that made it).</summary>
    public event Action? Changed;

    /// <summary>Why the file could not be read; null when it loaded (or did not exist yet).</summary>
    public string? LoadNote { get; }

    public IReadOnlyList<PairedPhone> Phones { get { lock (_gate) return [.. _phones]; } }

    public IReadOnlyList<PhoneFirewallRule> FirewallRules { get { lock (_gate) return [.. _rules]; } }

    public bool IsFull { get { lock (_gate) return _phones.Count >= PhoneLinkProtocol.MaxPhones; } }

    /// <summary>Adds a phone under the hash of its token; null when <see cref="PhoneLinkProtocol.MaxPhones"/> are paired.</summary>
    public PairedPhone? Add(string name, string token)
    {
        PairedPhone phone;
        lock (_gate)
        {
            if (_phones.Count >= PhoneLinkProtocol.MaxPhones) return null;
            phone = new PairedPhone
            {
                Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
                Name = name,
                TokenHash = PhoneTokens.Hash(token),
                PairedAt = DateTimeOffset.Now,
            };
            _phones.Add(phone);
            SaveLocked();
        }
        Changed?.Invoke();
        return phone;
    }

    /// <summary>The phone whose token this is; null for a missing or unknown token.</summary>
    public PairedPhone? Authenticate(string? bearer)
    {
        if (string.IsNullOrEmpty(bearer)) return null;
        lock (_gate) return _phones.FirstOrDefault(p => PhoneTokens.Matches(bearer, p.TokenHash));
    }

    /// <summary>Appends a received summary, keeping the last <see cref="PhoneLinkProtocol.HistoryLimit"/>; false when the phone is gone.</summary>
    public bool Record(string id, PhoneSnapshot snapshot)
    {
        lock (_gate)
        {
            int i = _phones.FindIndex(p => p.Id == id);
            if (i < 0) return false;
            var old = _phones[i];
            _phones[i] = old with
            {
                Snapshots = [.. old.Snapshots.Append(new ReceivedSnapshot(DateTimeOffset.Now, snapshot))
                    .TakeLast(PhoneLinkProtocol.HistoryLimit)],
            };
            SaveLocked();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>By id, else by a name (case-insensitive) that only one phone has; null otherwise.</summary>
    public PairedPhone? Find(string idOrName)
    {
        lock (_gate)
        {
            if (_phones.FirstOrDefault(p => p.Id == idOrName) is { } byId) return byId;
            var named = _phones.Where(p => string.Equals(p.Name, idOrName, StringComparison.CurrentCultureIgnoreCase)).ToList();
            return named.Count == 1 ? named[0] : null;
        }
    }

    /// <summary>Forgets a phone and its summaries; false when it was not there.</summary>
    public bool Remove(string id)
    {
        lock (_gate)
        {
            if (_phones.RemoveAll(p => p.Id == id) == 0) return false;
            SaveLocked();
        }
        Changed?.Invoke();
        return true;
    }

    public void AddFirewallRule(PhoneFirewallRule rule)
    {
        lock (_gate)
        {
            _rules.Add(rule);
            SaveLocked();
        }
        Changed?.Invoke();
    }

    public void RemoveFirewallRule(PhoneFirewallRule rule)
    {
        lock (_gate)
        {
            if (!_rules.Remove(rule)) return;
            SaveLocked();
        }
        Changed?.Invoke();
    }

    private void SaveLocked() =>
        PrivateFile.WriteAllText(_path, JsonSerializer.Serialize(new StoreFile(_phones, _rules), PhoneSnapshotJson.WriteOptions));

    private sealed record StoreFile(
        [property: JsonPropertyName("phones")] List<PairedPhone> Phones,
        [property: JsonPropertyName("firewallRules")] List<PhoneFirewallRule> FirewallRules);
}
