namespace BraviNia.Shared;

/// <summary>Remembered machine identities on this (admin) machine: a given
///   requester identity should usually come from the same hardware. Verdicts
///   are advisory; the caller decides what to do with them.</summary>
public sealed class MachinePins
{
    public sealed class Pin
    {
        public string DeviceId { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string Owner { get; set; } = "";
        public string IdentityPub { get; set; } = "";
        public DateTimeOffset First { get; set; }
        public DateTimeOffset Last { get; set; }
    }

    public enum Verdict
    {
        /// <summary>Seen before, same identity as the pin.</summary>
        Matches,
        /// <summary>No pin with this deviceId or this machine/owner.</summary>
        FirstTime,
        /// <summary>This machine presents a different identity than a pin
        ///   keyed by its deviceId or machine/owner — the suspicious case.</summary>
        Changed,
        /// <summary>No identity presented, but the machine has a pin.</summary>
        Unsigned,
        /// <summary>No identity presented and no pin.</summary>
        NoIdentity,
    }

    private readonly string _path;
    private readonly List<Pin> _pins;
    private readonly object _lock = new();

    public MachinePins(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BraviNia", "machine-keys.json");
        // A missing or unreadable file starts an empty list; the next Save then replaces the
        // unreadable file.
        try { _pins = File.Exists(_path) ? Json.Deserialize<List<Pin>>(File.ReadAllText(_path)) ?? new() : new(); }
        catch { _pins = new(); }
    }

    /// <summary>
    /// A pin matches by deviceId alone, or by machine name and owner together, both compared
    /// without regard to case.
    /// </summary>
    private IEnumerable<Pin> Candidates(string deviceId, string machine, string owner) =>
        _pins.Where(p => p.DeviceId == deviceId
            || p.MachineName.Equals(machine, StringComparison.OrdinalIgnoreCase)
               && p.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase));

    public (Verdict Verdict, Pin? Pin) Check(string deviceId, string machine, string owner, string? identityPub)
    {
        lock (_lock)
        {
            var hits = Candidates(deviceId, machine ?? "", owner ?? "").ToList();
            if (string.IsNullOrEmpty(identityPub))
                return hits.Count > 0 ? (Verdict.Unsigned, hits[0]) : (Verdict.NoIdentity, null);
            // If any matching pin holds a different identity, the result is Changed even when
            // another pin matches exactly.
            var other = hits.FirstOrDefault(p => p.IdentityPub != identityPub);
            if (other != null) return (Verdict.Changed, other);
            return hits.Count > 0 ? (Verdict.Matches, hits[0]) : (Verdict.FirstTime, null);
        }
    }

    public void Remember(string deviceId, string machine, string owner, string identityPub)
    {
        if (string.IsNullOrEmpty(identityPub)) return;
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;
            var keep = Candidates(deviceId, machine ?? "", owner ?? "")
                .FirstOrDefault(p => p.IdentityPub == identityPub && p.DeviceId == deviceId);
            // Every other pin matching by deviceId or by name and owner is removed, so after this
            // call at most one pin covers this requester.
            _pins.RemoveAll(p => p != keep && (p.DeviceId == deviceId
                || p.MachineName.Equals(machine, StringComparison.OrdinalIgnoreCase)
                   && p.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase)));
            // The kept pin keeps its First time; machine name and owner are updated to the latest
            // values.
            if (keep != null) { keep.Last = now; keep.MachineName = machine ?? ""; keep.Owner = owner ?? ""; }
            else _pins.Add(new Pin { DeviceId = deviceId, MachineName = machine ?? "", Owner = owner ?? "",
                                     IdentityPub = identityPub, First = now, Last = now });
            Save();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then moving it over the target means a failed write
            // cannot leave a half-written pin file.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(_pins));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { }
    }
}
