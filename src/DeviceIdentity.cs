using System.Security.Cryptography;
using System.Text.Json;

namespace BraviNia.Shared;

/// <summary>
/// Persisted identity of this machine (device), generated once on first run.
/// </summary>
public sealed class DeviceIdentity
{
    public static string MachineDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                    "BraviNia");
    public static string UserDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                 "BraviNia");

    /// <summary>
    /// Checks the machine-wide folder first, then the per-user one; the first readable file with a
    /// non-empty DeviceId wins.
    /// </summary>
    public static DeviceIdentity LoadOrCreate()
    {
        // One identity per machine, shared across accounts: written under ProgramData first,
        // and adopted from the per-user location if that is where one exists.
        foreach (var dir in new[] { MachineDir, UserDir })
        {
            var path = Path.Combine(dir, "device.json");
            if (File.Exists(path))
            {
                try
                {
                    var id = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(path), Json.Options);
                    // Files that are unreadable or empty fall through to the next location, and
                    // finally to a fresh identity.
                    if (id is not null && id.DeviceId.Length > 0) return id;
                }
                catch { }
            }
        }

        var fresh = new DeviceIdentity
        {
            DeviceId = Guid.NewGuid().ToString("N"),
            DeviceKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
        };
        foreach (var dir in new[] { MachineDir, UserDir })
        {
            try
            {
                // Saved in the first folder that accepts the write; the second folder is tried
                // only if the first throws.
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "device.json"), JsonSerializer.Serialize(fresh, Json.Options));
                return fresh;
            }
            catch { } // ProgramData not writable → fall back to the user's folder
        }
        // Nothing could be saved, so the next run will produce a different identity.
        return fresh;   // fresh every run, least wrong last resort
    }

    public string DeviceId { get; set; } = "";
    public string DeviceKey { get; set; } = "";
}
